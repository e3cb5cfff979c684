using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace JotunnModStub
{
    [BepInPlugin("com.user.skillbooks", "SkillBooks", "6.1.0")]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    internal class JotunnModStub : BaseUnityPlugin
    {
        /// <summary>
        /// Repeats the version given in BepInPlugin. Keep the two equal.
        /// </summary>
        public const string PluginVersion = "6.1.0";
        private readonly Harmony _harmony = new Harmony("com.user.skillbooks");
        private static string _pluginFolder;

        private void Awake()
        {
            _pluginFolder = Path.GetDirectoryName(Info.Location);
            // Items are added only after vanilla prefabs exist, because the clones and the recipe
            // ingredients refer to them.
            PrefabManager.OnVanillaPrefabsAvailable += CreateItemsAndRecipes;
            _harmony.PatchAll();
            Jotunn.Logger.LogInfo($"Мод SkillBooks v{PluginVersion} успешно загружен!");
        }

        // Вспомогательный метод для воспроизведения звуковых/визуальных эффектов после успешного чтения/открытия
        private static void PlayEffect(string effectName, Vector3 position)
        {
            // Without a scene, or with an unknown effect name, nothing is spawned.
            GameObject effectPrefab = ZNetScene.instance?.GetPrefab(effectName);
            if (effectPrefab != null)
            {
                UnityEngine.Object.Instantiate(effectPrefab, position, Quaternion.identity);
            }
        }

        private void CreateItemsAndRecipes()
        {
            RegisterBigGoldCoin();
            RegisterSunkenChestAndKey();

            RegisterBook("SkillBook_Haldor", "Трактат Воина и Добытчика",
                "Высеченные на бересте заветы сынов Ивальди. В строках этих таится звон наковален Нидавеллира и ярость берсерков, что ведут руку воина в бою и в глубинах недр.\n\n(ПКМ в инвентаре или клавиша 1-8: +1 к случайному навыку боя или добычи)",
                new RequirementConfig[]
                {
                    new RequirementConfig { Item = "BigGoldCoin", Amount = 5 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 5 }
                });

            RegisterBook("SkillBook_Hildir", "Руководство Следопыта",
                "Потрепанный путевой дневник, хранящий шепот ветров Иггдрасиля. Мудрость древних охотников учит ступать бесшумно, разить без промаха и не знать усталости в пути.\n\n(ПКМ в инвентаре или клавиша 1-8: +1 к случайному навыку ловкости, ремесла или стрельбы)",
                new RequirementConfig[]
                {
                    new RequirementConfig { Item = "BigGoldCoin", Amount = 5 },
                    new RequirementConfig { Item = "Feathers", Amount = 15 }
                });

            RegisterBook("SkillBook_BogWitch", "Гримуар Болотной Ведьмы",
                "Тяжелый фолиант в переплете из кожи драугра, пахнущий тиной и полынью. В его рунах сокрыты тайны сейда, древних отваров и шепот богов, забытых в туманах.\n\n(ПКМ в инвентаре или клавиша 1-8: +1 к случайному навыку магии, скрытности или хозяйства)",
                new RequirementConfig[]
                {
                    new RequirementConfig { Item = "BigGoldCoin", Amount = 5 },
                    new RequirementConfig { Item = "AncientSeed", Amount = 5 }
                });

            RegisterBook("SkillBook_Universal", "Утерянный Фолиант Всеотца",
                "<color=#FFA500>Реликвия</color>\nДревний свиток, извлеченный из затонувшего ларца. В его рунах заключена мудрость всех путей Мидгарда.\n\n(ПКМ в инвентаре или клавиша 1-8: +3 уровня к случайному навыку из всех 24)");

            // Unsubscribes after the first run so the items and recipes are registered only once.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateItemsAndRecipes;
        }

        /// <summary>
        /// The chest and the key each clone a vanilla prefab and then record their token name, so
        /// that IsSunkenChest and IsTreasureKey can match them later.
        /// </summary>
        private void RegisterSunkenChestAndKey()
        {
            // 1. Ларец
            Sprite chestIcon = LoadCustomIcon("SunkenChest");
            ItemConfig chestConfig = new ItemConfig
            {
                Name = "Затонувший ларец",
                Description = "<color=#00FFFF>Редкость</color>\nТяжелый кованый ларец из почерневшего от морской соли дуба, опутанный водорослями. Внутри слышен звон монет и шелест древнего пергамента, но массивный замок намертво заклинило.\n\n(Требуется Рунный ключ глубин. Нажмите ПКМ в инвентаре, чтобы отпереть)",
                Amount = 1,
                Weight = 5f,
                StackSize = 5,
                Icon = chestIcon
            };
            CustomItem chestItem = new CustomItem("SunkenChest", "AmberPearl", chestConfig);
            var chestShared = chestItem.ItemDrop.m_itemData.m_shared;
            chestShared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            chestShared.m_maxStackSize = 5;
            // The chest is matched by this exact name. A lowercase name containing "sunkenchest"
            // also matches.
            _chestSharedName = chestShared.m_name;
            ItemManager.Instance.AddItem(chestItem);

            // 2. Рунный ключ
            Sprite keyIcon = LoadCustomIcon("TreasureKey");
            ItemConfig keyConfig = new ItemConfig
            {
                Name = "Рунный ключ глубин",
                Description = "<color=#FFFF00>Ключ</color>\nТяжелый ключ, выкованный из панциря левиафана, чешуи морского змея и бронзы. Древний хитин слишком хрупок для заржавевших механизмов — ключ рассыплется сразу после отпирания одного ларца.",
                Amount = 1,
                Weight = 0.5f,
                StackSize = 10,
                Icon = keyIcon,
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "Chitin", Amount = 40 },
                    new RequirementConfig { Item = "SerpentScale", Amount = 5 },
                    new RequirementConfig { Item = "Bronze", Amount = 5 }
                }
            };
            CustomItem keyItem = new CustomItem("TreasureKey", "CryptKey", keyConfig);
            var keyShared = keyItem.ItemDrop.m_itemData.m_shared;
            keyShared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            keyShared.m_maxStackSize = 10;
            // The key is matched by this exact name. A lowercase name containing "treasurekey"
            // also matches.
            _keySharedName = keyShared.m_name;
            ItemManager.Instance.AddItem(keyItem);
        }

        private void RegisterBigGoldCoin()
        {
            Sprite coinIcon = LoadCustomIcon("BigGoldCoin");

            ItemConfig coinConfig = new ItemConfig
            {
                Name = "Большая золотая монета",
                Description = "<color=yellow>Ценные</color>\nУвесистый диск червонного золота, переплавленный в жару кузнечного горна из сотни мелких монет. Хранит блеск сокровищниц Нидавеллира, но при обратной переплавке малая часть металла неизбежно выгорает в огне.",
                Amount = 1,
                Weight = 1f,
                StackSize = 100,
                Icon = coinIcon,
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "Coins", Amount = 100 },
                    new RequirementConfig { Item = "Coal", Amount = 1 }
                }
            };

            CustomItem customCoin = new CustomItem("BigGoldCoin", "Coins", coinConfig);
            var shared = customCoin.ItemDrop.m_itemData.m_shared;
            // Crafting takes 100 coins and 1 coal. Melting gives back 90 coins, so each round trip
            // loses 10 coins and the coal.
            shared.m_value = 90;
            shared.m_maxStackSize = 100;
            ItemManager.Instance.AddItem(customCoin);

            RecipeConfig reverseRecipeConfig = new RecipeConfig
            {
                Name = "Recipe_UncraftBigGoldCoin",
                Item = "Coins",
                Amount = 90,
                CraftingStation = CraftingStations.Workbench,
                MinStationLevel = 1,
                Requirements = new RequirementConfig[]
                {
                    new RequirementConfig { Item = "BigGoldCoin", Amount = 1 }
                }
            };
            ItemManager.Instance.AddRecipe(new CustomRecipe(reverseRecipeConfig));
        }

        /// <summary>
        /// When reqs is null the book gets no crafting station or recipe, so it cannot be crafted.
        /// The universal book is registered this way.
        /// </summary>
        private void RegisterBook(string id, string title, string desc, RequirementConfig[] reqs = null)
        {
            Sprite icon = LoadCustomIcon(id);

            ItemConfig bookConfig = new ItemConfig
            {
                Name = title,
                Description = desc,
                Amount = 1,
                Weight = 0.5f,
                StackSize = 20,
                Icon = icon
            };

            // Добавляем ресурсы для крафта на верстаке, если они переданы
            if (reqs != null)
            {
                bookConfig.CraftingStation = CraftingStations.Workbench;
                bookConfig.MinStationLevel = 1;
                bookConfig.Requirements = reqs;
            }

            CustomItem customBook = new CustomItem(id, "AmberPearl", bookConfig);
            var shared = customBook.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 20;
            // Maps the item's token name to the book id so GetBookId can find the book from the
            // item data. If the name is not here, GetBookId falls back to substring checks on the
            // lowercased name.
            ExactSharedNameToId[shared.m_name] = id;

            ItemManager.Instance.AddItem(customBook);
        }

        private static Sprite LoadCustomIcon(string id)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string expectedFileName = id + ".png";
            // LoadImage is looked up by reflection. If it cannot be found, every item is left
            // without a custom icon.
            System.Reflection.MethodInfo loadImageMethod = HarmonyLib.AccessTools.Method("UnityEngine.ImageConversion:LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            if (loadImageMethod == null) return null;

            foreach (string resName in asm.GetManifestResourceNames())
            {
                // Takes the first embedded resource whose name ends with "<id>.png", ignoring
                // case.
                if (resName.EndsWith(expectedFileName, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = asm.GetManifestResourceStream(resName))
                    {
                        if (stream != null)
                        {
                            byte[] data = new byte[stream.Length];
                            stream.Read(data, 0, data.Length);
                            // The 2x2 size is only a starting size. LoadImage replaces it with the
                            // size of the image.
                            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            if ((bool)loadImageMethod.Invoke(null, new object[] { tex, data }))
                                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        }
                    }
                }
            }
            // Returns null when no resource matches or decoding fails.
            return null;
        }

        private static bool IsSunkenChest(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return item.m_shared.m_name == _chestSharedName || item.m_shared.m_name.ToLowerInvariant().Contains("sunkenchest");
        }

        private static bool IsTreasureKey(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return item.m_shared.m_name == _keySharedName || item.m_shared.m_name.ToLowerInvariant().Contains("treasurekey");
        }

        private static bool TryUnlockSunkenChest(Player player, Inventory inventory, ItemDrop.ItemData clickedItem)
        {
            bool clickedChest = IsSunkenChest(clickedItem);
            bool clickedKey = IsTreasureKey(clickedItem);
            // Returns false only when the item is neither a chest nor a key, which lets
            // HandleItemActivation go on to the book check. Every other path returns true and
            // takes the click, even when it only shows a message.
            if (!clickedChest && !clickedKey) return false;

            if (_isBusy)
            {
                player.Message(MessageHud.MessageType.Center, "Вы уже заняты делом...");
                return true;
            }

            // Whichever of the two was clicked, the other is looked up in the same inventory, and
            // the first match is used.
            ItemDrop.ItemData chestItem = clickedChest ? clickedItem : inventory.GetAllItems().Find(IsSunkenChest);
            ItemDrop.ItemData keyItem = clickedKey ? clickedItem : inventory.GetAllItems().Find(IsTreasureKey);

            if (chestItem == null)
            {
                player.Message(MessageHud.MessageType.Center, "В инвентаре нет Затонувшего ларца для этого ключа.");
                return true;
            }
            if (keyItem == null)
            {
                player.Message(MessageHud.MessageType.Center, "Замок заклинило! Нужен Рунный ключ глубин.");
                return true;
            }

            player.StartCoroutine(UnlockChestRoutine(player, inventory, chestItem, keyItem));
            return true;
        }

        private static IEnumerator UnlockChestRoutine(Player player, Inventory inventory, ItemDrop.ItemData chestItem, ItemDrop.ItemData keyItem)
        {
            // The busy flag is set only during the 1.5 s wait. It is shared with ReadBookRoutine,
            // so opening a chest and reading a book block each other.
            _isBusy = true;
            player.Message(MessageHud.MessageType.Center, "Отпирание рунного замка...");
            yield return new WaitForSeconds(1.5f);
            _isBusy = false;

            if (player == null || player.IsDead() || inventory == null) yield break;
            // Checked again after the wait because the player may have moved, dropped or used the
            // items in the meantime.
            if (!inventory.ContainsItem(chestItem) || !inventory.ContainsItem(keyItem)) yield break;

            // One chest and one key are used up per opening, even from a stack.
            inventory.RemoveOneItem(chestItem);
            inventory.RemoveOneItem(keyItem);

            PlayEffect("sfx_build_hammer_metal", player.transform.position);
            player.Message(MessageHud.MessageType.Center, "Затонувший ларец открыт! Сокровища получены.");

            // Выдача наград
            GiveOrDropItem(player, inventory, PrefabManager.Instance.GetPrefab("SkillBook_Universal"), 1);
            // The integer Random.Range excludes its upper bound, so this gives 80–150 coins, 2–4
            // rubies and 3–6 pearls.
            GiveOrDropItem(player, inventory, ZNetScene.instance.GetPrefab("Coins"), UnityEngine.Random.Range(80, 151));
            GiveOrDropItem(player, inventory, ZNetScene.instance.GetPrefab("Ruby"), UnityEngine.Random.Range(2, 5));
            GiveOrDropItem(player, inventory, ZNetScene.instance.GetPrefab("AmberPearl"), UnityEngine.Random.Range(3, 7));
        }

        private static void GiveOrDropItem(Player player, Inventory inventory, GameObject prefab, int amount)
        {
            if (prefab == null || amount <= 0) return;

            // The whole amount goes either into the inventory or to the ground. It is never split
            // between the two.
            if (inventory.CanAddItem(prefab, amount))
            {
                inventory.AddItem(prefab, amount);
            }
            else
            {
                // The drop appears 1.2 m in front of the player and 1 m up.
                Vector3 spawnPos = player.transform.position + player.transform.forward * 1.2f + Vector3.up * 1.0f;
                GameObject dropped = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
                ItemDrop drop = dropped.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // The spawned copy is set to hold the full amount as a single stack.
                    drop.m_itemData.m_stack = amount;
                }
            }
        }

        private static string GetBookId(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            if (ExactSharedNameToId.TryGetValue(item.m_shared.m_name, out string id)) return id;

            string n = item.m_shared.m_name.ToLowerInvariant();
            if (n.Contains("skillbook_haldor")) return "SkillBook_Haldor";
            if (n.Contains("skillbook_hildir")) return "SkillBook_Hildir";
            if (n.Contains("skillbook_bogwitch")) return "SkillBook_BogWitch";
            if (n.Contains("skillbook_universal")) return "SkillBook_Universal";
            return null;
        }

        private static bool HandleItemActivation(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (TryUnlockSunkenChest(player, inventory, item)) return true;

            string bookId = GetBookId(item);
            if (bookId == null) return false;

            if (_isBusy)
            {
                player.Message(MessageHud.MessageType.Center, "Вы уже изучаете книгу...");
                return true;
            }

            Skills skills = player.GetSkills();
            // Only skills below level 100 are candidates. If none remain, the book is kept and
            // only a message is shown.
            List<Skills.SkillType> available = BooksById[bookId].FindAll(s => skills.GetSkillLevel(s) < 100f);

            if (available.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "Все навыки из этой книги уже достигли 100 уровня!");
                return true;
            }

            // A book id with no entry in BookLevelBonus gives +1.
            int bonus = BookLevelBonus.TryGetValue(bookId, out int b) ? b : 1;
            player.StartCoroutine(ReadBookRoutine(player, inventory, item, available, bonus));
            return true;
        }

        private static IEnumerator ReadBookRoutine(Player player, Inventory inventory, ItemDrop.ItemData item, List<Skills.SkillType> available, int bonusLevels)
        {
            _isBusy = true;
            player.Message(MessageHud.MessageType.Center, "Изучение...");
            yield return new WaitForSeconds(1.5f);
            _isBusy = false;

            if (player == null || player.IsDead() || inventory == null || item == null || !inventory.ContainsItem(item)) yield break;

            Skills skills = player.GetSkills();
            // The integer Random.Range excludes the maximum, so any index from 0 to Count-1 can be
            // picked.
            Skills.SkillType chosen = available[UnityEngine.Random.Range(0, available.Count)];

            // m_skillData is read by reflection. If the field cannot be read, no level is applied,
            // but the book is still removed below.
            var skillMap = AccessTools.Field(typeof(Skills), "m_skillData")?.GetValue(skills) as Dictionary<Skills.SkillType, Skills.Skill>;
            if (skillMap != null)
            {
                if (!skillMap.TryGetValue(chosen, out var skillData))
                {
                    // A skill the player has never used has no entry yet. A tiny RaiseSkill
                    // creates the entry, and then it is looked up again.
                    player.RaiseSkill(chosen, 0.01f);
                    skillMap.TryGetValue(chosen, out skillData);
                }

                if (skillData != null)
                {
                    // The level is floored before the bonus is added and capped at 100. For
                    // example, 37.6 with +3 gives 40 (gained 3), and 98.2 with +3 gives 100
                    // (gained 2).
                    float oldLevel = Mathf.Floor(skillData.m_level);
                    float newLevel = Mathf.Min(100f, oldLevel + bonusLevels);
                    skillData.m_level = newLevel;
                    // Partial progress toward the next level is cleared, so the new level starts
                    // from zero.
                    skillData.m_accumulator = 0f;

                    int gained = (int)(newLevel - oldLevel);
                    player.m_skillLevelupEffects?.Create(player.GetHeadPoint(), Quaternion.identity);
                    // Calls the game's own level-up handler through reflection. If the method is
                    // not found, the call is skipped.
                    AccessTools.Method(typeof(Player), "OnSkillLevelUp")?.Invoke(player, new object[] { chosen, newLevel });

                    // The localization key is "$skill_" followed by the lowercased enum name.
                    string skillName = Localization.instance.Localize("$skill_" + chosen.ToString().ToLowerInvariant());
                    player.Message(MessageHud.MessageType.Center, $"{skillName} +{gained} (уровень {(int)newLevel})");
                }
            }

            // The book is removed only after the delay and the checks above pass.
            inventory.RemoveOneItem(item);
        }

        private static IEnumerator NotifyChestCaughtRoutine(Player player)
        {
            yield return new WaitForSeconds(1.5f);
            if (player != null && !player.IsDead())
            {
                // Воспроизводим эффект появления монет/сокровищ при вылове
                PlayEffect("sfx_coins_placed", player.transform.position);
                player.Message(MessageHud.MessageType.Center, "<color=#00FFFF>Вместе с уловом вы вытянули Затонувший ларец!");
                player.Message(MessageHud.MessageType.TopLeft, "Получено: Затонувший ларец");
            }
        }

        // --- Статические данные ---
        private static bool _isBusy = false;
        /// <summary>
        /// The three book lists together, in the same order. The universal book draws from all of
        /// them.
        /// </summary>
        private static readonly List<Skills.SkillType> All24Skills = new List<Skills.SkillType>
        {
            Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Swords, Skills.SkillType.Blocking, Skills.SkillType.Pickaxes, Skills.SkillType.WoodCutting, Skills.SkillType.Fishing, Skills.SkillType.Ride,
            Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Dodge, Skills.SkillType.Crafting,
            Skills.SkillType.BloodMagic, Skills.SkillType.ElementalMagic, Skills.SkillType.Cooking, Skills.SkillType.Farming, Skills.SkillType.Sneak, Skills.SkillType.Swim, Skills.SkillType.Polearms, Skills.SkillType.Unarmed
        };

        /// <summary>
        /// Keys must match the ids passed to RegisterBook and the fallback names in GetBookId.
        /// </summary>
        private static readonly Dictionary<string, List<Skills.SkillType>> BooksById = new Dictionary<string, List<Skills.SkillType>>
        {
            { "SkillBook_Haldor", new List<Skills.SkillType> { Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Swords, Skills.SkillType.Blocking, Skills.SkillType.Pickaxes, Skills.SkillType.WoodCutting, Skills.SkillType.Fishing, Skills.SkillType.Ride } },
            { "SkillBook_Hildir", new List<Skills.SkillType> { Skills.SkillType.Bows, Skills.SkillType.Crossbows, Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Dodge, Skills.SkillType.Crafting } },
            { "SkillBook_BogWitch", new List<Skills.SkillType> { Skills.SkillType.BloodMagic, Skills.SkillType.ElementalMagic, Skills.SkillType.Cooking, Skills.SkillType.Farming, Skills.SkillType.Sneak, Skills.SkillType.Swim, Skills.SkillType.Polearms, Skills.SkillType.Unarmed } },
            { "SkillBook_Universal", All24Skills }
        };

        /// <summary>
        /// The universal book gives +3. The other books give +1.
        /// </summary>
        private static readonly Dictionary<string, int> BookLevelBonus = new Dictionary<string, int>
        {
            { "SkillBook_Haldor", 1 },
            { "SkillBook_Hildir", 1 },
            { "SkillBook_BogWitch", 1 },
            { "SkillBook_Universal", 3 }
        };

        private static readonly Dictionary<string, string> ExactSharedNameToId = new Dictionary<string, string>();
        private static string _chestSharedName = "";
        private static string _keySharedName = "";

        // --- Harmony патчи ---

        /// <summary>
        /// Патч шанса вылова Затонувшего ларца (3%).
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        public static class FishingFloat_Catch_Patch
        {
            public static void Postfix(Fish fish, Character owner)
            {
                if (fish == null) return;

                Player player = owner as Player;
                // Only a catch by the local player rolls for the chest.
                if (player == null || player != Player.m_localPlayer) return;

                // Random.value lies in [0, 1], so this succeeds about 3% of the time.
                if (UnityEngine.Random.value <= 0.03f)
                {
                    var chestPrefab = PrefabManager.Instance.GetPrefab("SunkenChest");
                    if (chestPrefab != null && player.GetInventory() != null)
                    {
                        GiveOrDropItem(player, player.GetInventory(), chestPrefab, 1);
                        // The message comes 1.5 s after the catch.
                        player.StartCoroutine(NotifyChestCaughtRoutine(player));
                    }
                }
            }
        }

        // Перехват ПКМ / Одиночного нажатия в инвентаре
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        public static class Humanoid_UseItem_Patch
        {
            public static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                Player player = __instance as Player;
                if (player != null && player == Player.m_localPlayer && item != null)
                {
                    // With no inventory given, the player's own inventory is used.
                    Inventory targetInv = inventory ?? player.GetInventory();
                    // Returning false skips the original UseItem, and only when the item was
                    // handled here.
                    if (HandleItemActivation(player, targetInv, item)) return false;
                }
                return true;
            }
        }

        // Перехват ПКМ на игровом клиентском клике по иконке в инвентаре
        [HarmonyPatch(typeof(InventoryGrid), "OnRightClick")]
        public static class InventoryGrid_OnRightClick_Patch
        {
            public static bool Prefix(InventoryGrid __instance, UIInputHandler element)
            {
                if (Player.m_localPlayer == null || element == null) return true;

                Inventory inv = __instance.GetInventory();
                // Only the player's own inventory grid is intercepted. Other grids keep the
                // default right-click.
                if (inv == null || inv != Player.m_localPlayer.GetInventory()) return true;

                // GetButtonPos is private, so it is called by reflection to turn the clicked
                // element into a grid cell.
                Vector2i pos = (Vector2i)AccessTools.Method(typeof(InventoryGrid), "GetButtonPos").Invoke(__instance, new object[] { element.gameObject });
                ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);

                if (item != null && HandleItemActivation(Player.m_localPlayer, inv, item))
                {
                    return false;
                }
                return true;
            }
        }
    }
}
