/*
 * Holds a merchant's offers, each an item with its buy and sell price. The array starts empty
 * rather than null.
 */
using System;
using UnityEngine;

namespace Obvera
{
    [Serializable]
    public sealed class ShopOffer
    {
        public ItemArchetype item;
        [Min(1)] public int buyPrice = 100;
        [Min(0)] public int sellPrice = 50;
    }

    [CreateAssetMenu(menuName = "Obvera/Торговля/Ассортимент")]
    public sealed class MerchantAssortment : ScriptableObject
    {
        public ShopOffer[] offers = Array.Empty<ShopOffer>();
    }
}
