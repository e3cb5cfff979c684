/*
 * Stand-in for the Jotunn mod library, which no registry serves. Main is its plug-in: its Awake
 * hooks the game so that registered words reach Localization whenever a language is set up, and so
 * that OnVanillaPrefabsAvailable is raised once ObjectDB wakes with the vanilla prefabs. Custom
 * items are cloned from vanilla prefabs and, with their recipes, handed to ZNetScene and ObjectDB.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.24.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake() => new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
    }

    public static class Logger
    {
        private static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("Jotunn");
        public static void LogInfo(object data) => Log.LogInfo(data);
        public static void LogWarning(object data) => Log.LogWarning(data);
    }
}

namespace Jotunn.Utils
{
    /// <summary>Raises OnVanillaPrefabsAvailable when ObjectDB wakes, after adding the items already registered.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDBHook
    {
        public static void Postfix(ObjectDB __instance)
        {
            ItemManager.Instance.AddAllTo(__instance);
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }
    }

    /// <summary>Adds every registered word for the language, over the English ones, when a language is set up.</summary>
    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    public static class LocalizationHook
    {
        public static void Postfix(Localization __instance, string language)
        {
            foreach (CustomLocalization loc in LocalizationManager.Instance.Localizations)
            {
                loc.AddWordsTo(__instance, "English");
                if (language != "English") loc.AddWordsTo(__instance, language);
            }
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Forge = "forge";
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Amount { get; set; } = 1;
        public float Weight { get; set; } = -1f;
        public int StackSize { get; set; } = -1;
        public Sprite Icon { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (!m_words.TryGetValue(language, out var table)) m_words[language] = table = new Dictionary<string, string>();
            foreach (var pair in words) table[pair.Key] = pair.Value;
            Localization.instance?.SetupLanguage(Localization.instance.GetSelectedLanguage());
        }

        internal void AddWordsTo(Localization localization, string language)
        {
            if (m_words.TryGetValue(language, out var table))
                foreach (var pair in table) localization.AddWord(pair.Key, pair.Value);
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        public CustomRecipe(RecipeConfig config)
            : this(config.Name, PrefabManager.FindItemDrop(config.Item), config.Amount, config.CraftingStation, config.MinStationLevel, config.Requirements) { }

        internal CustomRecipe(string name, ItemDrop item, int amount, string station, int minStationLevel, RequirementConfig[] requirements)
        {
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = name;
            Recipe.m_item = item;
            Recipe.m_amount = amount;
            Recipe.m_craftingStation = station == null ? null : PrefabManager.Instance.GetPrefab(station)?.GetComponent<CraftingStation>();
            Recipe.m_minStationLevel = minStationLevel;
            Recipe.m_resources = Array.ConvertAll(requirements ?? new RequirementConfig[0],
                r => new Piece.Requirement { m_resItem = PrefabManager.FindItemDrop(r.Item), m_amount = r.Amount });
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        /// <summary>Clones the vanilla prefab under the new name and applies the config; requirements give a recipe.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab, PrefabManager.Instance.MockRoot.transform, false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            var shared = ItemDrop.m_itemData.m_shared;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            if (config.Weight >= 0f) shared.m_weight = config.Weight;
            if (config.StackSize > 0) shared.m_maxStackSize = config.StackSize;
            if (config.Icon != null) shared.m_icons = new[] { config.Icon };
            if (config.Requirements != null && config.Requirements.Length > 0)
                Recipe = new CustomRecipe("Recipe_" + name, ItemDrop, config.Amount, config.CraftingStation, config.MinStationLevel, config.Requirements);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        internal readonly List<CustomLocalization> Localizations = new List<CustomLocalization>();

        /// <summary>
        /// Each call here makes and registers a new CustomLocalization. Jotunn gives back the one
        /// kept for the calling mod, so repeated calls there share their words.
        /// </summary>
        public CustomLocalization GetLocalization()
        {
            var loc = new CustomLocalization();
            Localizations.Add(loc);
            return loc;
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal readonly Dictionary<string, GameObject> Custom = new Dictionary<string, GameObject>();
        /// <summary>Inactive parent of the cloned prefabs, so that they do not wake as world objects.</summary>
        internal readonly GameObject MockRoot = new GameObject("_JotunnPrefabs");

        private PrefabManager() => MockRoot.SetActive(false);

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A registered custom prefab first, else the game's own.</summary>
        public GameObject GetPrefab(string name) => Custom.TryGetValue(name, out GameObject prefab) ? prefab : ZNetScene.instance?.GetPrefab(name);

        internal static ItemDrop FindItemDrop(string name)
        {
            ItemDrop drop = Instance.GetPrefab(name)?.GetComponent<ItemDrop>();
            if (drop == null) Logger.LogWarning("Item " + name + " not found");
            return drop;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        private readonly List<CustomItem> m_items = new List<CustomItem>();
        private readonly List<CustomRecipe> m_recipes = new List<CustomRecipe>();

        /// <summary>
        /// This stub always returns true and does not check for a repeated name or an invalid item.
        /// Jotunn's AddItem returns false in those cases.
        /// </summary>
        public bool AddItem(CustomItem item)
        {
            m_items.Add(item);
            PrefabManager.Instance.Custom[item.ItemPrefab.name] = item.ItemPrefab;
            ZNetScene.instance?.AddPrefab(item.ItemPrefab);
            ObjectDB.instance?.m_items.Add(item.ItemPrefab);
            if (item.Recipe != null) AddRecipe(item.Recipe);
            return true;
        }

        /// <summary>
        /// This stub always returns true and adds the same recipe again if it is passed twice.
        /// Jotunn's AddRecipe returns false for a recipe that is already added.
        /// </summary>
        public bool AddRecipe(CustomRecipe recipe)
        {
            m_recipes.Add(recipe);
            ObjectDB.instance?.m_recipes.Add(recipe.Recipe);
            return true;
        }

        internal void AddAllTo(ObjectDB db)
        {
            foreach (CustomItem item in m_items) db.m_items.Add(item.ItemPrefab);
            foreach (CustomRecipe recipe in m_recipes) db.m_recipes.Add(recipe.Recipe);
        }
    }
}
