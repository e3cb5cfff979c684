/*
 * Adds craftable skill books, a gold medallion, a fishing amulet, a fished-up chest and its key as
 * custom items, builds simple 3D models for them from embedded PNGs, and patches the game so that
 * using these items starts timed coroutines. Awake registers translations, defers item creation
 * until vanilla prefabs exist, and applies each nested Harmony patch class. The Register methods
 * record shared item names and the medallion recipe in static fields, which the patches later read
 * to recognise these items. Right-click and use-item patches both go through HandleItemActivation.
 * A single static _isBusy flag is shared by book reading and chest unlocking, so only one of them
 * runs at a time.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace JotunnModStub
{
    [BepInPlugin("com.user.skillbooks", "SkillBooks", "8.2.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal partial class JotunnModStub : BaseUnityPlugin
    {
        /// <summary>
        /// Appears in the load log only; keep it equal to the version in the BepInPlugin attribute.
        /// </summary>
        public const string PluginVersion = "8.2.0";
        /// <summary>
        /// Uses the same id as the plugin GUID; Awake uses this instance to build a class processor
        /// for each patch class.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("com.user.skillbooks");
        /// <summary>
        /// Set at the start of ReadBookRoutine and UnlockChestRoutine and cleared right after their
        /// 1.5 s wait, before the validity checks, so an early yield break does not leave it set.
        /// HandleItemActivation and TryUnlockSunkenChest both refuse to start while it is true, so
        /// reading a book also blocks unlocking a chest, and the other way round.
        /// </summary>
        private static bool _isBusy = false;
        /// <summary>
        /// Set in Awake. ReadBookRoutine and UnlockChestRoutine run on the plug-in, which outlives
        /// the player, so a player destroyed during the wait cannot leave _isBusy set.
        /// </summary>
        private static JotunnModStub _instance;

        /// <summary>
        /// The three 8-skill book lists concatenated in order, 24 entries in total; the Universal
        /// book draws from this whole pool.
        /// </summary>
        private static readonly List<Skills.SkillType> All24Skills = new List<Skills.SkillType>
        {
            Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Swords, Skills.SkillType.Blocking, Skills.SkillType.Pickaxes, Skills.SkillType.WoodCutting, Skills.SkillType.Fishing, Skills.SkillType.Ride,
            Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Dodge, Skills.SkillType.Crafting,
            Skills.SkillType.BloodMagic, Skills.SkillType.ElementalMagic, Skills.SkillType.Cooking, Skills.SkillType.Farming, Skills.SkillType.Sneak, Skills.SkillType.Swim, Skills.SkillType.Polearms, Skills.SkillType.Unarmed
        };

        /// <summary>
        /// Maps a book prefab id to its pool of skills. HandleItemActivation filters a pool to the
        /// skills still below 100 and picks one of them at random. FindAll returns a new list, so
        /// the shared All24Skills instance used by the Universal entry is never changed.
        /// </summary>
        private static readonly Dictionary<string, List<Skills.SkillType>> BooksById = new Dictionary<string, List<Skills.SkillType>>
        {
            { "SkillBook_Haldor", new List<Skills.SkillType> { Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Swords, Skills.SkillType.Blocking, Skills.SkillType.Pickaxes, Skills.SkillType.WoodCutting, Skills.SkillType.Fishing, Skills.SkillType.Ride } },
            { "SkillBook_Hildir", new List<Skills.SkillType> { Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Dodge, Skills.SkillType.Crafting } },
            { "SkillBook_BogWitch", new List<Skills.SkillType> { Skills.SkillType.BloodMagic, Skills.SkillType.ElementalMagic, Skills.SkillType.Cooking, Skills.SkillType.Farming, Skills.SkillType.Sneak, Skills.SkillType.Swim, Skills.SkillType.Polearms, Skills.SkillType.Unarmed } },
            { "SkillBook_Universal", All24Skills }
        };

        /// <summary>
        /// Levels added by one read; 3 for the Universal book matches its description. Any id
        /// missing here falls back to 1 in HandleItemActivation.
        /// </summary>
        private static readonly Dictionary<string, int> BookLevelBonus = new Dictionary<string, int>
        {
            { "SkillBook_Haldor", 1 },
            { "SkillBook_Hildir", 1 },
            { "SkillBook_BogWitch", 1 },
            { "SkillBook_Universal", 3 }
        };

        /// <summary>
        /// Prefab names that count as "any gem" for the medallion. The order matters:
        /// FindAvailableGemSharedName returns the first one the player holds, so a player carrying
        /// both Amber and Ruby spends Amber.
        /// </summary>
        private static readonly string[] AnyGemPrefabs = { "Amber", "AmberPearl", "Ruby", "SilverNecklace" };
        /// <summary>
        /// Filled by RegisterBook with shared name to prefab id, for example
        /// "$item_skillbook_haldor" to "SkillBook_Haldor". GetBookId checks this map before its
        /// substring fallback.
        /// </summary>
        private static readonly Dictionary<string, string> ExactSharedNameToId = new Dictionary<string, string>();
        /// <summary>
        /// Set by RegisterSunkenChestAndKey. IsSunkenChest compares against it and also accepts any
        /// name containing "sunkenchest".
        /// </summary>
        private static string _chestSharedName = "";
        /// <summary>
        /// Set by RegisterSunkenChestAndKey and read by IsTreasureKey, which also accepts names
        /// containing "treasurekey".
        /// </summary>
        private static string _keySharedName = "";
        /// <summary>
        /// Set by RegisterDepthAmulet and read by IsDepthAmuletEquipped, which also accepts names
        /// containing "depthamulet".
        /// </summary>
        private static string _amuletSharedName = "";
        /// <summary>
        /// Holds the Recipe that Jotunn built for the medallion, so IsNjordMedallionRecipe can
        /// match it by reference.
        /// </summary>
        private static Recipe _njordMedallionRecipe = null;

        /// <summary>
        /// Translations are added at once, while item creation waits for OnVanillaPrefabsAvailable,
        /// because the items are cloned from vanilla prefabs.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            RegisterLocalizations();
            PrefabManager.OnVanillaPrefabsAvailable += CreateItemsAndRecipes;

            // Scans this assembly for types marked HarmonyPatch, which are the nested patch
            // classes below. Each one is patched on its own inside try/catch, so a target that
            // fails is logged as a warning and the other patches still apply.
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (Type type in types)
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                {
                    try
                    {
                        _harmony.CreateClassProcessor(type).Patch();
                    }
                    catch (Exception e)
                    {
                        Jotunn.Logger.LogWarning("SkillBooks: patch " + type.Name + " skipped: " + e.Message);
                    }
                }
            }
            Jotunn.Logger.LogInfo("SkillBooks v" + PluginVersion + " loaded!");
        }

        /// <summary>
        /// Falls back to the raw key, for example "$msg_sb_busy", when the game's Localization is
        /// not yet initialised.
        /// </summary>
        private static string Loc(string key)
        {
            return Localization.instance != null ? Localization.instance.Localize(key) : key;
        }

        /// <summary>
        /// Keys are stored without the leading "$"; item configs and Loc refer to them with the "$"
        /// prefix, for example "$item_sunkenchest".
        /// </summary>
        private static void RegisterLocalizations()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            // English texts. The amulet and Universal book descriptions state +3 %, -25 % and +3
            // levels, which match GetChestDropChance, Player_UseStamina_Patch and BookLevelBonus;
            // change the texts if those numbers change.
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "item_skillbook_haldor", "Treatise of Warrior & Miner" },
                { "item_skillbook_haldor_desc", "Precepts of the Sons of Ivaldi carved into birchbark. Within these lines echoes the clang of Nidavellir's anvils and the fury of berserkers guiding a warrior's hand in battle and deep underground.\n\n(Right-click in inventory or press 1-8: +1 to a random combat or gathering skill)" },
                
                { "item_skillbook_hildir", "Pathfinder's Manual" },
                { "item_skillbook_hildir_desc", "A weathered travel journal holding the whispers of Yggdrasil's winds. The wisdom of ancient hunters teaches how to tread silently, strike without missing, and know no fatigue on the road.\n\n(Right-click in inventory or press 1-8: +1 to a random agility, crafting, or ranged skill)" },
                
                { "item_skillbook_bogwitch", "Bog Witch's Grimoire" },
                { "item_skillbook_bogwitch_desc", "A heavy tome bound in draugr leather, smelling of mire and wormwood. Its runes conceal the secrets of seidr, ancient brews, and whispers of gods forgotten in the mists.\n\n(Right-click in inventory or press 1-8: +1 to a random magic, stealth, or homestead skill)" },
                
                { "item_skillbook_universal", "Lost Tome of the Allfather" },
                { "item_skillbook_universal_desc", "<color=#FFA500>Relic<color=#D8D8D8>\nAn ancient scroll recovered from a sunken chest. Its runes hold the wisdom of all paths in Midgard.\n\n(Right-click in inventory or press 1-8: +3 levels to any random skill out of all 24)" },

                { "item_biggoldcoin", "Medallion of Njord" },
                { "item_biggoldcoin_desc", "<color=#FFFF00>Blessing<color=#D8D8D8>\nA heavy golden medallion bearing the visage of Njord, Vanir patron of wealth, sea voyages, and fair trade. Forged from a hundred coins and any precious gem." },

                { "item_depthamulet", "Amulet of the Depths" },
                { "item_depthamulet_desc", "<color=#00FFFF>Talisman<color=#D8D8D8>\nA shimmering sea crystal infused with the blessing of Njord. While equipped in the utility slot, it grants +3% chance to haul up a Sunken Chest and reduces fishing stamina drain by 25%." },
                { "se_depthamulet_name", "Blessing of Njord" },
                { "se_depthamulet_tooltip", "Sunken Chest catch chance: +3%\nFishing stamina drain: -25%" },

                { "item_sunkenchest", "Sunken Chest" },
                { "item_sunkenchest_desc", "<color=#00FFFF>Rare<color=#D8D8D8>\nA heavy forged chest made of sea-blackened oak tangled in kelp. Inside, the clink of coins and rustle of ancient parchment can be heard, but its massive lock is jammed shut.\n\n(Requires a Runic Depth Key. Right-click in inventory to unlock)" },

                { "item_treasurekey", "Runic Depth Key" },
                { "item_treasurekey_desc", "<color=#FFFF00>Key<color=#D8D8D8>\nA heavy key forged from leviathan carapace, serpent scales, and bronze. The ancient chitin is too brittle for rusted mechanisms—the key will shatter immediately after unlocking a single chest." },

                { "msg_sb_busy", "You are already busy..." },
                { "msg_sb_studying_busy", "You are already studying a book..." },
                { "msg_sb_studying", "Studying..." },
                { "msg_sb_maxed", "All skills from this book have already reached level 100!" },
                { "msg_sb_no_chest", "You don't have a Sunken Chest in your inventory for this key." },
                { "msg_sb_locked", "The lock is jammed! You need a Runic Depth Key." },
                { "msg_sb_unlocking", "Unlocking the runic lock..." },
                { "msg_sb_unlocked", "Sunken Chest unlocked! Treasures obtained." },
                { "msg_sb_fished_center", "<color=#00FFFF>Along with your catch, you hauled up a Sunken Chest!<color=#D8D8D8>" },
                { "msg_sb_fished_topleft", "Received: Sunken Chest" },
                { "req_any_gem_tooltip", "Any Gem (Amber, Amber Pearl, Ruby, Silver Necklace)" },
                { "req_any_gem_name", "Gem" }
            });

            // Russian texts use the same keys as the English table, one for one. GemSlotCycler
            // also compares against the literal Russian medallion name, so renaming that entry
            // means updating that comparison too.
            localization.AddTranslation("Russian", new Dictionary<string, string>
            {
                { "item_skillbook_haldor", "Трактат Воина и Добытчика" },
                { "item_skillbook_haldor_desc", "Высеченные на бересте заветы сынов Ивальди. В строках этих таится звон наковален Нидавеллира и ярость берсерков, что ведут руку воина в бою и в глубинах недр.\n\n(ПКМ в инвентаре или клавиша 1-8: +1 к случайному навыку боя или добычи)" },
                
                { "item_skillbook_hildir", "Руководство Следопыта" },
                { "item_skillbook_hildir_desc", "Потрепанный путевой дневник, хранящий шепот ветров Иггдрасиля. Мудрость древних охотников учит ступать бесшумно, разить без промаха и не знать усталости в пути.\n\n(ПКМ в инвентаре или клавиша 1-8: +1 к случайному навыку ловкости, ремесла или стрельбы)" },
                
                { "item_skillbook_bogwitch", "Гримуар Болотной Ведьмы" },
                { "item_skillbook_bogwitch_desc", "Тяжелый фолиант в переплете из кожи драугра, пахнущий тиной и полынью. В его рунах сокрыты тайны сейда, древних отваров и шепот богов, забытых в туманах.\n\n(ПКМ в инвентаре или клавиша 1-8: +1 к случайному навыку магии, скрытности или хозяйства)" },
                
                { "item_skillbook_universal", "Утерянный Фолиант Всеотца" },
                { "item_skillbook_universal_desc", "<color=#FFA500>Реликвия<color=#D8D8D8>\nДревний свиток, извлеченный из затонувшего ларца. В его рунах заключена мудрость всех путей Мидгарда.\n\n(ПКМ в инвентаре или клавиша 1-8: +3 уровня к случайному навыку из всех 24)" },

                { "item_biggoldcoin", "Медальон Ньёрда" },
                { "item_biggoldcoin_desc", "<color=#FFFF00>Благословение<color=#D8D8D8>\nТяжелый золотой медальон с ликом Ньёрда — покровителя богатства, морских странствий и торговли. Выкован из сотни монет и любой драгоценности." },

                { "item_depthamulet", "Амулет Глубин" },
                { "item_depthamulet_desc", "<color=#00FFFF>Талисман<color=#D8D8D8>\nПереливающийся морской кристалл, хранящий благословение Ньёрда. Пока надет в слот пояса, даёт +3% к шансу выловить Затонувший ларец и снижает расход выносливости при рыбалке на 25%." },
                { "se_depthamulet_name", "Благословение Ньёрда" },
                { "se_depthamulet_tooltip", "Шанс выловить Затонувший ларец: +3%\nРасход выносливости при рыбалке: -25%" },

                { "item_sunkenchest", "Затонувший ларец" },
                { "item_sunkenchest_desc", "<color=#00FFFF>Редкость<color=#D8D8D8>\nТяжелый кованый ларец из почерневшего от морской соли дуба, опутанный водорослями. Внутри слышен звон монет и шелест древнего пергамента, но массивный замок намертво заклинило.\n\n(Требуется Рунный ключ глубин. Нажмите ПКМ в инвентаре, чтобы отпереть)" },

                { "item_treasurekey", "Рунный ключ глубин" },
                { "item_treasurekey_desc", "<color=#FFFF00>Ключ<color=#D8D8D8>\nТяжелый ключ, выкованный из панциря левиафана, чешуи морского змея и бронзы. Древний хитин слишком хрупок для заржавевших механизмов — ключ рассыплется сразу после отпирания одного ларца." },

                { "msg_sb_busy", "Вы уже заняты делом..." },
                { "msg_sb_studying_busy", "Вы уже изучаете книгу..." },
                { "msg_sb_studying", "Изучение..." },
                { "msg_sb_maxed", "Все навыки из этой книги уже достигли 100 уровня!" },
                { "msg_sb_no_chest", "В инвентаре нет Затонувшего ларца для этого ключа." },
                { "msg_sb_locked", "Замок заклинило! Нужен Рунный ключ глубин." },
                { "msg_sb_unlocking", "Отпирание рунного замка..." },
                { "msg_sb_unlocked", "Затонувший ларец открыт! Сокровища получены." },
                { "msg_sb_fished_center", "<color=#00FFFF>Вместе с уловом вы вытянули Затонувший ларец!<color=#D8D8D8>" },
                { "msg_sb_fished_topleft", "Получено: Затонувший ларец" },
                { "req_any_gem_tooltip", "Любая драгоценность (Янтарь, Янтарная жемчужина, Рубин, Серебряное ожерелье)" },
                { "req_any_gem_name", "Драгоценность" }
            });
        }

        /// <summary>
        /// Looks the effect up by prefab name in ZNetScene and spawns it locally at the position.
        /// Does nothing if the scene or the prefab is missing.
        /// </summary>
        private static void PlayEffect(string effectName, Vector3 position)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(effectName);
            if (prefab != null)
                UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        }

        /// <summary>
        /// Runs once vanilla prefabs are available. The medallion (BigGoldCoin) is registered
        /// first; it is an ingredient of the amulet and of the three crafted books. The handler
        /// unsubscribes at the end, so a later raise of the event does not register the items
        /// twice.
        /// </summary>
        private void CreateItemsAndRecipes()
        {
            RegisterNjordMedallion();
            RegisterBigGoldCoinUncraftRecipe();
            RegisterDepthAmulet();
            RegisterSunkenChestAndKey();
            RegisterBook("SkillBook_Haldor", "$item_skillbook_haldor", "$item_skillbook_haldor_desc", new RequirementConfig[]
            {
                new RequirementConfig { Item = "BigGoldCoin", Amount = 5 },
                new RequirementConfig { Item = "SurtlingCore", Amount = 5 }
            });

            RegisterBook("SkillBook_Hildir", "$item_skillbook_hildir", "$item_skillbook_hildir_desc", new RequirementConfig[]
            {
                new RequirementConfig { Item = "BigGoldCoin", Amount = 5 },
                new RequirementConfig { Item = "Feathers", Amount = 15 }
            });

            RegisterBook("SkillBook_BogWitch", "$item_skillbook_bogwitch", "$item_skillbook_bogwitch_desc", new RequirementConfig[]
            {
                new RequirementConfig { Item = "BigGoldCoin", Amount = 5 },
                new RequirementConfig { Item = "AncientSeed", Amount = 5 }
            });

            // Passing null requirements leaves the Universal book without a recipe, so in this
            // code it comes only from UnlockChestRoutine.
            RegisterBook("SkillBook_Universal", "$item_skillbook_universal", "$item_skillbook_universal_desc", null);
            PrefabManager.OnVanillaPrefabsAvailable -= CreateItemsAndRecipes;
        }

        /// <summary>
        /// The "_3D" texture is an optional atlas for the 3D model. If it is not embedded, the icon
        /// texture is used instead and isAtlas is false, so the model uses a plain rim colour and
        /// the full image on its faces.
        /// </summary>
        private void RegisterNjordMedallion()
        {
            Texture2D tex = LoadEmbeddedTexture("BigGoldCoin");
            Texture2D tex3D = LoadEmbeddedTexture("BigGoldCoin_3D");
            Sprite sprite = MakeSprite(tex);

            // The recipe lists 100 Coins and 1 Amber. Player_HaveRequirements_Patch and
            // Player_ConsumeResources_Patch recognise exactly this pair and let any gem in
            // AnyGemPrefabs stand in for the Amber.
            var config = new ItemConfig
            {
                Name = "$item_biggoldcoin",
                Description = "$item_biggoldcoin_desc",
                Amount = 1,
                Weight = 1f,
                StackSize = 100,
                Icon = sprite,
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "Coins", Amount = 100 },
                    new RequirementConfig { Item = "Amber", Amount = 1 }
                }
            };

            // Cloning LeatherScraps supplies a working item prefab, whose shared data is then
            // overwritten. The stack size is set on the shared data as well as in the config.
            var customItem = new CustomItem("BigGoldCoin", "LeatherScraps", config);
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_value = 100;
            shared.m_maxStackSize = 100;

            ApplyCoin3DAtlasVisual(customItem.ItemDrop.gameObject, tex3D ?? tex, tex3D != null);
            ItemManager.Instance.AddItem(customItem);

            // Jotunn may not have built a recipe object; IsNjordMedallionRecipe then falls back to
            // matching the recipe's item name.
            if (customItem.Recipe != null)
                _njordMedallionRecipe = customItem.Recipe.Recipe;
        }

        /// <summary>
        /// The amulet is cloned from BeltStrength and typed as Utility, so it equips in the utility
        /// slot that IsDepthAmuletEquipped reads.
        /// </summary>
        private void RegisterDepthAmulet()
        {
            Texture2D tex = LoadEmbeddedTexture("DepthAmulet");
            Sprite sprite = MakeSprite(tex);

            var config = new ItemConfig
            {
                Name = "$item_depthamulet",
                Description = "$item_depthamulet_desc",
                Amount = 1,
                Weight = 0.5f,
                StackSize = 1,
                Icon = sprite,
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "BigGoldCoin", Amount = 10 },
                    new RequirementConfig { Item = "Tin", Amount = 10 },
                    new RequirementConfig { Item = "Bronze", Amount = 5 },
                    new RequirementConfig { Item = "TrophyNeck", Amount = 1 }
                }
            };

            var amuletItem = new CustomItem("DepthAmulet", "BeltStrength", config);
            var shared = amuletItem.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;

            // This status effect carries only a name, tooltip and icon for display. The actual
            // bonuses come from GetChestDropChance and Player_UseStamina_Patch, both of which
            // check the equipped item.
            var statusEffect = ScriptableObject.CreateInstance<StatusEffect>();
            statusEffect.name = "SE_DepthAmulet";
            statusEffect.m_name = "$se_depthamulet_name";
            statusEffect.m_tooltip = "$se_depthamulet_tooltip";
            statusEffect.m_icon = sprite;
            shared.m_equipStatusEffect = statusEffect;

            _amuletSharedName = shared.m_name;
            ApplyDepthAmulet3DVisual(amuletItem.ItemDrop.gameObject, tex);
            ItemManager.Instance.AddItem(amuletItem);
        }

        /// <summary>
        /// The chest has no crafting station or requirements, so it cannot be crafted; the two
        /// fishing patches are its only source. The key is cloned from CryptKey and keeps that
        /// model, recoloured by ApplyYellowKeyVisual.
        /// </summary>
        private void RegisterSunkenChestAndKey()
        {
            Texture2D chestTex = LoadEmbeddedTexture("SunkenChest");
            Sprite chestSprite = MakeSprite(chestTex);

            var chestConfig = new ItemConfig { Name = "$item_sunkenchest", Description = "$item_sunkenchest_desc", Amount = 1, Weight = 5f, StackSize = 5, Icon = chestSprite };
            var chestItem = new CustomItem("SunkenChest", "LeatherScraps", chestConfig);
            var chestShared = chestItem.ItemDrop.m_itemData.m_shared;
            chestShared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            chestShared.m_maxStackSize = 5;
            _chestSharedName = chestShared.m_name;

            ApplyMiniChestVisual(chestItem.ItemDrop.gameObject);
            ItemManager.Instance.AddItem(chestItem);

            Texture2D keyTex = LoadEmbeddedTexture("TreasureKey");
            Sprite keySprite = MakeSprite(keyTex);
            // Forge recipe: 40 Chitin, 5 SerpentScale, 5 Bronze. UnlockChestRoutine uses up one
            // key per chest.
            var keyConfig = new ItemConfig { Name = "$item_treasurekey", Description = "$item_treasurekey_desc", Amount = 1, Weight = 0.5f, StackSize = 10, Icon = keySprite, CraftingStation = CraftingStations.Forge, MinStationLevel = 1, Requirements = new RequirementConfig[] { new RequirementConfig { Item = "Chitin", Amount = 40 }, new RequirementConfig { Item = "SerpentScale", Amount = 5 }, new RequirementConfig { Item = "Bronze", Amount = 5 } } };
            var keyItem = new CustomItem("TreasureKey", "CryptKey", keyConfig);
            var keyShared = keyItem.ItemDrop.m_itemData.m_shared;
            keyShared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            keyShared.m_maxStackSize = 10;
            _keySharedName = keyShared.m_name;

            ApplyYellowKeyVisual(keyItem.ItemDrop.gameObject);
            ItemManager.Instance.AddItem(keyItem);
        }

        /// <summary>
        /// Loads "&lt;id&gt;.png" for the icon and "&lt;id&gt;_3D.png" as an optional model atlas.
        /// With null reqs the book gets no crafting station or recipe. The stack size is 20.
        /// </summary>
        private void RegisterBook(string id, string title, string desc, RequirementConfig[] reqs)
        {
            Texture2D tex = LoadEmbeddedTexture(id);
            Texture2D tex3D = LoadEmbeddedTexture(id + "_3D");
            Sprite sprite = MakeSprite(tex);

            var config = new ItemConfig { Name = title, Description = desc, Amount = 1, Weight = 0.5f, StackSize = 20, Icon = sprite };
            if (reqs != null)
            {
                config.CraftingStation = CraftingStations.Workbench;
                config.MinStationLevel = 1;
                config.Requirements = reqs;
            }
            var customItem = new CustomItem(id, "LeatherScraps", config);
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 20;
            // The shared name here is the title token passed in, for example
            // "$item_skillbook_hildir", which is the key GetBookId looks up.
            ExactSharedNameToId[shared.m_name] = id;
            ApplyBook3DAtlasVisual(customItem.ItemDrop.gameObject, tex3D ?? tex, tex3D != null);
            ItemManager.Instance.AddItem(customItem);
        }

        /// <summary>
        /// Includes inactive children. The cloned prefab's meshes and colliders are switched off so
        /// that only the added model shows and only the added BoxCollider takes part in physics.
        /// </summary>
        private static void HideOriginalRenderersAndColliders(GameObject root)
        {
            Component[] allRenderers = root.GetComponentsInChildren(typeof(Renderer), true);
            foreach (Component comp in allRenderers) { ((Renderer)comp).enabled = false; }
            Component[] allColliders = root.GetComponentsInChildren(typeof(Collider), true);
            foreach (Component comp in allColliders) { ((Collider)comp).enabled = false; }
        }

        /// <summary>
        /// Size and centre are in the root's local space. Each caller sets the centre at half the
        /// height so the box rests on the ground plane; for example the book's box is 0.14 high
        /// with its centre at 0.07.
        /// </summary>
        private static void SetFlatBoxCollider(GameObject root, Vector3 size, Vector3 center)
        {
            if (root.GetComponent(typeof(BoxCollider)) == null)
            {
                var box = (BoxCollider)root.AddComponent(typeof(BoxCollider));
                box.size = size;
                box.center = center;
            }
        }

        /// <summary>
        /// Tries the shaders in order and takes the first one found: Unlit/Texture for a texture,
        /// else Unlit/Color, since Unlit/Texture has no colour property to take the tint. The colour
        /// multiplies the texture, so white shows the texture unchanged. Point filtering and
        /// clamping are set on the Texture2D object itself, so every other material that uses the
        /// same texture is affected.
        /// </summary>
        private static Material CreatePureSolidMaterial(Color color, Texture2D mainTex = null)
        {
            Shader shader = Shader.Find(mainTex != null ? "Unlit/Texture" : "Unlit/Color") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Mobile/Diffuse");
            var mat = new Material(shader);
            mat.color = color;
            if (mainTex != null)
            {
                mainTex.filterMode = FilterMode.Point;
                mainTex.wrapMode = TextureWrapMode.Clamp;
                mat.mainTexture = mainTex;
            }
            return mat;
        }

        /// <summary>
        /// Used for the coin faces; the PNG's alpha lets the square quad show a round face.
        /// </summary>
        private static Material CreateTransparentCutoutMaterial(Texture2D mainTex)
        {
            Shader shader = Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default");
            var mat = new Material(shader);
            if (mainTex != null)
            {
                mainTex.filterMode = FilterMode.Point;
                mainTex.wrapMode = TextureWrapMode.Clamp;
                mat.mainTexture = mainTex;
            }
            return mat;
        }

        /// <summary>
        /// Primitives created by CreatePrimitive come with a collider. Destroy removes it at the
        /// end of the frame; the item's own BoxCollider is the one that stays.
        /// </summary>
        private static void RemoveCollider(GameObject obj)
        {
            Component col = obj.GetComponent(typeof(Collider));
            if (col != null) UnityEngine.Object.Destroy(col);
        }

        private static Renderer GetRenderer(GameObject obj)
        {
            return (Renderer)obj.GetComponent(typeof(Renderer));
        }

        /// <summary>
        /// Maps each vertex UV from the 0..1 range into uvRect; flipUV mirrors both axes first.
        /// Example: UV (0.25, 1) with rect (0.505, 0.505, 0.49, 0.49), flipped, becomes (0.75, 0),
        /// then (0.505 + 0.3675, 0.505) = (0.8725, 0.505). Reading mf.mesh gives this object its
        /// own mesh instance, so the primitive's shared mesh is not changed.
        /// </summary>
        private static void SetUVRect(GameObject primitive, Rect uvRect, bool flipUV = false)
        {
            MeshFilter mf = (MeshFilter)primitive.GetComponent(typeof(MeshFilter));
            if (mf == null || mf.mesh == null) return;
            Mesh mesh = mf.mesh;
            Vector2[] uvs = mesh.uv;
            for (int i = 0; i < uvs.Length; i++)
            {
                float origU = flipUV ? (1f - uvs[i].x) : uvs[i].x;
                float origV = flipUV ? (1f - uvs[i].y) : uvs[i].y;
                uvs[i] = new Vector2(uvRect.x + (origU * uvRect.width), uvRect.y + (origV * uvRect.height));
            }
            mesh.uv = uvs;
        }

        private static void ApplyDepthAmulet3DVisual(GameObject itemPrefab, Texture2D amuletTex)
        {
            // The child-name check stops a second call from stacking another model on the same
            // prefab.
            if (itemPrefab == null || itemPrefab.transform.Find("DepthAmulet3DModel") != null) return;
            HideOriginalRenderersAndColliders(itemPrefab);
            // Thin box 0.32 by 0.36 and 0.08 high, with its centre at half height, roughly
            // covering the 1.25-scaled crystal.
            SetFlatBoxCollider(itemPrefab, new Vector3(0.32f, 0.08f, 0.36f), new Vector3(0f, 0.04f, 0f));

            var container = new GameObject("DepthAmulet3DModel");
            container.transform.SetParent(itemPrefab.transform, false);
            container.transform.localPosition = new Vector3(0f, 0.032f, 0f);
            container.transform.localRotation = Quaternion.identity;
            container.transform.localScale = new Vector3(1.25f, 1.25f, 1.25f);

            var crystalObj = new GameObject("TeardropCrystalMesh");
            crystalObj.transform.SetParent(container.transform, false);

            MeshFilter mf = (MeshFilter)crystalObj.AddComponent(typeof(MeshFilter));
            MeshRenderer mr = (MeshRenderer)crystalObj.AddComponent(typeof(MeshRenderer));
            // Radii 0.16 (x) by 0.22 (z), half-height 0.026, 20 segments; the container then
            // scales the mesh by 1.25.
            mf.mesh = BuildTeardropCrystalMesh(0.16f, 0.22f, 0.026f, 20);

            if (amuletTex != null)
            {
                amuletTex.filterMode = FilterMode.Point;
                amuletTex.wrapMode = TextureWrapMode.Clamp;
                mr.material = CreatePureSolidMaterial(Color.white, amuletTex);
            }
            else
            {
                // Used when DepthAmulet.png is not embedded: a plain cyan-blue solid colour in
                // place of the texture.
                mr.material = CreatePureSolidMaterial(new Color(0.15f, 0.78f, 0.95f), null);
            }

            // A small local light placed 0.06 above the crystal, with a range of 1.1, so the
            // dropped amulet glows.
            var glow = new GameObject("AmuletGlow");
            glow.transform.SetParent(container.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            var light = (Light)glow.AddComponent(typeof(Light));
            light.color = new Color(0.15f, 0.9f, 1f);
            light.intensity = 0.55f;
            light.range = 1.1f;
        }

        /// <summary>
        /// Vertex 0 is the top apex and vertex 1 the bottom apex, both set back by 12 % of radiusZ.
        /// They are followed by segments + 1 ring pairs (top, bottom) at ±45 % of halfHeight. The
        /// last pair, at theta 2π, repeats the first so the ring closes. For 20 segments that gives
        /// 44 vertices and 80 triangles.
        /// </summary>
        private static Mesh BuildTeardropCrystalMesh(float radiusX, float radiusZ, float halfHeight, int segments)
        {
            var mesh = new Mesh();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();

            verts.Add(new Vector3(0f, halfHeight, -radiusZ * 0.12f));
            uvs.Add(new Vector2(0.5f, 0.44f));
            verts.Add(new Vector3(0f, -halfHeight, -radiusZ * 0.12f));
            uvs.Add(new Vector2(0.5f, 0.44f));

            for (int i = 0; i <= segments; i++)
            {
                float theta = (float)i / segments * Mathf.PI * 2f;
                float sinT = Mathf.Sin(theta);
                float cosT = Mathf.Cos(theta);
                // Narrows the ring toward +z to form the point of the drop. At theta 0, (1 - 1) /
                // 2 = 0, so x = 0 and z = radiusZ (the tip). At theta π/2 the bias is 0.5^0.72 ≈
                // 0.607, so x ≈ 0.097 for radiusX 0.16. At theta π the bias is 1 and the width is
                // full.
                float radialBias = Mathf.Pow(Mathf.Max(0f, (1f - cosT) * 0.5f), 0.72f);
                float x = sinT * radialBias * radiusX;
                float z = cosT * radiusZ;
                // Projects the ring position onto the texture from above. Dividing by 2.15 ×
                // radius keeps u within about 0.035 to 0.965; Clamp01 guards v, whose centre is
                // offset to 0.48.
                float u = 0.5f + (x / (radiusX * 2.15f));
                float v = 0.48f + (z / (radiusZ * 2.15f));
                Vector2 uvVec = new Vector2(Mathf.Clamp01(u), Mathf.Clamp01(v));

                verts.Add(new Vector3(x, halfHeight * 0.45f, z));
                uvs.Add(uvVec);
                verts.Add(new Vector3(x, -halfHeight * 0.45f, z));
                uvs.Add(uvVec);
            }

            for (int i = 0; i < segments; i++)
            {
                // The ring pair for segment i starts at index 2 + 2i, after the two apex vertices.
                // Top vertices use even offsets and bottom vertices the following odd ones.
                int cur = 2 + (i * 2);
                int curBottom = cur + 1;
                int next = 2 + ((i + 1) * 2);
                int nextBottom = next + 1;

                tris.Add(0);
                tris.Add(cur);
                tris.Add(next);

                // The bottom fan uses the reverse winding of the top fan (next before current), so
                // its faces point downward.
                tris.Add(1);
                tris.Add(nextBottom);
                tris.Add(curBottom);

                // Two triangles per segment join the top and bottom rings into the side band.
                tris.Add(cur);
                tris.Add(curBottom);
                tris.Add(next);

                tris.Add(next);
                tris.Add(curBottom);
                tris.Add(nextBottom);
            }

            mesh.vertices = verts.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            // Normals are computed from the final triangles. The side and fan triangles share ring
            // vertices, so their normals are averaged at the rim.
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Recolours the cloned CryptKey model instead of replacing it. Each material is copied
        /// with new Material(src) before tinting, so the original key's materials are left
        /// untouched. Null slots stay null in the new array. Particle renderers are disabled and
        /// particle systems stopped and cleared, and every light is given the same gold colour.
        /// </summary>
        private static void ApplyYellowKeyVisual(GameObject itemPrefab)
        {
            if (itemPrefab == null) return;
            Color bright = new Color(1f, 0.8f, 0.12f);
            Component[] renderers = itemPrefab.GetComponentsInChildren(typeof(Renderer), true);
            foreach (Component comp in renderers)
            {
                Renderer r = (Renderer)comp;
                if (r is ParticleSystemRenderer) { r.enabled = false; continue; }
                if (r.sharedMaterials == null) continue;
                Material[] mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < r.sharedMaterials.Length; i++)
                {
                    if (r.sharedMaterials[i] != null)
                    {
                        Material m = new Material(r.sharedMaterials[i]);
                        m.color = bright;
                        if (m.HasProperty("_EmissionColor"))
                            m.SetColor("_EmissionColor", bright * 0.15f);
                        mats[i] = m;
                    }
                }
                r.sharedMaterials = mats;
            }
            Component[] lights = itemPrefab.GetComponentsInChildren(typeof(Light), true);
            foreach (Component comp in lights)
            {
                Light l = (Light)comp;
                l.color = bright;
                l.intensity = 0.6f;
                l.range = 1.2f;
            }
            Component[] pss = itemPrefab.GetComponentsInChildren(typeof(ParticleSystem), true);
            foreach (Component comp in pss) { ((ParticleSystem)comp).Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        }

        /// <summary>
        /// Builds the book from four cubes: back cover, page block, front cover and spine. With an
        /// atlas, each cube takes its rectangle of the texture: front cover from the upper-left
        /// quadrant, back cover from the upper-right, pages from a lower-left strip, and spine from
        /// a thin slice at the left edge of the front-cover region. Every face of a cube samples
        /// the same rectangle.
        /// </summary>
        private static void ApplyBook3DAtlasVisual(GameObject itemPrefab, Texture2D tex, bool isAtlas)
        {
            if (itemPrefab == null || itemPrefab.transform.Find("Book3DModel") != null) return;
            HideOriginalRenderersAndColliders(itemPrefab);
            SetFlatBoxCollider(itemPrefab, new Vector3(0.50f, 0.14f, 0.66f), new Vector3(0f, 0.07f, 0f));

            var container = new GameObject("Book3DModel");
            container.transform.SetParent(itemPrefab.transform, false);
            container.transform.localPosition = new Vector3(0f, 0.07f, 0f);
            container.transform.localRotation = Quaternion.identity;
            container.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);

            Material texMat = CreatePureSolidMaterial(Color.white, tex);
            Material leatherMat = CreatePureSolidMaterial(new Color(0.28f, 0.16f, 0.09f), null);
            Material pagesMat = CreatePureSolidMaterial(new Color(0.88f, 0.82f, 0.68f), null);

            GameObject coverBack = GameObject.CreatePrimitive(PrimitiveType.Cube);
            RemoveCollider(coverBack);
            coverBack.transform.SetParent(container.transform, false);
            // The covers are 0.016 thick at y = ±0.036, so each one spans 0.028 to 0.044 and sits
            // exactly on the 0.056-thick page block, which spans ±0.028.
            coverBack.transform.localPosition = new Vector3(0f, -0.036f, 0f);
            coverBack.transform.localScale = new Vector3(0.33f, 0.016f, 0.44f);
            if (isAtlas && tex != null) { GetRenderer(coverBack).material = texMat; SetUVRect(coverBack, new Rect(0.505f, 0.505f, 0.49f, 0.49f), true); } else { GetRenderer(coverBack).material = leatherMat; }

            GameObject pages = GameObject.CreatePrimitive(PrimitiveType.Cube);
            RemoveCollider(pages);
            pages.transform.SetParent(container.transform, false);
            pages.transform.localPosition = new Vector3(0.01f, 0f, 0f);
            pages.transform.localScale = new Vector3(0.3f, 0.056f, 0.41f);
            if (isAtlas && tex != null) { GetRenderer(pages).material = texMat; SetUVRect(pages, new Rect(0.005f, 0.005f, 0.475f, 0.240f), false); } else { GetRenderer(pages).material = pagesMat; }

            GameObject coverFront = GameObject.CreatePrimitive(PrimitiveType.Cube);
            RemoveCollider(coverFront);
            coverFront.transform.SetParent(container.transform, false);
            coverFront.transform.localPosition = new Vector3(0f, 0.036f, 0f);
            coverFront.transform.localScale = new Vector3(0.33f, 0.016f, 0.44f);
            // Unlike the other parts, the front cover also uses the texture when it is not an
            // atlas; it then shows the whole icon image, while the other parts fall back to plain
            // leather and page colours.
            if (tex != null) { GetRenderer(coverFront).material = texMat; if (isAtlas) { SetUVRect(coverFront, new Rect(0.005f, 0.505f, 0.49f, 0.49f), true); } } else { GetRenderer(coverFront).material = leatherMat; }

            GameObject spine = GameObject.CreatePrimitive(PrimitiveType.Cube);
            RemoveCollider(spine);
            spine.transform.SetParent(container.transform, false);
            // At x = -0.167 with a width of 0.024, the spine spans -0.179 to -0.155, overlapping
            // the covers' edge at -0.165 so no gap shows.
            spine.transform.localPosition = new Vector3(-0.167f, 0f, 0f);
            spine.transform.localScale = new Vector3(0.024f, 0.088f, 0.44f);
            if (isAtlas && tex != null) { GetRenderer(spine).material = texMat; SetUVRect(spine, new Rect(0.005f, 0.505f, 0.08f, 0.49f), false); } else { GetRenderer(spine).material = leatherMat; }
        }

        /// <summary>
        /// Builds a coin from a thin cylinder rim plus two textured quads. Unity's cylinder is 2
        /// units tall, so a y scale of 0.009 gives a thickness of 0.018. The faces sit at ±0.0092,
        /// just outside the rim's caps, and are 0.234 wide, just inside its 0.24 diameter.
        /// </summary>
        private static void ApplyCoin3DAtlasVisual(GameObject itemPrefab, Texture2D tex, bool isAtlas)
        {
            if (itemPrefab == null || itemPrefab.transform.Find("Coin3DModel") != null) return;
            HideOriginalRenderersAndColliders(itemPrefab);
            SetFlatBoxCollider(itemPrefab, new Vector3(0.28f, 0.04f, 0.28f), new Vector3(0f, 0.02f, 0f));

            var container = new GameObject("Coin3DModel");
            container.transform.SetParent(itemPrefab.transform, false);
            container.transform.localPosition = new Vector3(0f, 0.018f, 0f);
            container.transform.localRotation = Quaternion.identity;
            container.transform.localScale = new Vector3(1.15f, 1.15f, 1.15f);

            GameObject goldEdge = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            RemoveCollider(goldEdge);
            goldEdge.transform.SetParent(container.transform, false);
            goldEdge.transform.localScale = new Vector3(0.24f, 0.009f, 0.24f);
            // With an atlas, the rim samples the narrow vertical strip at the right edge of the
            // texture; without one, it uses a flat gold colour.
            if (isAtlas && tex != null) { GetRenderer(goldEdge).material = CreatePureSolidMaterial(Color.white, tex); SetUVRect(goldEdge, new Rect(0.92f, 0.23f, 0.075f, 0.765f), false); } else { GetRenderer(goldEdge).material = CreatePureSolidMaterial(new Color(0.82f, 0.68f, 0.22f), null); }

            if (tex != null)
            {
                Material transMat = CreateTransparentCutoutMaterial(tex);
                // With an atlas, the face uses the large left region of the texture; without one,
                // it uses the whole image. Both faces share one transparent material and one
                // rectangle.
                Rect faceRect = isAtlas ? new Rect(0.005f, 0.225f, 0.775f, 0.770f) : new Rect(0f, 0f, 1f, 1f);
                GameObject faceTop = GameObject.CreatePrimitive(PrimitiveType.Quad);
                RemoveCollider(faceTop);
                faceTop.transform.SetParent(container.transform, false);
                faceTop.transform.localPosition = new Vector3(0f, 0.0092f, 0f);
                faceTop.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                faceTop.transform.localScale = new Vector3(0.234f, 0.234f, 1f);
                GetRenderer(faceTop).material = transMat;
                SetUVRect(faceTop, faceRect, false);

                GameObject faceBottom = GameObject.CreatePrimitive(PrimitiveType.Quad);
                RemoveCollider(faceBottom);
                faceBottom.transform.SetParent(container.transform, false);
                faceBottom.transform.localPosition = new Vector3(0f, -0.0092f, 0f);
                // Rotated -90° on X so that the quad faces downward, making the face visible from
                // below.
                faceBottom.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                faceBottom.transform.localScale = new Vector3(0.234f, 0.234f, 1f);
                GetRenderer(faceBottom).material = transMat;
                SetUVRect(faceBottom, faceRect, false);
            }
        }

        /// <summary>
        /// Places a scaled copy of the game's wood chest piece under the item as its visual. If
        /// that prefab cannot be found, the method returns before changing anything, and the cloned
        /// LeatherScraps look stays.
        /// </summary>
        private static void ApplyMiniChestVisual(GameObject itemPrefab)
        {
            if (itemPrefab == null || itemPrefab.transform.Find("MiniChestVisual") != null) return;
            GameObject prefabVisualChest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            if (prefabVisualChest == null) return;
            HideOriginalRenderersAndColliders(itemPrefab);
            SetFlatBoxCollider(itemPrefab, new Vector3(0.75f, 0.45f, 0.45f), new Vector3(0f, 0.225f, 0f));

            GameObject container = UnityEngine.Object.Instantiate(prefabVisualChest, itemPrefab.transform, false);
            container.name = "MiniChestVisual";
            container.transform.localPosition = Vector3.zero;
            container.transform.localRotation = Quaternion.identity;
            container.transform.localScale = new Vector3(0.45f, 0.45f, 0.45f);

            // Strips every component except Transform and the mesh and renderer ones, so the copy
            // keeps no chest, piece or network behaviour. DestroyImmediate removes them at once,
            // before the renderer loop below reads the hierarchy.
            foreach (Component comp in container.GetComponentsInChildren(typeof(Component), true))
            {
                if (comp == null || comp is Transform || comp is MeshFilter || comp is MeshRenderer || comp is SkinnedMeshRenderer) continue;
                UnityEngine.Object.DestroyImmediate(comp);
            }

            Texture2D tex3D = LoadEmbeddedTexture("SunkenChest_3D");
            if (tex3D != null) { tex3D.filterMode = FilterMode.Point; }

            Color treasureColor = new Color(0.52f, 0.68f, 0.64f);
            foreach (Component comp in container.GetComponentsInChildren(typeof(Transform), true))
            {
                Transform t = (Transform)comp;
                string nameLower = t.name.ToLowerInvariant();
                // Child objects whose names contain "snow" or "open" are deactivated, so only the
                // plain closed model shows.
                if (nameLower.Contains("snow") || nameLower.Contains("open"))
                {
                    t.gameObject.SetActive(false);
                }
            }

            // Materials are copied before they are changed, so the real wood chest keeps its look.
            // If SunkenChest_3D.png is embedded, it replaces each material's main texture under a
            // white tint; otherwise each material is tinted a sea-green colour.
            Component[] allRenderers = container.GetComponentsInChildren(typeof(Renderer), true);
            foreach (Component comp in allRenderers)
            {
                Renderer r = (Renderer)comp;
                if (r.sharedMaterials == null) continue;
                Material[] mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < r.sharedMaterials.Length; i++)
                {
                    if (r.sharedMaterials[i] != null)
                    {
                        Material m = new Material(r.sharedMaterials[i]);
                        if (tex3D != null)
                        {
                            m.mainTexture = tex3D;
                            m.color = Color.white;
                        }
                        else
                        {
                            m.color = treasureColor;
                        }
                        mats[i] = m;
                    }
                }
                r.sharedMaterials = mats;
            }

            // A cyan light placed near the front of the scaled chest model.
            var glow = new GameObject("ChestRuneGlow");
            glow.transform.SetParent(container.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.35f, 0.45f);
            var light = (Light)glow.AddComponent(typeof(Light));
            light.color = new Color(0.1f, 0.95f, 1f);
            light.intensity = 0.50f;
            light.range = 1.0f;
        }

        /// <summary>
        /// Resource names carry a namespace prefix, so the lookup matches on a case-insensitive
        /// suffix "&lt;id&gt;.png" and returns the first match that decodes. LoadImage is found by
        /// name and called through reflection. If it cannot be found, or nothing matches, the
        /// result is null, and callers fall back to plain colours or a null icon.
        /// </summary>
        private static Texture2D LoadEmbeddedTexture(string id)
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            string fileName = id + ".png";
            MethodInfo loadImageMethod = AccessTools.Method("UnityEngine.ImageConversion:LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            if (loadImageMethod == null) return null;

            foreach (string res in executingAssembly.GetManifestResourceNames())
            {
                if (res.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    using (System.IO.Stream stream = executingAssembly.GetManifestResourceStream(res))
                    {
                        if (stream != null)
                        {
                            byte[] imageData = new byte[stream.Length];
                            stream.Read(imageData, 0, imageData.Length);
                            // A 2x2 placeholder without mipmaps; LoadImage resizes it to the PNG's
                            // real dimensions.
                            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            if ((bool)loadImageMethod.Invoke(null, new object[] { tex, imageData }))
                                return tex;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the whole texture with a centred pivot. A null texture gives a null icon rather
        /// than an exception.
        /// </summary>
        private static Sprite MakeSprite(Texture2D tex)
        {
            if (tex == null) return null;
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Reads Humanoid's private m_utilityItem through reflection on every call. It matches the
        /// amulet either by its recorded shared name or by the "depthamulet" substring.
        /// </summary>
        private static bool IsDepthAmuletEquipped(Player player)
        {
            if (player == null) return false;
            FieldInfo field = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
            ItemDrop.ItemData item = field?.GetValue(player) as ItemDrop.ItemData;
            if (item == null || item.m_shared == null) return false;
            return item.m_shared.m_name == _amuletSharedName || item.m_shared.m_name.ToLowerInvariant().Contains("depthamulet");
        }

        private static float GetChestDropChance(Player player)
        {
            // 3 % chance per roll, or 6 % with the amulet: the "+3 %" in the description is three
            // percentage points. The fishing patches succeed when Random.value is at most this
            // value.
            return IsDepthAmuletEquipped(player) ? 0.06f : 0.03f;
        }

        /// <summary>
        /// Matches the stored recipe by reference first; otherwise it accepts any recipe whose
        /// result prefab is named "BigGoldCoin".
        /// </summary>
        private static bool IsNjordMedallionRecipe(Recipe recipe)
        {
            if (recipe == null) return false;
            if (_njordMedallionRecipe != null && recipe == _njordMedallionRecipe) return true;
            return recipe.m_item != null && recipe.m_item.name == "BigGoldCoin";
        }

        /// <summary>
        /// Resolves each gem prefab to its shared item name and returns the first one the inventory
        /// holds at least one of, in AnyGemPrefabs order. Gems whose prefab cannot be found are
        /// skipped.
        /// </summary>
        private static string FindAvailableGemSharedName(Inventory inv)
        {
            if (inv == null) return null;
            foreach (string gemPrefab in AnyGemPrefabs)
            {
                GameObject prefab = ZNetScene.instance?.GetPrefab(gemPrefab);
                if (prefab != null)
                {
                    ItemDrop drop = (ItemDrop)prefab.GetComponent(typeof(ItemDrop));
                    if (drop != null && inv.CountItems(drop.m_itemData.m_shared.m_name, -1, true) >= 1)
                    {
                        return drop.m_itemData.m_shared.m_name;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sums all four gem types; for example 2 Amber and 1 Ruby give 3. It feeds only the "n/1"
        /// amount shown by GemSlotCycler.
        /// </summary>
        private static int CountAllGems(Inventory inv)
        {
            if (inv == null) return 0;
            int count = 0;
            foreach (string gemPrefab in AnyGemPrefabs)
            {
                GameObject prefab = ZNetScene.instance?.GetPrefab(gemPrefab);
                if (prefab != null)
                {
                    ItemDrop drop = (ItemDrop)prefab.GetComponent(typeof(ItemDrop));
                    if (drop != null)
                    {
                        count += inv.CountItems(drop.m_itemData.m_shared.m_name, -1, true);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// True for the registered chest or for any shared name containing "sunkenchest", ignoring
        /// case.
        /// </summary>
        private static bool IsSunkenChest(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return item.m_shared.m_name == _chestSharedName || item.m_shared.m_name.ToLowerInvariant().Contains("sunkenchest");
        }

        /// <summary>
        /// True for the registered key or for any shared name containing "treasurekey", ignoring
        /// case.
        /// </summary>
        private static bool IsTreasureKey(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return item.m_shared.m_name == _keySharedName || item.m_shared.m_name.ToLowerInvariant().Contains("treasurekey");
        }

        /// <summary>
        /// Returns true whenever the clicked item is a chest or a key, even when only a message is
        /// shown, so the caller treats the click as handled and the vanilla action is skipped. It
        /// returns false only for other items, which lets HandleItemActivation go on to books.
        /// </summary>
        private static bool TryUnlockSunkenChest(Player player, Inventory inventory, ItemDrop.ItemData clickedItem)
        {
            bool clickedChest = IsSunkenChest(clickedItem);
            bool clickedKey = IsTreasureKey(clickedItem);

            if (!clickedChest && !clickedKey) return false;

            if (_isBusy)
            {
                player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_busy"));
                return true;
            }

            // The item that was not clicked is found by List.Find, which takes the first matching
            // stack in GetAllItems order; clicking a key therefore uses the first chest found, and
            // clicking a chest uses the first key.
            ItemDrop.ItemData chestItem = clickedChest ? clickedItem : inventory.GetAllItems().Find(IsSunkenChest);
            ItemDrop.ItemData keyItem = clickedKey ? clickedItem : inventory.GetAllItems().Find(IsTreasureKey);

            if (chestItem == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_no_chest"));
                return true;
            }

            if (keyItem == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_locked"));
                return true;
            }

            // The coroutine runs on the plug-in. The player, chest and key references are checked
            // again after the wait.
            _instance.StartCoroutine(UnlockChestRoutine(player, inventory, chestItem, keyItem));
            return true;
        }

        /// <summary>
        /// After the 1.5 s wait, the chest and key stacks must still be in the inventory; they may
        /// have been moved or dropped during the wait. One of each is removed, and then rewards are
        /// granted. Random.Range with ints excludes its upper bound, so the player gets 80 to 150
        /// coins, 2 to 4 rubies and 3 to 6 amber pearls, plus one Universal book.
        /// </summary>
        private static IEnumerator UnlockChestRoutine(Player player, Inventory inventory, ItemDrop.ItemData chestItem, ItemDrop.ItemData keyItem)
        {
            _isBusy = true;
            player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_unlocking"));
            yield return new WaitForSeconds(1.5f);
            _isBusy = false;

            if (player == null || player.IsDead() || inventory == null) yield break;
            if (!inventory.ContainsItem(chestItem) || !inventory.ContainsItem(keyItem)) yield break;

            inventory.RemoveOneItem(chestItem);
            inventory.RemoveOneItem(keyItem);

            PlayEffect("sfx_build_hammer_metal", player.transform.position);
            player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_unlocked"));

            // The Universal book is a custom item, so it is fetched from Jotunn's PrefabManager;
            // the vanilla rewards come from ZNetScene.
            GameObject universalBookPrefab = PrefabManager.Instance.GetPrefab("SkillBook_Universal");
            GiveOrDropItem(player, inventory, universalBookPrefab, 1);
            GiveOrDropItem(player, inventory, ZNetScene.instance.GetPrefab("Coins"), UnityEngine.Random.Range(80, 151));
            GiveOrDropItem(player, inventory, ZNetScene.instance.GetPrefab("Ruby"), UnityEngine.Random.Range(2, 5));
            GiveOrDropItem(player, inventory, ZNetScene.instance.GetPrefab("AmberPearl"), UnityEngine.Random.Range(3, 7));
        }

        /// <summary>
        /// Adds the whole amount when CanAddItem accepts it. Otherwise one object is spawned 1.2 m
        /// in front of the player and 1 m up, with its stack set to the full amount, so a stack
        /// that only partly fits is dropped whole. A null prefab or an amount of zero or less does
        /// nothing.
        /// </summary>
        private static void GiveOrDropItem(Player player, Inventory inventory, GameObject prefab, int amount)
        {
            if (prefab == null || amount <= 0) return;
            if (inventory.CanAddItem(prefab, amount))
            {
                inventory.AddItem(prefab, amount);
            }
            else
            {
                Vector3 dropPos = player.transform.position + (player.transform.forward * 1.2f) + Vector3.up * 1.0f;
                GameObject droppedObj = UnityEngine.Object.Instantiate(prefab, dropPos, Quaternion.identity);
                ItemDrop itemDrop = (ItemDrop)droppedObj.GetComponent(typeof(ItemDrop));
                if (itemDrop != null)
                {
                    itemDrop.m_itemData.m_stack = amount;
                }
            }
        }

        /// <summary>
        /// Tries the exact shared-name map first, then lowercase substring tests in a fixed order.
        /// Returns null for items that are not books.
        /// </summary>
        private static string GetBookId(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            string id;
            if (ExactSharedNameToId.TryGetValue(item.m_shared.m_name, out id)) return id;

            string sharedName = item.m_shared.m_name.ToLowerInvariant();
            if (sharedName.Contains("skillbook_haldor")) return "SkillBook_Haldor";
            if (sharedName.Contains("skillbook_hildir")) return "SkillBook_Hildir";
            if (sharedName.Contains("skillbook_bogwitch")) return "SkillBook_BogWitch";
            if (sharedName.Contains("skillbook_universal")) return "SkillBook_Universal";
            return null;
        }

        /// <summary>
        /// Chest and key handling comes first, then books. A false result means the item belongs to
        /// neither, and the calling patch lets the game's own handling run.
        /// </summary>
        private static bool HandleItemActivation(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (TryUnlockSunkenChest(player, inventory, item)) return true;

            string id = GetBookId(item);
            if (id == null) return false;

            if (_isBusy)
            {
                player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_studying_busy"));
                return true;
            }

            Skills skills = player.GetSkills();
            // The pool is filtered once, when the book is used: for example, a Haldor book with
            // Axes at 100 leaves 7 candidates. It is not rebuilt after the wait; ReadBookRoutine
            // caps the result at 100 instead.
            List<Skills.SkillType> available = BooksById[id].FindAll(s => skills.GetSkillLevel(s) < 100f);

            if (available.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_maxed"));
                return true;
            }

            int bonusLevels;
            // Falls back to 1 level when the id has no entry in BookLevelBonus.
            int bonus = BookLevelBonus.TryGetValue(id, out bonusLevels) ? bonusLevels : 1;
            _instance.StartCoroutine(ReadBookRoutine(player, inventory, item, available, bonus));
            return true;
        }

        /// <summary>
        /// After the 1.5 s wait, the book stack must still be in the inventory. The routine then
        /// writes the new level straight into Skills' private m_skillData dictionary, found through
        /// reflection, and removes one book.
        /// </summary>
        private static IEnumerator ReadBookRoutine(Player player, Inventory inventory, ItemDrop.ItemData item, List<Skills.SkillType> available, int bonusLevels)
        {
            _isBusy = true;
            player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_studying"));
            yield return new WaitForSeconds(1.5f);
            _isBusy = false;

            if (player == null || player.IsDead() || inventory == null || item == null || !inventory.ContainsItem(item)) yield break;

            Skills skills = player.GetSkills();
            Skills.SkillType chosen = available[UnityEngine.Random.Range(0, available.Count)];
            var skillMap = AccessTools.Field(typeof(Skills), "m_skillData")?.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>;

            if (skillMap != null)
            {
                Skills.Skill skillData;
                // A skill the player has never used may have no entry yet; a tiny RaiseSkill
                // creates one, and the lookup is then repeated.
                if (!skillMap.TryGetValue(chosen, out skillData))
                {
                    player.RaiseSkill(chosen, 0.01f);
                    skillMap.TryGetValue(chosen, out skillData);
                }

                if (skillData != null)
                {
                    // The level is floored before the bonus is added, so any fraction is dropped.
                    // Example: 17.6 + 3 → 17 + 3 = 20, gained 3. Example: 99.4 + 3 → min(100, 102)
                    // = 100, gained 1. The accumulator is reset, so progress toward the next level
                    // starts from zero.
                    float oldLevel = Mathf.Floor(skillData.m_level);
                    skillData.m_level = Mathf.Min(100f, oldLevel + bonusLevels);
                    skillData.m_accumulator = 0f;
                    int gained = (int)(skillData.m_level - oldLevel);

                    // Plays the player's level-up effect at head height and calls the private
                    // OnSkillLevelUp through reflection, so the usual level-up feedback follows
                    // the direct write.
                    player.m_skillLevelupEffects?.Create(player.GetHeadPoint(), Quaternion.identity, null, 1f, -1, default(ZDOID));
                    AccessTools.Method(typeof(Player), "OnSkillLevelUp")?.Invoke(player, new object[] { chosen, skillData.m_level });
                    
                    // Builds the localisation key from the enum name, for example
                    // Skills.SkillType.WoodCutting → "$skill_woodcutting".
                    string skillName = Localization.instance.Localize("$skill_" + chosen.ToString().ToLowerInvariant());
                    player.Message(MessageHud.MessageType.Center, $"{skillName} +{gained} ({(int)skillData.m_level})");
                }
            }
            inventory.RemoveOneItem(item);
        }

        /// <summary>
        /// Waits 1.5 s; then, if the player exists and is alive, plays a coin sound and shows the
        /// catch message both in the centre and at the top left.
        /// </summary>
        private static IEnumerator NotifyChestCaughtRoutine(Player player)
        {
            yield return new WaitForSeconds(1.5f);
            if (player != null && !player.IsDead())
            {
                PlayEffect("sfx_coins_placed", player.transform.position);
                player.Message(MessageHud.MessageType.Center, Loc("$msg_sb_fished_center"));
                player.Message(MessageHud.MessageType.TopLeft, Loc("$msg_sb_fished_topleft"));
            }
        }

        /// <summary>
        /// Added to each recipe requirement slot by InventoryGui_Show_Patch. Every frame it works
        /// only in slot index 1, where the medallion lists Amber after Coins, and only while the
        /// shown recipe name is the medallion's. It then overwrites that slot's icon, name, tooltip
        /// and amount so the slot reads as "any gem". The UI components are found by type name and
        /// written through reflection.
        /// </summary>
        public class GemSlotCycler : MonoBehaviour
        {
            public InventoryGui Gui;
            public int SlotIndex;
            private static Sprite _customGemSprite;
            /// <summary>
            /// Static, so the AnyGemIcon texture is tried only once for every slot instance; if the
            /// texture is missing, the vanilla Amber icon is kept.
            /// </summary>
            private static bool _triedLoad = false;

            private void Update()
            {
                if (Gui == null || !base.gameObject.activeInHierarchy || Player.m_localPlayer == null) return;
                if (SlotIndex != 1) return;

                string recipeName = Gui.m_recipeName != null ? Gui.m_recipeName.text : "";
                // Matches the localised name as well as both literal translations, so the check
                // still works if Loc returns the raw key.
                if (recipeName != Loc("$item_biggoldcoin") && recipeName != "Медальон Ньёрда" && recipeName != "Medallion of Njord") return;

                if (!_triedLoad)
                {
                    _triedLoad = true;
                    Texture2D customTex = LoadEmbeddedTexture("AnyGemIcon");
                    if (customTex != null)
                    {
                        _customGemSprite = MakeSprite(customTex);
                    }
                }

                if (_customGemSprite != null)
                {
                    Transform iconTransform = base.transform.Find("res_icon");
                    Component img = iconTransform != null ? iconTransform.GetComponent("Image") : null;
                    if (img != null)
                    {
                        PropertyInfo spriteProp = AccessTools.Property(img.GetType(), "sprite");
                        spriteProp?.SetValue(img, _customGemSprite);
                    }
                }

                Transform nameTransform = base.transform.Find("res_name");
                if (nameTransform != null)
                {
                    // Tries a TextMeshPro text first, then a legacy UI Text; if neither is found,
                    // the name is left unchanged.
                    Component text = nameTransform.GetComponent("TMP_Text") ?? nameTransform.GetComponent("Text");
                    if (text != null)
                    {
                        PropertyInfo textProp = AccessTools.Property(text.GetType(), "text");
                        textProp?.SetValue(text, Loc("$req_any_gem_name"));
                    }
                }

                // Replaces the hover tooltip text so it lists all the accepted gems.
                Component tooltip = base.GetComponent("UITooltip");
                if (tooltip != null)
                {
                    FieldInfo txtField = AccessTools.Field(tooltip.GetType(), "m_text");
                    txtField?.SetValue(tooltip, Loc("$req_any_gem_tooltip"));
                }

                Inventory inv = Player.m_localPlayer.GetInventory();
                if (inv != null)
                {
                    int anyGemCount = CountAllGems(inv);
                    Transform amtTransform = base.transform.Find("res_amount");
                    if (amtTransform != null)
                    {
                        Component text = amtTransform.GetComponent("TMP_Text") ?? amtTransform.GetComponent("Text");
                        if (text != null)
                        {
                            PropertyInfo textProp = AccessTools.Property(text.GetType(), "text");
                            // Shows the total gem count against the one required, for example
                            // "3/1". The text is white when at least one gem is held and red
                            // otherwise.
                            textProp?.SetValue(text, $"{anyGemCount}/1");
                            PropertyInfo colorProp = AccessTools.Property(text.GetType(), "color");
                            colorProp?.SetValue(text, anyGemCount >= 1 ? Color.white : Color.red);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs each time the inventory opens. The GetComponent check keeps one cycler per slot,
        /// and the Gui reference and index are set again every time.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        public static class InventoryGui_Show_Patch
        {
            public static void Postfix(InventoryGui __instance)
            {
                if (__instance == null || __instance.m_recipeRequirementList == null) return;
                for (int i = 0; i < __instance.m_recipeRequirementList.Length; i++)
                {
                    GameObject reqObj = __instance.m_recipeRequirementList[i];
                    if (reqObj == null) continue;
                    GemSlotCycler cycler = (GemSlotCycler)reqObj.GetComponent(typeof(GemSlotCycler));
                    if (cycler == null)
                    {
                        cycler = (GemSlotCycler)reqObj.AddComponent(typeof(GemSlotCycler));
                    }
                    cycler.Gui = __instance;
                    cycler.SlotIndex = i;
                }
            }
        }

        /// <summary>
        /// Patches every Player method named HaveRequirements, whatever its signature, and inspects
        /// the first argument: either a Recipe or a Piece.Requirement array. For the medallion, it
        /// requires at least 100 coins plus any gem and skips the original. A player without an
        /// inventory gets false for every check.
        /// </summary>
        [HarmonyPatch]
        public static class Player_HaveRequirements_Patch
        {
            /// <summary>
            /// Harmony calls this to get the target list; every overload with this name is
            /// returned.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (MethodInfo m in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == "HaveRequirements") yield return m;
            }

            public static bool Prefix(Player __instance, object[] __args, ref bool __result)
            {
                if (__args == null || __args.Length == 0) return true;
                Inventory inv = __instance.GetInventory();
                if (inv == null)
                {
                    __result = false;
                    return false;
                }

                Recipe recipe = __args[0] as Recipe;
                if (recipe != null)
                {
                    if (!IsNjordMedallionRecipe(recipe)) return true;
                    
                    GameObject coinsPrefab = ZNetScene.instance?.GetPrefab("Coins");
                    ItemDrop coinsDrop = coinsPrefab != null ? (ItemDrop)coinsPrefab.GetComponent(typeof(ItemDrop)) : null;
                    // The coin item's shared name is read from its prefab; "$item_coins" is used
                    // only if the prefab or its ItemDrop is missing.
                    string coinsName = coinsDrop != null ? coinsDrop.m_itemData.m_shared.m_name : "$item_coins";

                    __result = inv.CountItems(coinsName, -1, true) >= 100 && FindAvailableGemSharedName(inv) != null;
                    return false;
                }

                // The requirement-array form carries no recipe, so the medallion is recognised by
                // its shape: exactly two entries, 100 Coins and 1 Amber, matched by prefab or
                // shared name. Any such list is treated as the medallion.
                Piece.Requirement[] reqs = __args[0] as Piece.Requirement[];
                if (reqs != null && reqs.Length == 2)
                {
                    bool hasCoins = false, hasAmber = false;
                    foreach (Piece.Requirement req in reqs)
                    {
                        if (req.m_resItem == null) continue;
                        string reqName = req.m_resItem.m_itemData.m_shared.m_name;
                        if ((req.m_resItem.name == "Coins" || reqName == "$item_coins") && req.m_amount == 100) hasCoins = true;
                        if ((req.m_resItem.name == "Amber" || reqName == "$item_amber") && req.m_amount == 1) hasAmber = true;
                    }
                    if (hasCoins && hasAmber)
                    {
                        GameObject coinsPrefab = ZNetScene.instance?.GetPrefab("Coins");
                        ItemDrop coinsDrop = coinsPrefab != null ? (ItemDrop)coinsPrefab.GetComponent(typeof(ItemDrop)) : null;
                        string coinsName = coinsDrop != null ? coinsDrop.m_itemData.m_shared.m_name : "$item_coins";

                        __result = inv.CountItems(coinsName, -1, true) >= 100 && FindAvailableGemSharedName(inv) != null;
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Does the spending that matches Player_HaveRequirements_Patch: for the same two-entry
        /// Coins×100 plus Amber×1 shape, it removes 100 coins and one of the first gem found in
        /// AnyGemPrefabs order, then skips the original. If the inventory lacks them, the original
        /// method runs.
        /// </summary>
        [HarmonyPatch]
        public static class Player_ConsumeResources_Patch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (MethodInfo m in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name == "ConsumeResources")
                    {
                        ParameterInfo[] p = m.GetParameters();
                        // Only overloads whose first parameter is a Requirement array are patched,
                        // because Prefix binds that argument by the name requirements.
                        if (p.Length >= 1 && p[0].ParameterType == typeof(Piece.Requirement[])) yield return m;
                    }
                }
            }

            public static bool Prefix(Player __instance, Piece.Requirement[] requirements)
            {
                if (requirements == null || requirements.Length != 2) return true;
                
                bool hasCoins = false;
                bool hasAmber = false;
                foreach (Piece.Requirement req in requirements)
                {
                    if (req.m_resItem == null) continue;
                    string reqName = req.m_resItem.m_itemData.m_shared.m_name;
                    if ((req.m_resItem.name == "Coins" || reqName == "$item_coins") && req.m_amount == 100) hasCoins = true;
                    if ((req.m_resItem.name == "Amber" || reqName == "$item_amber") && req.m_amount == 1) hasAmber = true;
                }
                if (!hasCoins || !hasAmber) return true;

                Inventory inv = __instance.GetInventory();
                if (inv == null) return true;

                GameObject coinsPrefab = ZNetScene.instance?.GetPrefab("Coins");
                ItemDrop coinsDrop = coinsPrefab != null ? (ItemDrop)coinsPrefab.GetComponent(typeof(ItemDrop)) : null;
                string coinsName = coinsDrop != null ? coinsDrop.m_itemData.m_shared.m_name : "$item_coins";

                string gemName = FindAvailableGemSharedName(inv);
                if (gemName != null && inv.CountItems(coinsName, -1, true) >= 100)
                {
                    inv.RemoveItem(coinsName, 100, -1, true);
                    inv.RemoveItem(gemName, 1, -1, true);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// For the local player with the amulet equipped, cuts any positive stamina cost by 25 %
        /// when the call stack contains FishingFloat or FishingRod; for example, 10 becomes 7.5.
        /// The stack-trace text is captured only after the cheaper checks pass.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UseStamina")]
        public static class Player_UseStamina_Patch
        {
            public static void Prefix(Player __instance, ref float v)
            {
                if (__instance == Player.m_localPlayer && v > 0f && IsDepthAmuletEquipped(__instance))
                {
                    string stackTrace = System.Environment.StackTrace;
                    if (stackTrace.Contains("FishingFloat") || stackTrace.Contains("FishingRod"))
                    {
                        v = v * 0.75f;
                    }
                }
            }
        }

        /// <summary>
        /// Harmony binds character by name to the patched method's parameter. On each successful fish
        /// pickup by the local player, it rolls GetChestDropChance and, on success, gives or drops one
        /// chest and schedules the catch notice.
        /// </summary>
        [HarmonyPatch(typeof(Fish), "Pickup")]
        public static class Fish_Pickup_Patch
        {
            public static void Postfix(bool __result, Humanoid character)
            {
                Player p = character as Player;
                if (__result && p != null && p == Player.m_localPlayer)
                {
                    if (UnityEngine.Random.value <= GetChestDropChance(p))
                    {
                        GameObject prefab = PrefabManager.Instance.GetPrefab("SunkenChest");
                        if (prefab != null && p.GetInventory() != null)
                        {
                            GiveOrDropItem(p, p.GetInventory(), prefab, 1);
                            p.StartCoroutine(NotifyChestCaughtRoutine(p));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rolls for a chest when the float catches a fish, separately from the pickup roll above,
        /// using the same chance and reward path. fish and owner are bound by parameter name.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        public static class FishingFloat_Catch_Patch
        {
            public static void Postfix(Fish fish, Character owner)
            {
                if (fish == null) return;
                Player p = owner as Player;
                if (p == null || p != Player.m_localPlayer) return;
                if (UnityEngine.Random.value <= GetChestDropChance(p))
                {
                    GameObject prefab = PrefabManager.Instance.GetPrefab("SunkenChest");
                    if (prefab != null && p.GetInventory() != null)
                    {
                        GiveOrDropItem(p, p.GetInventory(), prefab, 1);
                        p.StartCoroutine(NotifyChestCaughtRoutine(p));
                    }
                }
            }
        }

        /// <summary>
        /// Using an item through UseItem (hotbar keys 1-8, according to the descriptions) goes
        /// through HandleItemActivation for the local player. A null inventory falls back to the
        /// player's own. Returning false skips the game's use action for handled items.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        public static class Humanoid_UseItem_Patch
        {
            public static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                Player player = __instance as Player;
                if (player != null && player == Player.m_localPlayer && item != null)
                {
                    Inventory targetInv = inventory ?? player.GetInventory();
                    if (HandleItemActivation(player, targetInv, item)) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Right-clicks count only in the local player's own inventory grid; right-clicking the
        /// same items in another container keeps the game's behaviour.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        public static class InventoryGui_OnRightClickItem_Patch
        {
            public static bool Prefix(InventoryGrid grid, ItemDrop.ItemData item)
            {
                if (Player.m_localPlayer == null || item == null || grid == null) return true;
                Inventory inv = grid.GetInventory();
                if (inv == null || inv != Player.m_localPlayer.GetInventory()) return true;
                if (HandleItemActivation(Player.m_localPlayer, inv, item)) return false;
                return true;
            }
        }
    }
}
