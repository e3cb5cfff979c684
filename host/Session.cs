/*
 * One play session of the host example: the world (loaded once per process) and a fresh local
 * player with a Workbench, a Forge and a fishing float beside it. Execute runs one typed command
 * through the game stand-in and writes what the game shows: messages, log lines, sounds, items
 * dropped on the ground and the state asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace SkillBooksHost
{
    /// <summary>
    /// Holds one player's session; the world under it is built once per process, so a second
    /// Session shares the MessageHud, InventoryGui, prefabs and stations of the first.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Static because the log and sound listeners from StartWorld are registered only once;
        /// they read this field on each line, so their output always goes to the writer of the
        /// newest Session.
        /// </summary>
        private static TextWriter s_out;
        private static bool s_worldReady;
        public Player Player { get; }
        private readonly InventoryGui m_gui;
        private readonly FishingFloat m_float;
        /// <summary>
        /// The count of MessageHud entries already printed; Execute prints only the entries after
        /// it, so earlier sessions' messages never reappear.
        /// </summary>
        private int m_messagesSeen;
        /// <summary>
        /// Drops already reported, or already lying around when the session began; each drop is
        /// printed at most once.
        /// </summary>
        private readonly HashSet<ItemDrop> m_groundSeen;

        public Session(TextWriter output)
        {
            s_out = output;
            // Building the world twice would add the listeners again and print every log line and
            // sound twice.
            if (!s_worldReady) StartWorld();
            s_worldReady = true;
            PlayerLoop.Run(2f);
            var go = new GameObject("Player");
            Player = go.AddComponent<Player>();
            // Must be set before any command: Player.Message shows text only for the local player,
            // and InventoryGui.Show, Update and OnRightClickItem all act on it.
            Player.m_localPlayer = Player;
            m_gui = InventoryGui.instance;
            // InventoryGui is shared across sessions, so a recipe chosen in an earlier session
            // would otherwise still be selected.
            m_gui.m_selectedRecipe = null;
            // Rebuilds one grid element per cell for this player's 8 by 4 inventory, so
            // rightclick-grid can find cells 0..7 by 0..3.
            m_gui.m_playerGrid.UpdateInventory(Player.GetInventory());
            m_float = new GameObject("FishingFloat").AddComponent<FishingFloat>();
            // Pull charges stamina to the float's owner, so reel drains this player.
            m_float.m_owner = Player;
            foreach (string station in new[] { "piece_workbench", "forge" })
                UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(station), new Vector3(2f, 0f, 0f), Quaternion.identity);
            // Takes both baselines now, so messages and drops from earlier sessions are not
            // reported as this session's.
            m_messagesSeen = MessageHud.instance.m_shown.Count;
            m_groundSeen = new HashSet<ItemDrop>(ItemDrop.s_instances);
        }

        /// <summary>The loader's part, then the game's: Jotunn and the plug-in wake, then words and prefabs exist.</summary>
        private static void StartWorld()
        {
            ManualLogSource.Logged += line => s_out.WriteLine(line);
            ZSFX.Played += sound => s_out.WriteLine("(sound " + sound + ")");
            var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SkillBooks.dll"));
            // Jotunn's classes come first, since the plug-in hard-depends on them; both wake
            // before any game object exists.
            Chainloader.LoadPlugins(new GameObject("BepInEx_Manager"), typeof(Jotunn.Main).Assembly, plugin);
            Localization.Initialize();
            var game = new GameObject("_GameMain");
            game.AddComponent<MessageHud>();
            // ZNetScene has to come before ObjectDB, whose Awake fills m_items from
            // ZNetScene.instance prefabs.
            game.AddComponent<ZNetScene>();
            game.AddComponent<ObjectDB>();
            game.AddComponent<InventoryGui>();
        }

        public void Execute(string line)
        {
            // A null separator splits on any whitespace, and dropping empty entries makes repeated
            // spaces harmless; a blank line does nothing.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            try
            {
                // Only ArgumentException is caught and printed; any other exception leaves Execute
                // and ends Main's loop.
                Run(a[0], a.Skip(1).ToArray());
            }
            catch (ArgumentException e)
            {
                s_out.WriteLine("error: " + e.Message);
            }
            // Runs even after an error, so any messages shown before the failure are still
            // printed.
            foreach (string message in MessageHud.instance.m_shown.Skip(m_messagesSeen)) s_out.WriteLine(message);
            m_messagesSeen = MessageHud.instance.m_shown.Count;
            // Where runs lazily, so m_groundSeen.Add both records each new drop and skips those
            // already reported. Fish are left out, because catch and pickup spawn them as world
            // items.
            foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d.gameObject.activeInHierarchy && d.GetComponent<Fish>() == null && m_groundSeen.Add(d)))
                s_out.WriteLine($"on the ground: {Loc(drop.m_itemData.m_shared.m_name)} x{drop.m_itemData.m_stack} at {drop.transform.position}");
        }

        private void Run(string command, string[] args)
        {
            Inventory inv = Player.GetInventory();
            switch (command)
            {
                case "help":
                    s_out.WriteLine("give <prefab> [n], craft <prefab>, recipe <prefab>, open, use <prefab>, rightclick <prefab>, rightclick-grid <x> <y>, equip <prefab>,");
                    s_out.WriteLine("catch [n], pickup [n], reel <stamina>, stamina <v>, wait <seconds>, language <English|Russian>, inventory, skills, setskill <skill> <level>, quit");
                    break;
                case "give":
                    // The prefab must carry an ItemDrop; the count defaults to 1 and must be
                    // positive.
                    GameObject prefab = ItemPrefab(Arg(args, 0));
                    int n = Number(args, 1, 1);
                    // AddItem checks the room first and returns null without adding anything, so a
                    // failed give leaves the inventory unchanged.
                    if (inv.AddItem(prefab, n) == null) throw new ArgumentException($"{n} {prefab.name} do not fit");
                    s_out.WriteLine($"got {Loc(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)} x{n}");
                    break;
                case "recipe":
                    // Only selects the recipe; open then shows its requirement panel, and craft
                    // keeps the selection it sets.
                    m_gui.m_selectedRecipe = FindRecipe(Arg(args, 0));
                    break;
                case "craft":
                    m_gui.m_selectedRecipe = FindRecipe(Arg(args, 0));
                    m_gui.DoCrafting(Player);
                    break;
                case "open":
                    m_gui.Show(null);
                    // The slots are filled in InventoryGui.Update, which runs only while the GUI
                    // is visible, so a frame must pass after Show before the panel is read.
                    PlayerLoop.Run(PlayerLoop.FrameTime);
                    PrintRecipePanel();
                    break;
                case "use":
                    Player.UseItem(inv, HeldItem(Arg(args, 0)), false);
                    break;
                case "rightclick":
                    ItemDrop.ItemData item = HeldItem(Arg(args, 0));
                    // Calls the GUI handler directly with the item's grid position, bypassing the
                    // grid element; rightclick-grid goes through the element instead.
                    m_gui.OnRightClickItem(m_gui.m_playerGrid, item, item.m_gridPos);
                    break;
                case "rightclick-grid":
                    // With no fallback both coordinates are required and any integer is accepted;
                    // cells outside the grid give null.
                    UIInputHandler element = m_gui.m_playerGrid.GetElement(Number(args, 0, null), Number(args, 1, null));
                    if (element == null) throw new ArgumentException("no such cell");
                    m_gui.m_playerGrid.OnRightClick(element);
                    break;
                case "equip":
                    ItemDrop.ItemData gear = HeldItem(Arg(args, 0));
                    if (!Player.EquipItem(gear)) throw new ArgumentException(Loc(gear.m_shared.m_name) + " cannot be equipped");
                    StatusEffect se = gear.m_shared.m_equipStatusEffect;
                    // Tooltip line breaks become "; " so that the status stays on one output line.
                    s_out.WriteLine($"equipped {Loc(gear.m_shared.m_name)}" + (se != null ? $" (status {Loc(se.m_name)}: {Loc(se.m_tooltip).Replace("\n", "; ")})" : ""));
                    break;
                case "catch":
                case "pickup":
                    // Defaults to one fish; zero or negative counts are rejected by Number.
                    for (int i = Number(args, 0, 1); i > 0; i--)
                    {
                        // Each fish is a fresh copy of the Fish1 prefab at the player's position;
                        // catch hands it to the float's Catch, and pickup calls the fish's own
                        // Pickup, which stores it in the inventory.
                        Fish fish = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Fish1"), Player.transform.position, Quaternion.identity).GetComponent<Fish>();
                        if (command == "catch") m_float.Catch(fish, Player);
                        else fish.Pickup(Player);
                    }
                    break;
                case "reel":
                    m_float.Pull(Float(args));
                    s_out.WriteLine($"stamina {Player.GetStamina():0.##}");
                    break;
                case "stamina":
                    Player.UseStamina(Float(args));
                    s_out.WriteLine($"stamina {Player.GetStamina():0.##}");
                    break;
                case "wait":
                    PlayerLoop.Run(Float(args));
                    break;
                case "language":
                    string language = Arg(args, 0);
                    // Only these two are accepted; in the stub, SetupLanguage refills the English
                    // words for either one.
                    if (language != "English" && language != "Russian") throw new ArgumentException("language is English or Russian");
                    Localization.instance.SetupLanguage(language);
                    break;
                case "inventory":
                    foreach (ItemDrop.ItemData stack in inv.GetAllItems())
                        s_out.WriteLine($"({stack.m_gridPos.x},{stack.m_gridPos.y}) {Loc(stack.m_shared.m_name)} x{stack.m_stack}{(stack.m_equipped ? " [equipped]" : "")}");
                    if (inv.GetAllItems().Count == 0) s_out.WriteLine("inventory empty");
                    break;
                case "skills":
                    foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
                        if (Player.GetSkills().GetSkillLevel(skill) > 0f) s_out.WriteLine($"{skill} {Player.GetSkills().GetSkillLevel(skill):0.##}");
                    break;
                case "setskill":
                    string skillName = Arg(args, 0);
                    if (!Enum.TryParse(skillName, true, out Skills.SkillType type)) throw new ArgumentException("unknown skill " + skillName);
                    // Raises the level by the difference from the current one, which sets it to
                    // the target: at 12.5, "setskill Fishing 20" raises it by 7.5. CheatRaiseSkill
                    // clamps the result to 0..100 and rejects None.
                    Player.GetSkills().CheatRaiseSkill(skillName, Float(args, 1) - Player.GetSkills().GetSkillLevel(type));
                    break;
                default:
                    throw new ArgumentException($"unknown command {command}; type help");
            }
        }

        private void PrintRecipePanel()
        {
            if (m_gui.m_selectedRecipe == null) { s_out.WriteLine("no recipe chosen: recipe <prefab>"); return; }
            s_out.WriteLine("recipe: " + m_gui.m_recipeName.text);
            for (int i = 0; i < m_gui.m_recipeRequirementList.Length; i++)
            {
                GameObject slot = m_gui.m_recipeRequirementList[i];
                // Slots past the recipe's resource count are inactive; slot i shows resource i.
                if (!slot.activeSelf) continue;
                var amount = slot.transform.Find("res_amount").GetComponent<TMPro.TMP_Text>();
                Sprite icon = slot.transform.Find("res_icon").GetComponent<UnityEngine.UI.Image>().sprite;
                // Compares the slot's sprite with the first icon of resource i. Anything else is
                // reported by its texture size, so a replaced icon shows up.
                string iconName = icon == null ? "none" : icon == m_gui.m_selectedRecipe.m_resources[i].m_resItem.m_itemData.m_shared.m_icons.FirstOrDefault() ? "item's own" : $"other ({icon.texture.width}x{icon.texture.height})";
                s_out.WriteLine($"slot {i + 1}: {slot.transform.Find("res_name").GetComponent<TMPro.TMP_Text>().text} {amount.text} ({amount.color}), icon {iconName}, tooltip \"{slot.GetComponent<UITooltip>().m_text}\"");
            }
        }

        private static string Loc(string text) => Localization.instance.Localize(text);

        private static string Arg(string[] args, int i) => i < args.Length ? args[i] : throw new ArgumentException("missing argument; type help");

        /// <summary>
        /// The fallback applies only when the argument is absent, and then the value must be
        /// positive: "give Coins" gives 1, while "give Coins 0" fails. With a null fallback, zero
        /// and negative numbers pass.
        /// </summary>
        private static int Number(string[] args, int i, int? fallback)
        {
            if (i >= args.Length && fallback.HasValue) return fallback.Value;
            return int.TryParse(Arg(args, i), out int n) && (n > 0 || !fallback.HasValue) ? n : throw new ArgumentException($"{args[i]} is not a count");
        }

        /// <summary>
        /// The invariant culture makes "2.5" parse the same under any system locale.
        /// </summary>
        private static float Float(string[] args, int i = 0) =>
            float.TryParse(Arg(args, i), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : throw new ArgumentException($"{args[i]} is not a number");

        private static GameObject ItemPrefab(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            // A prefab without an ItemDrop is not an item, so it counts as unknown, just like a
            // missing one.
            return prefab != null && prefab.GetComponent<ItemDrop>() != null ? prefab : throw new ArgumentException("unknown item " + name);
        }

        private ItemDrop.ItemData HeldItem(string name)
        {
            string shared = ItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Matches by the shared name token, so it returns the first stack of that item in
            // inventory order, whichever cell it is in.
            return Player.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == shared) ?? throw new ArgumentException("no " + name + " in the inventory");
        }

        /// <summary>By recipe name, else by the prefab it makes.</summary>
        private static Recipe FindRecipe(string name) =>
            ObjectDB.instance.m_recipes.Find(r => r.name == name) ?? ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.name == name)
            ?? throw new ArgumentException("no recipe makes " + name);
    }
}
