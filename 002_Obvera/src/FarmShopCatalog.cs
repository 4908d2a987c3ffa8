/*
 * Holds the farm shop's authored content and turns it into what the game uses. Offers projects
 * each house template into a FarmBuildingOffer, and ValidationError checks the whole asset,
 * returning null when it is usable or otherwise the first message that applies. Validation runs in
 * a fixed order: models and icons, renderers, roads, each house, field tiers, seeds, production
 * recipes, and finally every factory's supply chain. The later stages assume the earlier ones have
 * passed, so the recipe and chain checks treat houses and seeds as already valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
public sealed class FarmShopCatalog : ScriptableObject
{
    public const string AssetPath = "Assets/Prototype/Farm/FarmShop.asset";
    public List<FarmHouseTemplate> houses = new List<FarmHouseTemplate>();
    public GameObject defaultHouse, field, construction;
    /// <summary>
    /// [Min(1)] only limits the inspector, so ValidationError checks the value again.
    /// </summary>
    [Min(1)] public int roadGold = 25;
    public Texture2D shopIcon;
    public Texture2D housingIcon, farmingIcon, storageIcon, decorIcon, fieldIcon, backIcon, nextIcon;
    public Texture2D dirtRoad, stoneRoad, cityRoad;
    public GameObject[] villagers;
    public List<FarmFieldTier> fields = new List<FarmFieldTier> { new FarmFieldTier() };
    public List<FarmSeedTemplate> seeds = new List<FarmSeedTemplate>();
    public AudioClip harvestSound;
    public GameObject wagonModel;
    public FarmWagonOffer[] wagonOrders = Array.Empty<FarmWagonOffer>();
    public FarmBuildingOffer[] Offers()
    {
        // Fields that do not fit the building type are blanked. Production is kept only for
        // producers, the civic bonus only for civic buildings and storage capacity only for
        // storage, and a house that provides residents reports zero required population. The
        // entrance Vector2 maps y onto entranceZ.
        return houses.Select(delegate(FarmHouseTemplate h) { return new FarmBuildingOffer {
            id = h.id, title = h.title, level = h.level, gold = h.gold, buildSeconds = h.buildSeconds,
            decorative = h.type == FarmBuildingType.Decoration,
            production = h.IsProducer ? h.production : null,
            civicBonus = h.type == FarmBuildingType.Civic ? h.civicBonus : 0,
            entranceX = h.entrance.x, entranceZ = h.entrance.y,
            residents = h.ProvidesResidents ? h.residents : 0,
            requiredPopulation = h.ProvidesResidents ? 0 : h.requiredPopulation,
            storageCapacity = h.type == FarmBuildingType.Storage ? h.storageCapacity : 0
        }; }).ToArray();
    }

    public string ValidationError()
    {
        // Exactly three villager models are required, and none may be missing.
        if (!defaultHouse || !field || !construction || !shopIcon || !housingIcon || !farmingIcon || !storageIcon || !decorIcon || !fieldIcon || !backIcon || !nextIcon || villagers == null || villagers.Length != 3 || villagers.Any(delegate(GameObject v) { return !v; }))
            return "Назначьте модели, значки и три модели жителей.";
        if (!construction.GetComponentInChildren<Renderer>() || !defaultHouse.GetComponentInChildren<Renderer>() || !field.GetComponentInChildren<Renderer>())
            return "У моделей дома, поля и стройплощадки должен быть Renderer.";
        if (roadGold < 1 || !dirtRoad || !stoneRoad || !cityRoad)
            return "Настройте цену и текстуры дорог фермы.";
        // The set starts with "field", so no house can take that id. The surface variable only
        // receives the out value, and any id that TrySurface recognises as a road surface is
        // rejected.
        var ids = new HashSet<string> { "field" }; var surface = new FarmRoadSurface();
        // Residential and civic entrances must be finite, lie within 0.5 on each axis and sit at
        // least 0.1 from the centre. For example, (0.5, 0) passes, while (0.05, 0.05) has a
        // sqrMagnitude of 0.005 and fails.
        foreach (FarmHouseTemplate h in houses)
            if (h == null || string.IsNullOrEmpty(h.id) || !ids.Add(h.id) || FarmRoadGrid.TrySurface(h.id, out surface) || string.IsNullOrWhiteSpace(h.title) || h.title.Length > 60 || h.level < 1 || h.gold < 0 || !Enum.IsDefined(typeof(FarmBuildingType), h.type) || ((h.ProvidesResidents || h.type == FarmBuildingType.Civic) && (!float.IsFinite(h.entrance.x) || !float.IsFinite(h.entrance.y) || Mathf.Max(Mathf.Abs(h.entrance.x), Mathf.Abs(h.entrance.y)) > 0.5f || h.entrance.sqrMagnitude < 0.01f)) ||
                (h.ProvidesResidents ? h.residents < 1 : (h.requiredPopulation < 0 || (h.type == FarmBuildingType.Storage && h.storageCapacity < 1))) ||
                h.buildSeconds < 0 || !h.model || !h.model.GetComponentInChildren<Renderer>() || !h.icon) return "Проверьте тип, название, модель, значок, уровень, цену и население каждого здания.";
        string tierError = FieldTiersError(fields); if (tierError != null) return tierError;
        string seedError = FarmSeedTemplate.ValidationError(seeds); if (seedError != null) return seedError;
        // The product set starts with the seed ids, so a recipe output that repeats a seed or
        // another output makes Add fail below.
        var productIds = new HashSet<string>(seeds.Select(delegate(FarmSeedTemplate s) { return s.offer.id; }));
        foreach (FarmHouseTemplate h in houses)
        {
            if (h.type == FarmBuildingType.Civic && (h.civicBonus < 1 || h.civicBonus > 12))
                return "Бонус городского здания должен быть от 1 до 12%.";
            if (!h.IsProducer) continue;
            var recipe = h.production;
            bool invalid = recipe == null || !FarmSeedOffer.ValidId(recipe.outputId) || !productIds.Add(recipe.outputId) ||
                !FarmSeedOffer.ValidTitle(recipe.outputTitle) || recipe.seconds < 1 || recipe.sellGold < 0 ||
                (h.type == FarmBuildingType.Factory && (recipe.inputCount < 1 || recipe.inputCount > 1000)) ||
                (h.type == FarmBuildingType.Livestock && (recipe.inputCount != 0 || !h.animal || !h.animal.GetComponentInChildren<Renderer>()));
            if (invalid) return "Проверьте продукт, цикл, сырьё и модель животного в «" + h.title + "».";
        }
        // ToDictionary cannot throw on a duplicate key here, because the loop above already
        // rejected repeated outputs.
        var producers = houses.Where(delegate(FarmHouseTemplate h) { return h.IsProducer; })
            .ToDictionary(delegate(FarmHouseTemplate h) { return h.production.outputId; });
        foreach (FarmHouseTemplate factory in houses.Where(delegate(FarmHouseTemplate h) { return h.type == FarmBuildingType.Factory; }))
        {
            var checkedIds = new HashSet<string>(); FarmHouseTemplate current = factory;
            // Walks from each factory towards its raw material, and checkedIds catches a recipe
            // cycle. Each input must unlock no later than the building that consumes it. For
            // example, a level 3 factory fed by level 2 livestock passes, and because current is
            // then livestock the loop ends.
            while (current.type == FarmBuildingType.Factory)
            {
                if (!checkedIds.Add(current.id)) return "Цикл рецептов у «" + factory.title + "».";
                string input = current.production.inputId; int level = current.level;
                if (string.IsNullOrEmpty(input) || !productIds.Contains(input)) return "Укажите сырьё для «" + current.title + "».";
                if (producers.TryGetValue(input, out current))
                {
                    if (current.level <= level) continue;
                    return "Сырьё открывается позже фабрики «" + factory.title + "».";
                }
                // A failed TryGetValue leaves current null, but the input is then a known product
                // that no building makes. It is therefore a seed id, and Find returns a template.
                FarmSeedTemplate seed = seeds.Find(delegate(FarmSeedTemplate s) { return s.offer.id == input; });
                if (seed.offer.UnlockLevel <= level) break;
                return "Семена открываются позже фабрики «" + factory.title + "».";
            }
        }
        return null;
    }
    /// <summary>
    /// The first tier's population must fit within the residents of the house that
    /// FarmDefinition.CheapestStarterHouse picks from Offers. For example, a tier 0 needing 4
    /// residents against a starter house giving 3 returns the message.
    /// </summary>
    public string FieldTiersError(List<FarmFieldTier> tiers)
    {
        if (tiers == null || tiers.Count == 0) return "Для обучения нужна первая грядка.";
        if (tiers.Any(delegate(FarmFieldTier t) { return t == null || t.gold < 1 || t.population < 0; }))
            return "Проверьте цены и население для полей.";
        FarmBuildingOffer starter = FarmDefinition.CheapestStarterHouse(Offers());
        if (starter == null) return "Для обучения нужен жилой дом первого уровня.";
        return tiers[0].population <= starter.residents ? null : "Первая грядка требует " + tiers[0].population + " жителей. Самый дешёвый дом «" + starter.title + "» даёт " + starter.residents + ".";
    }
}
}
