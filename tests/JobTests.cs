/*
 * End-to-end checks that drive the plug-in through the host's text commands, each on a fresh
 * PlayTest session, and assert on the returned output and on inventory counts read through Count.
 * Most tests give items first, then craft, use or right-click, and for timed actions advance the
 * clock with a wait command before checking. Random outcomes are pinned by seeding
 * UnityEngine.Random with SeedRollingBetween just before the call that rolls.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SkillBooks.Tests
{
    /// <summary>One short test for each thing the plug-in does, played as a user would through the host's commands.</summary>
    public class JobTests : PlayTest
    {
        [Fact]
        public void LoaderWakesThePluginAndEveryPatchApplies()
        {
            // Startup holds the log of the single session built in PlayTest's static constructor,
            // so load messages are checked once for the whole run, and no patch may report being
            // skipped.
            Assert.Contains("SkillBooks v8.2.0 loaded!", Startup);
            Assert.DoesNotContain("skipped", Startup);
            // Counts distinct methods whose Harmony patch info lists the plug-in's id among its
            // owners, so a method patched several times by it counts once toward the expected ten.
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("com.user.skillbooks"));
            Assert.Equal(10, patched);
        }

        [Fact]
        public void ItemsAreRegisteredOnceWithTheirModels()
        {
            // Find returns null when the named child model is missing, so each NotNull here checks
            // that a prefab carries its model.
            Assert.NotNull(PrefabManager.Instance.GetPrefab("BigGoldCoin").transform.Find("Coin3DModel"));
            Assert.NotNull(PrefabManager.Instance.GetPrefab("DepthAmulet").transform.Find("DepthAmulet3DModel"));
            Assert.Equal("SE_DepthAmulet", PrefabManager.Instance.GetPrefab("DepthAmulet").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect.name);
            Assert.NotNull(PrefabManager.Instance.GetPrefab("SunkenChest").transform.Find("MiniChestVisual"));
            Assert.NotNull(PrefabManager.Instance.GetPrefab("TreasureKey"));
            foreach (string book in new[] { "Haldor", "Hildir", "BogWitch", "Universal" })
                Assert.NotNull(PrefabManager.Instance.GetPrefab("SkillBook_" + book).transform.Find("Book3DModel"));

            // The original ObjectDB is kept and put back in finally because the new component can
            // take over ObjectDB.instance, which later tests use to look recipes up.
            ObjectDB first = ObjectDB.instance;
            try
            {
                ObjectDB second = new GameObject("ObjectDB2").AddComponent<ObjectDB>();
                // Waking a second ObjectDB must leave exactly one medallion recipe in it, not a
                // duplicate.
                Assert.Single(second.m_recipes, r => r.m_item.name == "BigGoldCoin");
            }
            finally { ObjectDB.instance = first; }
        }

        [Fact]
        public void MedallionFromCoinsAndAnyGem()
        {
            Do("give Coins 100", "give Ruby");
            // 100 coins plus one ruby make one medallion and are spent in full, so the repeat
            // craft right after is refused.
            Assert.Contains("Crafted Medallion of Njord x1", Do("craft BigGoldCoin"));
            Assert.Equal(new[] { 1, 0, 0 }, new[] { Count("BigGoldCoin"), Count("Coins"), Count("Ruby") });
            Assert.Contains("Missing requirements", Do("craft BigGoldCoin"));
        }

        [Fact]
        public void AmuletKeyAndBooksFromTheirRequirements()
        {
            // These amounts cover the five recipes crafted below in turn; all 25 medallions are
            // expected to be used up across them.
            Do("give BigGoldCoin 25", "give Tin 10", "give Bronze 10", "give TrophyNeck", "give Chitin 40", "give SerpentScale 5",
               "give SurtlingCore 5", "give Feathers 15", "give AncientSeed 5");
            foreach (string item in new[] { "DepthAmulet", "TreasureKey", "SkillBook_Haldor", "SkillBook_Hildir", "SkillBook_BogWitch" })
            {
                Do("craft " + item);
                Assert.Equal(1, Count(item));
            }
            Assert.Equal(0, Count("BigGoldCoin"));
            // The key's materials are already spent, so a second key is refused.
            Assert.Contains("Missing requirements", Do("craft TreasureKey"));
            // The universal book has no recipe; it comes only from an unlocked chest.
            Assert.Contains("error: no recipe makes SkillBook_Universal", Do("craft SkillBook_Universal"));
        }

        [Fact]
        public void MedallionMeltsIntoNinetyCoins()
        {
            // The uncraft recipe is crafted like an item and turns one medallion into 90 coins,
            // against the 100 it cost.
            Do("give BigGoldCoin", "craft Recipe_UncraftBigGoldCoin");
            Assert.Equal(0, Count("BigGoldCoin"));
            Assert.Equal(90, Count("Coins"));
        }

        [Fact]
        public void ReadingABookRaisesASkillBelowOneHundredAfterTheWait()
        {
            // Every other named skill is maxed so that Ride is left as the one this book raises,
            // as the later assertion expects.
            foreach (string skill in new[] { "Axes", "Clubs", "Swords", "Blocking", "Pickaxes", "WoodCutting", "Fishing" })
                Do($"setskill {skill} 100");
            Do("give SkillBook_Haldor");
            Assert.Contains("[Center] Studying...", Do("rightclick SkillBook_Haldor"));
            // After one second the read is still running and the book is kept; it is spent only
            // when the wait passes 1.5 seconds.
            Do("wait 1");
            Assert.Equal(1, Count("SkillBook_Haldor"));
            // The notice gives the gain and the new level, here from 0 to 1.
            Assert.Contains("[Center] Ride +1 (1)", Do("wait 0.5"));
            Assert.Equal(0, Count("SkillBook_Haldor"));
            Assert.Equal(1f, S.Player.GetSkills().GetSkillLevel(Skills.SkillType.Ride));
        }

        [Fact]
        public void ChestAndKeyUnlockIntoRewards()
        {
            Assert.Contains("You don't have a Sunken Chest", Do("give TreasureKey", "use TreasureKey"));
            // Two chests are given so one remains after the unlock consumes the other.
            Assert.Contains("Unlocking the runic lock...", Do("give SunkenChest 2", "rightclick SunkenChest"));
            Assert.Contains("Sunken Chest unlocked!", Do("wait 1.5"));
            Assert.Equal(new[] { 1, 0, 1 }, new[] { Count("SunkenChest"), Count("TreasureKey"), Count("SkillBook_Universal") });
            // Reward amounts are rolled, so only their ranges are checked.
            Assert.InRange(Count("Coins"), 80, 150);
            Assert.InRange(Count("Ruby"), 2, 4);
            Assert.InRange(Count("AmberPearl"), 3, 6);
        }

        [Fact]
        public void AmuletDoublesTheChanceOfFishingUpAChest()
        {
            Do("give DepthAmulet", "equip DepthAmulet");
            // A roll in (0.03, 0.06] fails a 3% chance but passes a doubled 6%, so each of catch
            // and pickup yields a chest only if the amulet doubles the chance.
            Random.InitState(SeedRollingBetween(0.03f, 0.06f));
            Do("catch");
            Random.InitState(SeedRollingBetween(0.03f, 0.06f));
            Do("pickup");
            Assert.Equal(2, Count("SunkenChest"));
            // The chest's sound and notices appear only after the delay, not at the moment of the
            // catch.
            string later = Do("wait 1.5");
            Assert.Contains("(sound sfx_coins_placed)", later);
            Assert.Contains("[Center] <color=#00FFFF>Along with your catch, you hauled up a Sunken Chest!", later);
            Assert.Contains("[TopLeft] Received: Sunken Chest", later);
        }

        [Fact]
        public void AmuletCutsOnlyFishingStamina()
        {
            Do("give DepthAmulet", "equip DepthAmulet");
            // From full stamina, reeling with a cost of 10 leaves 92.5, a cut of 25%, while a
            // plain drain of 10 then goes to 82.5 at full cost.
            Assert.Contains("stamina 92.5", Do("reel 10"));
            Assert.Contains("stamina 82.5", Do("stamina 10"));
        }

        [Fact]
        public void MedallionRecipeShowsAnyGemSlot()
        {
            Do("recipe BigGoldCoin");
            // With no gem held the gem slot shows 0/1 in red; after two Amber and a Silver
            // Necklace it shows 3/1, so held gems of different kinds are summed.
            Assert.Contains("slot 2: Gem 0/1 (red), icon other (16x16), tooltip \"Any Gem (Amber, Amber Pearl, Ruby, Silver Necklace)\"", Do("open"));
            Do("give Amber 2", "give SilverNecklace");
            Assert.Contains("slot 2: Gem 3/1 (white)", Do("open"));
            Do("recipe SkillBook_Haldor");
            // Recipes without a gem slot keep the item's own icon; the pattern allows either
            // capitalization of the name.
            Assert.Matches("slot 2: Surtling [Cc]ore 0/5 \\(red\\), icon item's own", Do("open"));
        }

        [Fact]
        public void RightClickOnTheOwnGridOnlyGoesToTheItemHandling()
        {
            Do("give SkillBook_Hildir");
            // Cell 0,0 of the player's own grid holds the just-given book, so the right-click
            // starts a read there.
            Assert.Contains("Studying...", Do("rightclick-grid 0 0"));
            Do("wait 1.5");
            Assert.Equal(0, Count("SkillBook_Hildir"));

            Container chest = new GameObject("Container").AddComponent<Container>();
            chest.GetInventory().AddItem(PrefabManager.Instance.GetPrefab("SunkenChest"), 1);
            Do("give TreasureKey");
            InventoryGui.instance.Show(chest);
            // Right-clicking the chest in a container grid must not start an unlock; the game's
            // own handling only moves the chest into the player's inventory.
            InventoryGui.instance.m_containerGrid.OnRightClick(InventoryGui.instance.m_containerGrid.GetElement(0, 0));
            Assert.DoesNotContain("Unlocking", Do("wait 1.5"));
            Assert.Empty(chest.GetInventory().GetAllItems());
            Assert.Equal(1, Count("SunkenChest"));
        }

        [Fact]
        public void TextsFollowTheLanguage()
        {
            // The language is set back in finally because Localization is shared by all later
            // tests in the run.
            try
            {
                Assert.Contains("got Затонувший ларец x1", Do("language Russian", "give SunkenChest"));
                Assert.Contains("Замок заклинило! Нужен Рунный ключ глубин.", Do("rightclick SunkenChest"));
            }
            finally { Do("language English"); }
            Assert.Contains("The lock is jammed! You need a Runic Depth Key.", Do("rightclick SunkenChest"));
        }
    }
}
