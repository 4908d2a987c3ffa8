/*
 * Defines one tradeable item as an asset: its identity and icon name, stacking, the equipment slot
 * it fits, its stat bonuses, the level needed to wear it and a fallback sell price. It only holds
 * data. The Min and Range attributes limit values in the inspector.
 */
using System;
using UnityEngine;

namespace Obvera
{
    /// <summary>
    /// Описание предмета и его совместимости с экипировкой.
    /// </summary>
    [CreateAssetMenu(menuName = "Obvera/Торговля/Предмет")]
    public sealed class ItemArchetype : ScriptableObject
    {
        public string id;
        public string displayName;
        [TextArea] public string description;
        [Tooltip("Имя иконки в Resources/UI/Warcraft")] public string icon;
        public bool stackable;
        [Tooltip("0 — без игрового лимита стопки; для предметов без стаков не используется.")]
        [Min(0)] public long maxStack;
        [Tooltip("head, chest, legs, hands, feet, cloak, ring, accessory. Пусто для расходников.")]
        public string equipmentType;
        [Min(0)] public int strength;
        [Min(0)] public int damage;
        [Min(0)] public int health;
        [Min(0)] public int mana;
        [Tooltip("Прибавка к скорости обычных атак, %. 0 сохраняет базовый темп.")]
        [Range(0, 200)] public float attackSpeedBonus;
        [Min(0)] public float armor;
        [Min(0)] public float moveSpeed;
        /// <summary>
        /// Evasion is a fraction, capped at 0.5 in the inspector.
        /// </summary>
        [Range(0, 0.5f)] public float evasion;
        [Min(1)]
        [Tooltip("Минимальный уровень персонажа для надевания.")]
        public int requiredLevel = 1;
        [Min(0)]
        [Tooltip("Цена продажи добычи торговцам, у которых предмета нет в ассортименте.")]
        public int lootSellPrice;
    }
}
