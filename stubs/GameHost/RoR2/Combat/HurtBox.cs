// Stand-in for the game's hurt boxes (where a body can be hit) and hit boxes (where a melee swing hits).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    /// <summary>A collider that takes hits for a HealthComponent. Active bullseyes are listed for aiming.</summary>
    public partial class HurtBox : MonoBehaviour
    {
        public enum DamageModifier
        {
            Normal,
            SniperTarget,
            Weak,
            Barrier
        }

        static readonly List<HurtBox> bullseyesList = new List<HurtBox>();
        static readonly List<HurtBox> enabledList = new List<HurtBox>();

        public static readonly ReadOnlyCollection<HurtBox> readOnlyBullseyesList = bullseyesList.AsReadOnly();

        /// <summary>Every enabled hurt box, for the attacks.</summary>
        internal static readonly ReadOnlyCollection<HurtBox> readOnlyEnabledList = enabledList.AsReadOnly();

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;

        public Collider collider => GetComponent<Collider>();

        void OnEnable()
        {
            enabledList.Add(this);
            if (isBullseye)
                bullseyesList.Add(this);
        }

        void OnDisable()
        {
            enabledList.Remove(this);
            bullseyesList.Remove(this);
        }
    }

    /// <summary>The hurt boxes of one model; while the deactivator counter is above zero they are switched off (except those told to stay).</summary>
    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public HurtBox[] ignoreDeactivateHurtboxes;

        [NonSerialized]
        int deactivatorCounter;

        public int hurtBoxesDeactivatorCounter
        {
            get => deactivatorCounter;
            set
            {
                bool wasActive = deactivatorCounter <= 0;
                deactivatorCounter = value;
                bool active = deactivatorCounter <= 0;
                if (wasActive == active)
                    return;
                foreach (HurtBox hurtBox in hurtBoxes)
                    if (hurtBox && (ignoreDeactivateHurtboxes == null || Array.IndexOf(ignoreDeactivateHurtboxes, hurtBox) < 0))
                        hurtBox.gameObject.SetActive(active);
            }
        }
    }

    /// <summary>A box (its transform's position, rotation and scale) that a melee swing hits with.</summary>
    public partial class HitBox : MonoBehaviour
    {
    }

    public partial class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }
}
