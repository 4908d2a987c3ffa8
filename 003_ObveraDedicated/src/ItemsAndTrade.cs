/*
 * Defines item and merchant catalogues, backpack entries, priced item views and the two-sided
 * player trade view. InventoryLayout fixes the capacity and maps equipment slot indexes to slot
 * types. ItemDefinition checks level requirements. Stack counts and gold are long.
 */
using System;


namespace Obvera.Dedicated
{
    [Serializable]
    public sealed class ItemDefinition
    {
        public string id, name, description, icon, equipmentType;
        public bool stackable;
        public long maxStack;
        public int requiredLevel = 1, strength, damage, health, mana, lootSellPrice;
        public float armor, evasion, moveSpeed, attackSpeedBonus;
        /// <summary>
        /// Raises requiredLevel to at least 1, so 0 or a negative value acts as 1. With
        /// requiredLevel 0, level 1 passes and level 0 fails.
        /// </summary>
        public bool MeetsLevel(int level) => level >= Math.Max(1, requiredLevel);
    }
    public static class InventoryLayout
    {
        public const int Capacity = 20, ActionSlots = 18;
        /// <summary>
        /// There are ten equipment slots. "ring" sits at 6 and 7 and "accessory" at 8 and 9, so
        /// each of those types fits two indexes.
        /// </summary>
        public static readonly string[] SlotTypes = { "head", "chest", "legs", "hands", "feet", "cloak", "ring", "ring", "accessory", "accessory" };
        /// <summary>
        /// An out-of-range slot returns false before the array is indexed. The comparison is
        /// ordinal and case-sensitive: Fits("ring", 7) is true, but Fits("Ring", 7) and
        /// Fits("ring", 5) are false, and a null type never matches.
        /// </summary>
        public static bool Fits(string type, int slot) => slot >= 0 && slot < SlotTypes.Length && SlotTypes[slot] == type;
    }
    [Serializable]
    public sealed class MerchantOffer { public string itemId; public int buyPrice, sellPrice; }
    [Serializable]
    public sealed class MerchantDefinition
    {
        public string npcId;
        public float range = 3.3f;
        public MerchantOffer[] offers = Array.Empty<MerchantOffer>();
    }
    [Serializable]
    public sealed class TradingCatalog
    {
        public ItemDefinition[] items = Array.Empty<ItemDefinition>();
        public MerchantDefinition[] merchants = Array.Empty<MerchantDefinition>();
    }
    [Serializable]
    public sealed class BackpackItem
    {
        public string instanceId;
        public string itemId;
        public int slot;
        /// <summary>
        /// count defaults to 1, so a new entry stands for a single item.
        /// </summary>
        public long count = 1;
    }
    [Serializable]
    public sealed class InventoryItemView
    {
        public string instanceId;
        public int slot;
        public long count = 1;
        public ItemDefinition item;
        public int buyPrice, sellPrice;
    }
    [Serializable]
    public sealed class TradeLine { public string instanceId; public long count; }
    [Serializable]
    public sealed class PlayerTradeView
    {
        public string id, phase, partnerId, partnerName, message;
        public bool outgoing, mineReady, theirsReady, mineConfirmed, theirsConfirmed;
        public int revision, expiresIn;
        public long mineGold, theirsGold;
        public InventoryItemView[] mine = Array.Empty<InventoryItemView>(), theirs = Array.Empty<InventoryItemView>();
    }
}
