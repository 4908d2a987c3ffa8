/*
 * Serializable editor templates for farm houses and seeds. House templates carry the model, price,
 * build time, production and resident settings. ValidationError checks a seed list and returns the
 * first problem as a user-facing message, or null if there is none.
 */
#nullable disable
using Obvera.Dedicated;
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace Obvera
{
public enum FarmBuildingType { Residential, Livestock, Storage, Factory, Civic, Decoration }
/// <summary>Настраиваемый шаблон дома: модель, цена, время постройки, производство и жители.</summary>
[Serializable]
public sealed class FarmHouseTemplate
{
    /// <summary>
    /// Hidden from the inspector; the view finds templates by this id.
    /// </summary>
    [UnityEngine.HideInInspector] public string id;
    public string title;
    public FarmBuildingType type;
    public GameObject model, animal;
    public Texture2D icon, productIcon;
    public FarmProductionRecipe production = new FarmProductionRecipe();
    [Range(1, 12)] public int civicBonus = 3;
    [Min(0)] public int requiredPopulation;
    [Min(1)] public int level = 1, storageCapacity = 20;
    [Min(0)] public int gold = 200, buildSeconds = 600;
    /// <summary>
    /// The view subtracts this from the model's height in normalized units where width is 1, so 0.2
    /// sinks the base by a fifth of the width.
    /// </summary>
    [Range(0, 1)] [Tooltip("Заглубление основания в долях ширины постройки")] public float foundationDepth;
    [Min(1)] public int residents = 5;
    /// <summary>Дверь модели в долях её габарита по X и Z от центра.</summary>
    [Tooltip("Вход в дом, в долях ширины модели от её центра по X и Z")]
    public Vector2 entrance = new Vector2(0, -.46f);
    /// <summary>
    /// Only Livestock and Factory count as producers; only Residential provides residents.
    /// </summary>
    public bool IsProducer => type == FarmBuildingType.Livestock || type == FarmBuildingType.Factory;
    public bool ProvidesResidents => type == FarmBuildingType.Residential;
}
/// <summary>Редактируемое семя: предложение, иконка и модели роста.</summary>
[Serializable]
public sealed class FarmSeedTemplate
{
    public FarmSeedOffer offer = new FarmSeedOffer { gold = 10, growthSeconds = 30 };
    public Texture2D icon;
    public GameObject sprout, ripe;
    /// <summary>
    /// Seeds are checked in order and the first failure is returned, so one message is shown at a
    /// time. An empty list passes.
    /// </summary>
    public static string ValidationError(System.Collections.Generic.List<FarmSeedTemplate> seeds)
    {
        var ids = new System.Collections.Generic.HashSet<string>();
        foreach (var seed in seeds)
        {
            // A null seed or null offer also fails here, through the null-conditional check.
            if (seed?.offer == null || !seed.offer.Valid)
                return "Укажите название до 60 символов, ID из строчных латинских букв, цифр и подчёркиваний, цены от 0 и время роста от 1 секунды. ID начинается с буквы.";
            // HashSet.Add returns false for a repeated id, so a duplicate is reported at its
            // second occurrence.
            if (!ids.Add(seed.offer.id)) return "Технические ID семян должны быть уникальными.";
            // Both growth models need a Renderer somewhere in their hierarchy.
            if (!seed.icon || !seed.sprout || !seed.ripe || !seed.sprout.GetComponentInChildren<Renderer>() || !seed.ripe.GetComponentInChildren<Renderer>())
                return "Укажите иконку и две модели с Renderer для «" + seed.offer.title + "».";
        }
        // Null means every seed passed.
        return null;
    }
}
}
