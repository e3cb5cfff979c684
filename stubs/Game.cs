/*
 * Stand-in for the game's own types (its main assembly), which no registry serves: the player with
 * inventory, skills, stamina and messages; items and their shared data; the vanilla prefabs that the
 * plug-in clones or names; crafting at a station (HaveRequirements, then ConsumeResources, then the
 * item is added); the inventory screen with its grids and recipe requirement slots; fishing; and the
 * word table. The methods the plug-in patches are marked NoInlining so that Harmony reaches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct ZDOID { }

public class Localization
{
    public static Localization instance { get; private set; }
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>The game's own English words; other languages fall back to them.</summary>
    private static Dictionary<string, string> BuiltIn()
    {
        var words = ZNetScene.VanillaItems.ToDictionary(i => i.token.Substring(1), i => i.english);
        foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
            words["skill_" + skill.ToString().ToLowerInvariant()] = Regex.Replace(skill.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        words["msg_skillup"] = "Skill improved";
        words["msg_missingstation"] = "Requires a crafting station";
        words["msg_missingrequirement"] = "Missing requirements";
        words["msg_crafted"] = "Crafted";
        words["msg_cantuse"] = "Can't use this";
        words["inventory_full"] = "Inventory full";
        return words;
    }

    public static void Initialize()
    {
        instance = new Localization();
        instance.SetupLanguage("English");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_words.Clear();
        // The stub always refills only these built-in English words and returns true, whatever
        // language is asked; the game loads that language's own translations.
        foreach (var pair in BuiltIn()) m_words[pair.Key] = pair.Value;
        return true;
    }

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>Replaces each $key with its word; unknown keys stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>Items lying in the world.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake() => s_instances.Add(this);

    internal override Component CloneInto(GameObject owner)
    {
        var drop = (ItemDrop)base.CloneInto(owner);
        drop.m_itemData = m_itemData.Clone();
        drop.m_itemData.m_shared = m_itemData.m_shared.Clone();
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Fish }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        /// <summary>A new stack of the same item; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;

            public SharedData Clone() => (SharedData)MemberwiseClone();
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void Awake() => s_allStations.Add(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.Find(s => s.gameObject.activeInHierarchy && s.m_name == name && (s.transform.position - point).magnitude <= s.m_rangeBuild);
}

public class Container : MonoBehaviour
{
    private Inventory m_inventory = new Inventory("Chest", null, 5, 2);
    public Inventory GetInventory() => m_inventory;
}

/// <summary>Plays a sound: here it only tells the listeners which one.</summary>
public class ZSFX : MonoBehaviour
{
    public static event Action<string> Played;
    private void Awake() => Played?.Invoke(name.Replace("(Clone)", ""));
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// This stub instantiates every prefab at the given place and ignores baseParent, scale,
    /// variant and parentID, none of which affect its copies.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID parentID = default(ZDOID)) =>
        m_effectPrefabs.Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The name and background are dropped here; the game's Inventory keeps them.
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    /// <summary>Room left in the stacks of this item plus whole stacks in the empty cells.</summary>
    private int FreeSpaceFor(ItemDrop.ItemData.SharedData shared) =>
        m_inventory.Where(i => i.m_shared.m_name == shared.m_name).Sum(i => Math.Max(0, shared.m_maxStackSize - i.m_stack))
        + (m_width * m_height - m_inventory.Count) * shared.m_maxStackSize;

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        return FreeSpaceFor(drop.m_itemData.m_shared) >= (stack > 0 ? stack : drop.m_itemData.m_stack);
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || !CanAddItem(prefab, amount)) return null;
        ItemDrop.ItemData template = drop.m_itemData.Clone();
        template.m_dropPrefab = drop.m_itemData.m_dropPrefab ?? prefab;
        return AddStacks(template, amount);
    }

    /// <summary>Moves a whole stack in, joining stacks of the same item; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (FreeSpaceFor(item.m_shared) < item.m_stack) return false;
        AddStacks(item.Clone(), item.m_stack);
        return true;
    }

    private ItemDrop.ItemData AddStacks(ItemDrop.ItemData template, int amount)
    {
        ItemDrop.ItemData last = null;
        int max = template.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == template.m_shared.m_name && i.m_stack < max))
        {
            int moved = Math.Min(amount, max - stack.m_stack);
            stack.m_stack += moved;
            amount -= moved;
            last = stack;
            if (amount == 0) return last;
        }
        while (amount > 0)
        {
            ItemDrop.ItemData stack = template.Clone();
            stack.m_stack = Math.Min(amount, max);
            stack.m_equipped = false;
            stack.m_gridPos = FindEmptySlot();
            amount -= stack.m_stack;
            m_inventory.Add(stack);
            last = stack;
        }
        return last;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int taken = Math.Min(amount, stack.m_stack);
            stack.m_stack -= taken;
            amount -= taken;
            if (stack.m_stack <= 0) m_inventory.Remove(stack);
            if (amount <= 0) return;
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public float GetSkillLevel(SkillType skill) => m_skillData.TryGetValue(skill, out Skill s) ? s.m_level : 0f;

    private Skill GetSkill(SkillType skill)
    {
        if (!m_skillData.TryGetValue(skill, out Skill s)) m_skillData[skill] = s = new Skill();
        return s;
    }

    /// <summary>Practice fills the accumulator; a full one gives the next level, up to 100.</summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        Skill s = GetSkill(skill);
        if (s.m_level >= 100f) return;
        s.m_accumulator += factor;
        if (s.m_accumulator < Mathf.Pow(s.m_level + 1f, 1.5f) * 0.5f + 0.5f) return;
        s.m_level = Mathf.Min(100f, s.m_level + 1f);
        s.m_accumulator = 0f;
        m_player?.OnSkillLevelUp(skill, s.m_level);
    }

    /// <summary>The console's raise-skill: adds the value to the level, within 0 to 100.</summary>
    public void CheatRaiseSkill(string name, float value)
    {
        if (!Enum.TryParse(name, true, out SkillType skill) || skill == SkillType.None) throw new ArgumentException("unknown skill " + name);
        Skill s = GetSkill(skill);
        s.m_level = Math.Clamp(s.m_level + value, 0f, 100f);
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 25f;

    public bool IsDead() => m_health <= 0f;
    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual Skills GetSkills() => null;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual void UseStamina(float stamina) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private ItemDrop.ItemData m_utilityItem;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Only utility items equip here: into the utility slot, replacing the one there.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility || !m_inventory.ContainsItem(item)) return false;
        if (m_utilityItem != null) m_utilityItem.m_equipped = false;
        m_utilityItem = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || m_utilityItem != item) return;
        m_utilityItem = null;
        item.m_equipped = false;
    }

    /// <summary>Equipment toggles; other items cannot be used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) Message(MessageHud.MessageType.Center, "$msg_cantuse");
        else if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public EffectList m_skillLevelupEffects = new EffectList();
    public float m_stamina = 100f;
    private Skills m_skills;

    private void Awake()
    {
        m_skills = gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
    }

    public override Skills GetSkills() => m_skills;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public float GetStamina() => m_stamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }

    internal void OnSkillLevelUp(Skills.SkillType skill, float level) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skill.ToString().ToLowerInvariant() + ": " + (int)level);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1) =>
        HaveRequirements(piece.m_resources, discover, qualityLevel, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece.Requirement[] resources, bool discover, int qualityLevel, int amount = 1) =>
        resources.All(r => r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier, itemQuality);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, as "[Center] text", in order.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        m_shown.Add($"[{type}] " + (Localization.instance != null ? Localization.instance.Localize(text) : text));
}

public class Fish : MonoBehaviour
{
    /// <summary>Puts the fish into the character's inventory and removes it from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(Humanoid character)
    {
        if (character.GetInventory().AddItem(gameObject, 1) == null) return false;
        UnityEngine.Object.Destroy(gameObject);
        return true;
    }
}

public class FishingFloat : MonoBehaviour
{
    public Character m_owner;
    public Fish m_catch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
        m_catch = fish;
        m_owner = owner;
    }

    /// <summary>The owner pays stamina while reeling the line in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pull(float stamina) => m_owner.UseStamina(stamina);
}

public class UIInputHandler : MonoBehaviour { }

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class InventoryGrid : MonoBehaviour
{
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private readonly List<GameObject> m_elements = new List<GameObject>();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows the inventory: one element with an input handler per cell.</summary>
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        foreach (GameObject e in m_elements) UnityEngine.Object.Destroy(e);
        m_elements.Clear();
        for (int i = 0; i < inventory.GetWidth() * inventory.GetHeight(); i++)
        {
            var element = new GameObject("Element" + i);
            element.transform.SetParent(transform, false);
            element.AddComponent<UIInputHandler>();
            m_elements.Add(element);
        }
    }

    public UIInputHandler GetElement(int x, int y)
    {
        int w = m_inventory.GetWidth();
        return x < 0 || y < 0 || x >= w || y * w + x >= m_elements.Count ? null : m_elements[y * w + x].GetComponent<UIInputHandler>();
    }

    private Vector2i GetButtonPos(GameObject go)
    {
        int i = m_elements.IndexOf(go);
        return i < 0 ? new Vector2i(-1, -1) : new Vector2i(i % m_inventory.GetWidth(), i / m_inventory.GetWidth());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClick(UIInputHandler element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_recipeName;
    public GameObject[] m_recipeRequirementList;
    /// <summary>The recipe shown in the crafting panel and made by DoCrafting.</summary>
    public Recipe m_selectedRecipe;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_playerGrid = Child("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid = Child("ContainerGrid").AddComponent<InventoryGrid>();
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_recipeName = Child("RecipeName").AddComponent<TMP_Text>();
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            GameObject slot = m_recipeRequirementList[i] = Child("Requirement" + i);
            slot.AddComponent<UITooltip>();
            Child("res_icon", slot).AddComponent<Image>();
            Child("res_name", slot).AddComponent<TMP_Text>();
            Child("res_amount", slot).AddComponent<TMP_Text>();
        }
    }

    private GameObject Child(string childName, GameObject parent = null)
    {
        var go = new GameObject(childName);
        go.transform.SetParent((parent ?? gameObject).transform, false);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        if (container != null) m_containerGrid.UpdateInventory(container.GetInventory());
    }

    private static string Loc(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    /// <summary>Fills the requirement slots of the selected recipe: icon, name, tooltip and "have/need".</summary>
    private void Update()
    {
        if (!m_visible || m_selectedRecipe == null || Player.m_localPlayer == null) return;
        m_recipeName.text = Loc(m_selectedRecipe.m_item.m_itemData.m_shared.m_name);
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            GameObject slot = m_recipeRequirementList[i];
            slot.SetActive(i < m_selectedRecipe.m_resources.Length);
            if (!slot.activeSelf) continue;
            ItemDrop.ItemData.SharedData res = m_selectedRecipe.m_resources[i].m_resItem.m_itemData.m_shared;
            int need = m_selectedRecipe.m_resources[i].m_amount;
            int have = Player.m_localPlayer.GetInventory().CountItems(res.m_name);
            slot.transform.Find("res_icon").GetComponent<Image>().sprite = res.m_icons.FirstOrDefault();
            slot.transform.Find("res_name").GetComponent<TMP_Text>().text = Loc(res.m_name);
            slot.GetComponent<UITooltip>().m_text = Loc(res.m_name);
            var amount = slot.transform.Find("res_amount").GetComponent<TMP_Text>();
            amount.text = $"{have}/{need}";
            amount.color = have >= need ? Color.white : Color.red;
        }
    }

    /// <summary>In the player's grid the item is used; from another container it is taken into the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null) return;
        Inventory from = grid.GetInventory();
        if (from == player.GetInventory()) player.UseItem(from, item, true);
        else if (player.GetInventory().AddItem(item)) from.RemoveItem(item);
    }

    /// <summary>Needs the station in range, then HaveRequirements; only then spends and adds the item.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_selectedRecipe;
        if (recipe == null) return;
        if (recipe.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, player.transform.position) == null)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return;
        }
        if (!player.HaveRequirements(recipe, false, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        GameObject result = recipe.m_item.gameObject;
        if (!player.GetInventory().CanAddItem(result, recipe.m_amount))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        player.ConsumeResources(recipe.m_resources, 1);
        player.GetInventory().AddItem(result, recipe.m_amount);
        player.Message(MessageHud.MessageType.TopLeft, $"$msg_crafted {recipe.m_item.m_itemData.m_shared.m_name} x{recipe.m_amount}");
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    /// <summary>The vanilla items that the plug-in clones, names or asks for.</summary>
    internal static readonly (string prefab, string token, string english, int maxStack, ItemDrop.ItemData.ItemType type)[] VanillaItems =
    {
        ("Coins", "$item_coins", "Coins", 999, ItemDrop.ItemData.ItemType.Material),
        ("Amber", "$item_amber", "Amber", 20, ItemDrop.ItemData.ItemType.Material),
        ("AmberPearl", "$item_amberpearl", "Amber pearl", 20, ItemDrop.ItemData.ItemType.Material),
        ("Ruby", "$item_ruby", "Ruby", 20, ItemDrop.ItemData.ItemType.Material),
        ("SilverNecklace", "$item_silvernecklace", "Silver necklace", 30, ItemDrop.ItemData.ItemType.Material),
        ("LeatherScraps", "$item_leatherscraps", "Leather scraps", 50, ItemDrop.ItemData.ItemType.Material),
        ("BeltStrength", "$item_beltstrength", "Strength belt", 1, ItemDrop.ItemData.ItemType.Utility),
        ("CryptKey", "$item_cryptkey", "Crypt key", 1, ItemDrop.ItemData.ItemType.Misc),
        ("Tin", "$item_tin", "Tin", 30, ItemDrop.ItemData.ItemType.Material),
        ("Bronze", "$item_bronze", "Bronze", 30, ItemDrop.ItemData.ItemType.Material),
        ("TrophyNeck", "$item_trophy_neck", "Neck trophy", 20, ItemDrop.ItemData.ItemType.Trophy),
        ("Chitin", "$item_chitin", "Chitin", 50, ItemDrop.ItemData.ItemType.Material),
        ("SerpentScale", "$item_serpentscale", "Serpent scale", 50, ItemDrop.ItemData.ItemType.Material),
        ("SurtlingCore", "$item_surtlingcore", "Surtling core", 20, ItemDrop.ItemData.ItemType.Material),
        ("Feathers", "$item_feathers", "Feathers", 50, ItemDrop.ItemData.ItemType.Material),
        ("AncientSeed", "$item_ancientseed", "Ancient seed", 50, ItemDrop.ItemData.ItemType.Material),
        ("Fish1", "$animal_fish1", "Perch", 1, ItemDrop.ItemData.ItemType.Fish)
    };

    private GameObject m_prefabRoot;

    private void Awake()
    {
        instance = this;
        m_prefabRoot = new GameObject("_Prefabs");
        m_prefabRoot.SetActive(false);
        foreach (var v in VanillaItems)
        {
            GameObject item = Model(v.prefab, "Standard");
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = item;
            var shared = drop.m_itemData.m_shared;
            (shared.m_name, shared.m_maxStackSize, shared.m_itemType) = (v.token, v.maxStack, v.type);
            shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) };
            if (v.type == ItemDrop.ItemData.ItemType.Fish) item.AddComponent<Fish>();
        }
        GameObject key = m_namedPrefabs["CryptKey"];
        key.AddComponent<Light>();
        Model("flare", null, key).AddComponent<ParticleSystemRenderer>().gameObject.AddComponent<ParticleSystem>();

        GameObject chest = Model("piece_chest_wood", null);
        chest.AddComponent<Piece>();
        chest.AddComponent<Container>();
        foreach (string part in new[] { "New", "Snow", "Open" }) Model(part, "Standard", chest);
        Station("forge", "$piece_forge");
        Station("piece_workbench", "$piece_workbench");
        Model("sfx_coins_placed", null).AddComponent<ZSFX>();
        Model("sfx_build_hammer_metal", null).AddComponent<ZSFX>();
    }

    /// <summary>A prefab under the inactive root, so it does not wake; with a shader it gets a cube mesh, renderer and collider.</summary>
    private GameObject Model(string prefabName, string shader, GameObject parent = null)
    {
        GameObject go = shader == null ? new GameObject(prefabName) : GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = prefabName;
        go.transform.SetParent((parent ?? m_prefabRoot).transform, false);
        if (parent == null) AddPrefab(go);
        return go;
    }

    private void Station(string prefabName, string stationName) => Model(prefabName, "Standard").AddComponent<CraftingStation>().m_name = stationName;

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name] = prefab;
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_items.AddRange(ZNetScene.VanillaItems.Select(v => ZNetScene.instance.GetPrefab(v.prefab)));
    }
}
