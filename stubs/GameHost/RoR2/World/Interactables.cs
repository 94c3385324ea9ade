// Stand-in for the game's interactables and pickups: an interactor triggers whatever interactable an object carries; purchases take money or lunar coins; dropped items fall, land and are picked up by touch.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available
    }

    public enum CostTypeIndex
    {
        Money,
        LunarCoin
    }

    public interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    /// <summary>The part of a body that uses interactables.</summary>
    public partial class Interactor : MonoBehaviour
    {
        /// <summary>Uses the first interactable on the object that is available to this interactor.</summary>
        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            foreach (MonoBehaviour component in interactableObject.GetComponents<MonoBehaviour>())
            {
                if (!(component is IInteractable interactable) || !component.enabled) continue;
                if (interactable.GetInteractability(this) != Interactability.Available) continue;
                interactable.OnInteractionBegin(this);
                return;
            }
        }
    }

    /// <summary>Something bought with money or lunar coins; onPurchase runs when it is bought.</summary>
    public partial class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        [Serializable]
        public partial class PurchaseEvent : UnityEvent<Interactor>
        {
        }

        public CostTypeIndex costType;
        public int cost;
        public bool available = true;
        public PurchaseEvent onPurchase = new PurchaseEvent();

        public Interactability GetInteractability(Interactor activator)
        {
            if (!available) return Interactability.Disabled;
            return CanPay(activator, false) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || !available || !CanPay(activator, true)) return;
            available = false;
            onPurchase?.Invoke(activator);
        }

        /// <summary>Money comes from the buyer's master; lunar coins from the buyer's network user.</summary>
        bool CanPay(Interactor activator, bool pay)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            CharacterMaster master = body ? body.master : null;
            if (!master) return false;
            if (costType == CostTypeIndex.Money)
            {
                if (master.money < cost) return false;
                if (pay) master.money -= (uint)cost;
                return true;
            }
            NetworkUser user = NetworkUser.readOnlyInstancesList.FirstOrDefault(u => u && u.master == master);
            if (!user || user.lunarCoins < cost) return false;
            if (pay) user.CallCmdSetNetLunarCoins(user.lunarCoins - (uint)cost);
            return true;
        }
    }

    /// <summary>A chest: bought through its purchase interaction, it opens and drops one item.</summary>
    public partial class ChestBehavior : MonoBehaviour
    {
        public bool isChestOpened { get; private set; }

        void Awake()
        {
            var purchase = GetComponent<PurchaseInteraction>();
            if (purchase) purchase.onPurchase.AddListener(_ => Open());
        }

        void Open()
        {
            if (isChestOpened || !NetworkServer.active) return;
            isChestOpened = true;
            PickupIndex pickup = PickupCatalog.RandomItemPickup(RoR2Application.rng);
            if (pickup != PickupIndex.none) PickupDropletController.CreatePickupDroplet(pickup, transform.position + Vector3.up * 1.5f, Vector3.up * 15f + transform.forward * 3f, this);
        }
    }

    /// <summary>An altar that, once bought, makes the teleporter open a portal of its kind.</summary>
    public partial class PortalStatueBehavior : MonoBehaviour
    {
        public enum PortalType
        {
            Shop
        }

        public PortalType portalType;

        public void GrantPortalEntry()
        {
            if (portalType == PortalType.Shop && TeleporterInteraction.instance) TeleporterInteraction.instance.shouldAttemptToSpawnShopPortal = true;
        }
    }

    /// <summary>A seat a body can ride in; its passenger interacts with it to get out.</summary>
    public partial class VehicleSeat : MonoBehaviour, IInteractable
    {
        public CharacterBody currentPassengerBody { get; private set; }

        public Interactability GetInteractability(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!currentPassengerBody) return body ? Interactability.Available : Interactability.Disabled;
            return body == currentPassengerBody ? Interactability.Available : Interactability.Disabled;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!body) return;
            if (currentPassengerBody == body) EjectPassenger();
            else if (!currentPassengerBody) AssignPassenger(body);
        }

        void AssignPassenger(CharacterBody body)
        {
            currentPassengerBody = body;
            body.currentVehicle = this;
            TeleportHelper.TeleportBody(body, transform.position);
        }

        public void EjectPassenger()
        {
            if (currentPassengerBody) currentPassengerBody.currentVehicle = null;
            currentPassengerBody = null;
        }

        void FixedUpdate()
        {
            if (currentPassengerBody) currentPassengerBody.transform.position = transform.position;
        }
    }

    /// <summary>The drop pod players may arrive in; its seat holds them until they get out.</summary>
    public partial class SurvivorPodController : MonoBehaviour
    {
    }

    /// <summary>A way out of the stage: using it moves the run to the destination scene (else the run's next stage).</summary>
    public partial class SceneExitController : MonoBehaviour, IInteractable
    {
        public SceneDef destinationScene;
        public bool useRunNextStageScene;

        public Interactability GetInteractability(Interactor activator) => Run.instance ? Interactability.Available : Interactability.Disabled;

        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || !Run.instance) return;
            Run.instance.AdvanceStage(useRunNextStageScene || !destinationScene ? Run.instance.nextStageScene : destinationScene);
        }
    }

    /// <summary>Identifies a pickup: an item, by catalog order.</summary>
    public partial struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value) { this.value = value; }

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => "PickupIndex(" + value + ")";
    }

    /// <summary>A picked-up thing as reported to listeners.</summary>
    public partial struct UniquePickup
    {
        public PickupIndex pickupIndex;
    }

    public partial class PickupDef
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    /// <summary>One pickup per catalogued item.</summary>
    public static partial class PickupCatalog
    {
        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            if (pickupIndex.value < 0 || pickupIndex.value >= ItemCatalog.itemCount) return null;
            return new PickupDef { itemIndex = (ItemIndex)pickupIndex.value };
        }

        internal static PickupIndex RandomItemPickup(Xoroshiro128Plus rng)
        {
            return ItemCatalog.itemCount > 0 ? new PickupIndex(rng.RangeInt(0, ItemCatalog.itemCount)) : PickupIndex.none;
        }
    }

    /// <summary>A falling pickup: it flies under gravity and becomes a pickup where it lands.</summary>
    public partial class PickupDropletController : MonoBehaviour
    {
        PickupIndex pickupIndex;
        Vector3 velocity;
        float age;
        ChestBehavior chest;

        /// <summary>After this long in the air a droplet lands where it is.</summary>
        const float MaxFlightTime = 3f;

        internal static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity, ChestBehavior chest = null)
        {
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            var droplet = go.AddComponent<PickupDropletController>();
            droplet.pickupIndex = pickupIndex;
            droplet.velocity = velocity;
            droplet.chest = chest;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            age += dt;
            velocity += Physics.gravity * dt;
            Vector3 from = transform.position;
            Vector3 step = velocity * dt;
            bool landed = age >= MaxFlightTime;
            if (velocity.y < 0f && Physics.Raycast(from, step.normalized, out RaycastHit hit, step.magnitude, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point;
                landed = true;
            }
            else transform.position = from + step;
            if (!landed) return;
            if (NetworkServer.active) GenericPickupController.Create(pickupIndex, transform.position).chestGeneratedFrom = chest;
            Destroy(gameObject);
        }
    }

    /// <summary>A pickup on the ground; a living player body that touches it gets the item.</summary>
    public partial class GenericPickupController : MonoBehaviour
    {
        public static event Action<CharacterBody, UniquePickup> onPickupConsumed;

        public PickupIndex pickupIndex;
        public ChestBehavior chestGeneratedFrom;

        /// <summary>How close a body's core must come to take the pickup.</summary>
        const float PickupRadius = 2f;

        internal static GenericPickupController Create(PickupIndex pickupIndex, Vector3 position)
        {
            var go = new GameObject("GenericPickup");
            go.transform.position = position;
            go.AddComponent<NetworkIdentity>();
            var pickup = go.AddComponent<GenericPickupController>();
            pickup.pickupIndex = pickupIndex;
            NetworkServer.Spawn(go);
            return pickup;
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            CharacterBody taker = CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.isPlayerControlled && b.inventory &&
                b.healthComponent && b.healthComponent.alive && (b.corePosition - transform.position).sqrMagnitude <= PickupRadius * PickupRadius);
            if (!taker) return;
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def != null && def.itemIndex != ItemIndex.None) taker.inventory.GiveItem(def.itemIndex);
            onPickupConsumed?.Invoke(taker, new UniquePickup { pickupIndex = pickupIndex });
            Destroy(gameObject);
        }
    }
}
