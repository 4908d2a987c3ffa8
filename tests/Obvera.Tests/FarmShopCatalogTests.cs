/*
 * The farm shop catalogue's validation by building type, the offers it projects from its house
 * templates, and the per-plot space the shop reads. A catalogue here starts valid: one starter
 * house, one wheat seed, models with a renderer and icons, and the case adds a house "x".
 */
using System.Collections.Generic;
using Obvera.Dedicated;
using UnityEngine;
using Xunit;

namespace Obvera.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, so these tests, which create GameObjects,
    /// textures and ScriptableObjects, never run alongside another class of the "Engine loop"
    /// collection.
    /// </summary>
    [Collection("Engine loop")]
    public class FarmShopCatalogTests
    {
        /// <summary>
        /// Each model gets a MeshRenderer, because the shared setup counts models with a renderer
        /// as part of a valid catalogue.
        /// </summary>
        static GameObject Model() { var model = new GameObject("model"); model.AddComponent<MeshRenderer>(); return model; }

        /// <summary>
        /// The id doubles as the title, and every house gets its own model and icon, so only the
        /// type-specific fields set by a case decide validity; the recipe always exists, with a
        /// 10-second time and a null output unless one is given.
        /// </summary>
        static FarmHouseTemplate House(string id, FarmBuildingType type, int level = 1, string output = null, string input = null, int inputCount = 0) => new FarmHouseTemplate
        {
            id = id, title = id, type = type, level = level, model = Model(), icon = new Texture2D(1, 1),
            production = new FarmProductionRecipe { outputId = output, outputTitle = "Товар", inputId = input, inputCount = inputCount, seconds = 10 },
        };

        /// <summary>
        /// The seed level becomes the wheat seed's minLevel, and the given houses are appended
        /// after "hut", so the first house a case passes sits at index 1.
        /// </summary>
        internal static FarmShopCatalog Catalog(int seedLevel, params FarmHouseTemplate[] houses)
        {
            var shop = ScriptableObject.CreateInstance<FarmShopCatalog>();
            // The chained assignment makes the three fields share one GameObject, and the icon and
            // road lines below share one texture the same way.
            shop.defaultHouse = shop.field = shop.construction = Model();
            shop.shopIcon = shop.housingIcon = shop.farmingIcon = shop.storageIcon = shop.decorIcon = shop.fieldIcon = shop.backIcon = shop.nextIcon = new Texture2D(1, 1);
            shop.dirtRoad = shop.stoneRoad = shop.cityRoad = new Texture2D(1, 1);
            shop.villagers = new[] { Model(), Model(), Model() };
            shop.houses = new List<FarmHouseTemplate> { House("hut", FarmBuildingType.Residential) };
            shop.houses.AddRange(houses);
            shop.seeds.Add(new FarmSeedTemplate { offer = new FarmSeedOffer { id = "wheat", title = "Пшеница", gold = 1, growthSeconds = 30, minLevel = seedLevel }, icon = new Texture2D(1, 1), sprout = Model(), ripe = Model() });
            return shop;
        }

        /// <summary>
        /// Expected errors are matched as prefixes with StartsWith, so these constants hold only
        /// the start of each message.
        /// </summary>
        const string HouseError = "Проверьте тип", ProductError = "Проверьте продукт";

        /// <summary>
        /// Each row sets civic bonus, storage, residents and entrance for house "x": Storage fails
        /// with capacity 0 and passes with 1, Residential fails with 0 residents, with an entrance
        /// of (.05, .05) and with a NaN x, while Decoration passes with (.05, .05).
        /// </summary>
        [Theory]
        [InlineData(FarmBuildingType.Residential, 0, 20, 0, 0f, -.46f, HouseError)]
        [InlineData(FarmBuildingType.Residential, 0, 20, 5, .05f, .05f, HouseError)]
        [InlineData(FarmBuildingType.Residential, 0, 20, 5, float.NaN, -.46f, HouseError)]
        [InlineData(FarmBuildingType.Decoration, 0, 20, 0, .05f, .05f, null)]
        [InlineData(FarmBuildingType.Civic, 13, 20, 0, 0f, -.46f, "Бонус городского")]
        [InlineData(FarmBuildingType.Civic, 3, 20, 0, .6f, 0f, HouseError)]
        [InlineData(FarmBuildingType.Storage, 0, 0, 0, 0f, -.46f, HouseError)]
        [InlineData(FarmBuildingType.Storage, 0, 1, 0, .05f, .05f, null)]
        [InlineData((FarmBuildingType)9, 0, 20, 5, 0f, -.46f, HouseError)]
        public void HousesAreCheckedByTheirType(FarmBuildingType type, int civicBonus, int storage, int residents, float entranceX, float entranceZ, string? expected)
        {
            var house = House("x", type);
            house.civicBonus = civicBonus; house.storageCapacity = storage; house.residents = residents; house.entrance = new Vector2(entranceX, entranceZ);
            string error = Catalog(1, house).ValidationError();
            // A null expectation demands no error at all, and passing the error as the message
            // shows the actual text when the assertion fails.
            Assert.True(expected == null ? error == null : error != null && error.StartsWith(expected), error);
        }

        /// <summary>
        /// A Factory passes taking 2 wheat and fails with a count of 0 or with "stone", which
        /// neither a seed nor a house provides; Livestock passes with no input and an animal model,
        /// and fails without the animal or with an input count of 1.
        /// </summary>
        [Theory]
        [InlineData(FarmBuildingType.Factory, "wheat", 2, false, null)]
        [InlineData(FarmBuildingType.Factory, "wheat", 0, false, ProductError)]
        [InlineData(FarmBuildingType.Factory, "stone", 2, false, "Укажите сырьё")]
        [InlineData(FarmBuildingType.Livestock, null, 0, true, null)]
        [InlineData(FarmBuildingType.Livestock, null, 0, false, ProductError)]
        [InlineData(FarmBuildingType.Livestock, null, 1, true, ProductError)]
        public void ProducersNeedARecipeThatFitsTheirType(FarmBuildingType type, string? input, int inputCount, bool animal, string? expected)
        {
            var house = House("x", type, 1, "goods", input, inputCount);
            if (animal) house.animal = Model();
            string error = Catalog(1, house).ValidationError();
            Assert.True(expected == null ? error == null : error != null && error.StartsWith(expected), error);
        }

        /// <summary>
        /// The livestock and seed levels are checked against the factory level: livestock at 2
        /// feeding a level-1 cheese factory fails, and a level-3 seed feeding a level-2 mill fails.
        /// </summary>
        [Theory]
        [InlineData(1, 1, 1, null)]
        [InlineData(1, 2, 1, "Сырьё открывается позже")]
        [InlineData(2, 1, 3, "Семена открываются позже")]
        public void AFactoryChainUnlocksNoLaterThanTheFactory(int factoryLevel, int livestockLevel, int seedLevel, string? expected)
        {
            var cow = House("cow", FarmBuildingType.Livestock, livestockLevel, "milk");
            cow.animal = Model();
            // The cheese factory takes milk; the mill takes the wheat seed.
            var shop = Catalog(seedLevel, cow, House("cheese", FarmBuildingType.Factory, factoryLevel, "cheese", "milk", 1), House("mill", FarmBuildingType.Factory, factoryLevel, "flour", "wheat", 1));
            string error = shop.ValidationError();
            Assert.True(expected == null ? error == null : error != null && error.StartsWith(expected), error);
        }

        [Fact]
        public void FactoriesFeedingEachOtherAreACycle()
        {
            // House a makes plank from board while house b makes board from plank, so each factory
            // needs the other's output.
            var shop = Catalog(1, House("a", FarmBuildingType.Factory, 1, "plank", "board", 1), House("b", FarmBuildingType.Factory, 1, "board", "plank", 1));
            Assert.StartsWith("Цикл рецептов", shop.ValidationError());
        }

        /// <summary>
        /// Every row sets requiredPopulation to 4, yet the Residential offer expects 0; Livestock
        /// counts as a producer here without an animal model, because Offers is read without
        /// running validation.
        /// </summary>
        [Theory]
        [InlineData(FarmBuildingType.Residential, false, 0, 0, 5, 0, false)]
        [InlineData(FarmBuildingType.Livestock, false, 0, 0, 0, 4, true)]
        [InlineData(FarmBuildingType.Storage, false, 0, 20, 0, 4, false)]
        [InlineData(FarmBuildingType.Factory, false, 0, 0, 0, 4, true)]
        [InlineData(FarmBuildingType.Civic, false, 3, 0, 0, 4, false)]
        [InlineData(FarmBuildingType.Decoration, true, 0, 0, 0, 4, false)]
        public void OffersKeepOnlyTheFieldsOfTheirType(FarmBuildingType type, bool decorative, int civicBonus, int storage, int residents, int population, bool producer)
        {
            var house = House("x", type, 1, "goods");
            house.requiredPopulation = 4;
            // Index 0 is the starter hut, so index 1 is the house added by the case.
            var offer = Catalog(1, house).Offers()[1];
            Assert.Equal((decorative, civicBonus, storage, residents, population, producer),
                (offer.decorative, offer.civicBonus, offer.storageCapacity, offer.residents, offer.requiredPopulation, offer.production != null));
        }

        /// <summary>
        /// An empty list leaves plot "a" free, an entry naming plot "a" fills it, and an entry
        /// naming another plot "b" leaves "a" free.
        /// </summary>
        [Theory]
        [InlineData("", "a", true)]
        [InlineData("a:field:0", "a", false)]
        [InlineData("b:house:0", "a", true)]
        public void APlotTakesAHouseOnlyWhenEmpty(string buildings, string plot, bool expected)
        {
            Assert.Equal(expected, FarmCropView.HasHouseSlot(FarmPlotTests.Buildings(buildings), plot));
        }

        /// <summary>
        /// Count 6 is refused under a limit of 10, and count 3 is refused at a limit of 3, so the
        /// rows fit a count that must stay below both the limit and six.
        /// </summary>
        [Theory]
        [InlineData(10, 5, true)]
        [InlineData(10, 6, false)]
        [InlineData(3, 2, true)]
        [InlineData(3, 3, false)]
        public void APlotTakesAFieldBelowTheLimitAndItsSixBeds(int limit, int count, bool expected)
        {
            Assert.Equal(expected, FarmCropView.HasFieldSlot(limit, count));
        }
    }
}
