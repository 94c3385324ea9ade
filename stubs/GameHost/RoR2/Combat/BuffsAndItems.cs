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

        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
    }

    /// <summary>Gives every buff of the game and of the plug-ins an index; built when the game loads (or on first use).</summary>
    public static partial class BuffCatalog
    {
        static BuffDef[] buffDefs;

        static BuffDef[] defs => buffDefs ?? Init();

        internal static int buffCount => defs.Length;

        /// <summary>Indexes the game's own buffs, then those the plug-ins registered.</summary>
        internal static BuffDef[] Init()
        {
            buffDefs = RoR2Content.Buffs.all.Concat(DLC1Content.Buffs.all).Concat(HostContent.buffDefs).Where(def => def).Distinct().ToArray();
            for (int i = 0; i < buffDefs.Length; i++)
                buffDefs[i].buffIndex = (BuffIndex)i;
            return buffDefs;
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

        public ItemIndex itemIndex { get; set; } = ItemIndex.None;

        public bool ContainsTag(ItemTag tag)
        {
            return tag == ItemTag.Any || Array.IndexOf(tags, tag) >= 0;
        }
    }

    /// <summary>Gives every item of the game and of the plug-ins an index; built when the game loads (or on first use).</summary>
    public static partial class ItemCatalog
    {
        static ItemDef[] itemDefs;

        static ItemDef[] defs => itemDefs ?? Init();

        internal static int itemCount => defs.Length;

        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, defs.Length).Select(i => (ItemIndex)i);

        /// <summary>Indexes the game's own items, then those the plug-ins registered.</summary>
        internal static ItemDef[] Init()
        {
            itemDefs = RoR2Content.Items.all.Concat(HostContent.itemDefs).Where(def => def).Distinct().ToArray();
            for (int i = 0; i < itemDefs.Length; i++)
                itemDefs[i].itemIndex = (ItemIndex)i;
            return itemDefs;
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
