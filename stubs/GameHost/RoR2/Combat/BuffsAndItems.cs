// Stand-in for the game's buff and item definitions, their catalogs and a master's inventory of items.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex
    {
        None = -1
    }

    public partial class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;

        BuffIndex index = BuffIndex.None;

        /// <summary>The buff's place in the catalog (None until it is registered).</summary>
        public BuffIndex buffIndex
        {
            get
            {
                BuffCatalog.EnsureCurrent();
                return index;
            }
            set => index = value;
        }
    }

    /// <summary>
    /// Gives every buff of the game and then of the plug-ins an index, in the order they were registered; a buff registered
    /// later is added at the end, so indices given out stay as they are.
    /// </summary>
    public static partial class BuffCatalog
    {
        static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        static int registered = -1;

        static BuffDef[] defs
        {
            get
            {
                EnsureCurrent();
                return buffDefs;
            }
        }

        internal static int buffCount => defs.Length;

        /// <summary>Rebuilds the index when a buff was registered or a definition was destroyed (and the game's remade).</summary>
        internal static void EnsureCurrent()
        {
            if (registered == HostContent.buffDefs.Count && Array.TrueForAll(buffDefs, def => def))
                return;
            registered = HostContent.buffDefs.Count;
            buffDefs = RoR2Content.Buffs.all.Concat(DLC1Content.Buffs.all).Concat(HostContent.buffDefs).Where(def => def).Distinct().ToArray();
            for (int i = 0; i < buffDefs.Length; i++)
                buffDefs[i].buffIndex = (BuffIndex)i;
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            BuffDef[] all = defs;
            return buffIndex >= 0 && (int)buffIndex < all.Length ? all[(int)buffIndex] : null;
        }

        public static BuffIndex FindBuffIndex(string buffName)
        {
            foreach (BuffDef def in defs)
                if (def.name == buffName)
                    return def.buffIndex;
            return BuffIndex.None;
        }
    }

    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTag
    {
        Any,
        CannotCopy
    }

    public partial class ItemDef : ScriptableObject
    {
        public ItemTag[] tags = Array.Empty<ItemTag>();

        ItemIndex index = ItemIndex.None;

        /// <summary>The item's place in the catalog (None until it is registered).</summary>
        public ItemIndex itemIndex
        {
            get
            {
                ItemCatalog.EnsureCurrent();
                return index;
            }
            set => index = value;
        }

        public bool ContainsTag(ItemTag tag)
        {
            return tag == ItemTag.Any || Array.IndexOf(tags, tag) >= 0;
        }
    }

    /// <summary>Gives every item of the game and then of the plug-ins an index, as BuffCatalog does for buffs.</summary>
    public static partial class ItemCatalog
    {
        static ItemDef[] itemDefs = Array.Empty<ItemDef>();
        static int registered = -1;

        static ItemDef[] defs
        {
            get
            {
                EnsureCurrent();
                return itemDefs;
            }
        }

        internal static int itemCount => defs.Length;

        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, defs.Length).Select(i => (ItemIndex)i);

        /// <summary>Rebuilds the index when an item was registered or a definition was destroyed (and the game's remade).</summary>
        internal static void EnsureCurrent()
        {
            if (registered == HostContent.itemDefs.Count && Array.TrueForAll(itemDefs, def => def))
                return;
            registered = HostContent.itemDefs.Count;
            itemDefs = RoR2Content.Items.all.Concat(HostContent.itemDefs).Where(def => def).Distinct().ToArray();
            for (int i = 0; i < itemDefs.Length; i++)
                itemDefs[i].itemIndex = (ItemIndex)i;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            ItemDef[] all = defs;
            return itemIndex >= 0 && (int)itemIndex < all.Length ? all[(int)itemIndex] : null;
        }
    }

    /// <summary>A master's items. Every item given here is kept for good, so the permanent, effective and total counts agree.</summary>
    public partial class Inventory : NetworkBehaviour
    {
        readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();

        /// <summary>Raised after any count changes; the master passes it on to its body.</summary>
        internal event Action changed;

        public int GetItemCount(ItemIndex itemIndex)
        {
            return counts.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        public int GetItemCount(ItemDef itemDef)
        {
            return itemDef ? GetItemCount(itemDef.itemIndex) : 0;
        }

        public int GetItemCountPermanent(ItemIndex itemIndex) => GetItemCount(itemIndex);

        public int GetItemCountPermanent(ItemDef itemDef) => GetItemCount(itemDef);

        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCount(itemIndex);

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCount(itemDef);

        public int GetItemCountTotal(ItemIndex itemIndex) => GetItemCount(itemIndex);

        public int GetItemCountTotal(ItemDef itemDef) => GetItemCount(itemDef);

        public int GetTotalItemCount()
        {
            return counts.Values.Sum();
        }

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            SetCount(itemIndex, GetItemCount(itemIndex) + count);
        }

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef)
                GiveItem(itemDef.itemIndex, count);
        }

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => GiveItem(itemIndex, count);

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItem(itemDef, count);

        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            SetCount(itemIndex, GetItemCount(itemIndex) - count);
        }

        public void RemoveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef)
                RemoveItem(itemDef.itemIndex, count);
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => RemoveItem(itemIndex, count);

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) => RemoveItem(itemDef, count);

        public void ResetItemPermanent(ItemIndex itemIndex)
        {
            SetCount(itemIndex, 0);
        }

        /// <summary>Makes this inventory hold as many of each item the filter lets through as the other one holds.</summary>
        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
        {
            if (!other)
                return;
            foreach (ItemIndex item in counts.Keys.Concat(other.counts.Keys).Distinct().ToArray())
                if (filter == null || filter(item))
                    counts[item] = other.GetItemCount(item);
            changed?.Invoke();
        }

        void SetCount(ItemIndex itemIndex, int count)
        {
            if (itemIndex == ItemIndex.None)
                return;
            count = Math.Max(0, count);
            if (GetItemCount(itemIndex) == count)
                return;
            if (count == 0)
                counts.Remove(itemIndex);
            else
                counts[itemIndex] = count;
            changed?.Invoke();
        }
    }
}
