/*
 * Narrower rules grouped by feature, each test on a fresh PlayTest session: which gem the
 * medallion spends, refusals that must cost nothing, book gains and caps, the busy guard, chest
 * rewards that don't fit, who may roll for a chest, and texts when localization is absent.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SkillBooks.Tests
{
    /// <summary>The rules the plug-in's features rest on, grouped by part.</summary>
    public class MedallionRules : PlayTest
    {
        [Fact]
        public void FirstHeldGemInOrderIsSpent()
        {
            // With a necklace, a ruby and an amber pearl held, only the amber pearl is spent, so
            // gems are tried in a fixed order that puts Amber Pearl before Ruby and Silver
            // Necklace.
            Do("give Coins 100", "give SilverNecklace", "give Ruby", "give AmberPearl", "craft BigGoldCoin");
            Assert.Equal(new[] { 1, 0, 1, 1 }, new[] { Count("BigGoldCoin"), Count("AmberPearl"), Count("Ruby"), Count("SilverNecklace") });
        }

        [Fact]
        public void ShortOfCoinsOrOfEveryGemIsRefusedAndNothingSpent()
        {
            // 100 coins with no gem are refused and keep every coin; then 99 coins with an amber
            // are also refused, spending nothing.
            Assert.Contains("Missing requirements", Do("give Coins 100", "craft BigGoldCoin"));
            Assert.Equal(100, Count("Coins"));
            S.Player.GetInventory().RemoveItem("$item_coins", 1);
            Assert.Contains("Missing requirements", Do("give Amber", "craft BigGoldCoin"));
            Assert.Equal(new[] { 99, 1 }, new[] { Count("Coins"), Count("Amber") });
        }

        [Fact]
        public void RequirementListFormAcceptsAnyGemToo()
        {
            Do("give Coins 100", "give Ruby");
            Recipe medallion = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == "BigGoldCoin");
            // The check is made on the recipe's resource list directly, outside the craft command,
            // and must still accept a ruby as the gem.
            Assert.True(S.Player.HaveRequirements(medallion.m_resources, false, 1));
        }

        [Fact]
        public void AnotherTwoEntryRecipeIsLeftToTheGame()
        {
            // The Hildir book's recipe also has two entries but must be crafted as the game would:
            // coins and amber stay untouched while the medallions and feathers are spent.
            Do("give Coins 100", "give Amber", "give BigGoldCoin 5", "give Feathers 15", "craft SkillBook_Hildir");
            Assert.Equal(new[] { 1, 100, 1, 0, 0 }, new[] { Count("SkillBook_Hildir"), Count("Coins"), Count("Amber"), Count("BigGoldCoin"), Count("Feathers") });
        }
    }

    public class BookRules : PlayTest
    {
        /// <summary>
        /// Names passed to setskill to max each skill.
        /// </summary>
        private static readonly string[] All24 = { "Axes", "Clubs", "Swords", "Blocking", "Pickaxes", "WoodCutting", "Fishing", "Ride", "Bows", "Crossbows",
            "Knives", "Spears", "Run", "Jump", "Dodge", "Crafting", "BloodMagic", "ElementalMagic", "Cooking", "Farming", "Sneak", "Swim", "Polearms", "Unarmed" };

        [Fact]
        public void UniversalBookAddsThreeFlooredAndCapsAtOneHundred()
        {
            foreach (string skill in All24) Do($"setskill {skill} 100");
            // Only Swords is below 100: floor(98.6) is 98, 98 + 3 is 101, capped at 100, so the
            // notice shows +2.
            Do("setskill Swords 98.6", "give SkillBook_Universal", "use SkillBook_Universal");
            Assert.Contains("[Center] Swords +2 (100)", Do("wait 1.5"));
            Assert.Equal(100f, S.Player.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
        }

        [Fact]
        public void AllSkillsMaxedKeepsTheBook()
        {
            // Skip(16) maxes the last eight names, BloodMagic through Unarmed, which must cover
            // every skill of this book for the refusal to appear.
            foreach (string skill in All24.Skip(16)) Do($"setskill {skill} 100");
            Assert.Contains("All skills from this book have already reached level 100!", Do("give SkillBook_BogWitch", "rightclick SkillBook_BogWitch", "wait 1.5"));
            Assert.Equal(1, Count("SkillBook_BogWitch"));
        }

        [Fact]
        public void BusyWhileAReadOrAnUnlockRuns()
        {
            // The unlock started here blocks a read; once it ends, a read starts and in turn
            // blocks the key, and each refused action keeps its item, leaving one of each.
            Do("give SunkenChest 2", "give TreasureKey 2", "give SkillBook_Haldor 2", "rightclick SunkenChest");
            Assert.Contains("You are already studying a book...", Do("rightclick SkillBook_Haldor"));
            Do("wait 1.5", "rightclick SkillBook_Haldor");
            Assert.Contains("You are already busy...", Do("rightclick TreasureKey"));
            Do("wait 1.5");
            Assert.Equal(new[] { 1, 1, 1 }, new[] { Count("SunkenChest"), Count("TreasureKey"), Count("SkillBook_Haldor") });
        }
    }

    public class ChestRules : PlayTest
    {
        [Fact]
        public void WithoutAKeyTheChestIsLockedAndKept()
        {
            Assert.Contains("The lock is jammed! You need a Runic Depth Key.", Do("give SunkenChest", "rightclick SunkenChest", "wait 1.5"));
            Assert.Equal(1, Count("SunkenChest"));
        }

        [Fact]
        public void ARewardStackThatDoesNotFitIsDroppedWhole()
        {
            // The inventory is pre-filled so rewards don't fit: the held rubies stay at 19, and
            // each rolled stack is reported whole on the ground rather than split.
            Do("give Fish1 29", "give Ruby 19", "give SunkenChest", "give TreasureKey", "use SunkenChest");
            string output = Do("wait 1.5");
            Assert.Equal(19, Count("Ruby"));
            Assert.Matches(@"on the ground: Ruby x[234] at", output);
            Assert.Matches(@"on the ground: Amber pearl x[3456] at", output);
            Assert.Equal(1, Count("SkillBook_Universal"));
        }
    }

    public class FishingRules : PlayTest
    {
        [Fact]
        public void WithoutTheAmuletTheChanceIsThreePercent()
        {
            // A roll in (0.03, 0.06] gives no chest without the amulet, while one in (0, 0.03]
            // gives a chest on pickup.
            Random.InitState(SeedRollingBetween(0.03f, 0.06f));
            Do("catch");
            Assert.Equal(0, Count("SunkenChest"));
            Random.InitState(SeedRollingBetween(0f, 0.03f));
            Do("pickup");
            Assert.Equal(1, Count("SunkenChest"));
        }

        [Fact]
        public void APickupThatFailsDoesNotRoll()
        {
            // The 32 fish are there so that the next pickup fails, and even a winning roll must
            // then bring no chest.
            Do("give Fish1 32");
            Random.InitState(SeedRollingBetween(0f, 0.03f));
            Assert.DoesNotContain("Sunken Chest", Do("pickup", "wait 1.5"));
        }

        [Fact]
        public void OnlyTheLocalPlayerRolls()
        {
            // A second player that isn't the local one catches and picks up fish with winning
            // rolls, yet neither it nor the local player gets a chest.
            Player other = new GameObject("OtherPlayer").AddComponent<Player>();
            GameObject fish = ZNetScene.instance.GetPrefab("Fish1");
            Random.InitState(SeedRollingBetween(0f, 0.03f));
            new GameObject("OtherFloat").AddComponent<FishingFloat>().Catch(Object.Instantiate(fish, Vector3.zero, Quaternion.identity).GetComponent<Fish>(), other);
            Random.InitState(SeedRollingBetween(0f, 0.03f));
            Object.Instantiate(fish, Vector3.zero, Quaternion.identity).GetComponent<Fish>().Pickup(other);
            Assert.Equal(0, other.GetInventory().CountItems("$item_sunkenchest"));
            Assert.Equal(0, Count("SunkenChest"));
        }
    }

    public class TextRules : PlayTest
    {
        [Fact]
        public void RawKeyComesBackWhenLocalizationIsNotReady()
        {
            Do("give SunkenChest");
            // Localization.instance is read and nulled by reflection so lookups find no
            // localization and return the raw key; finally restores it for later tests.
            var instance = AccessTools.Property(typeof(Localization), "instance");
            object ready = instance.GetValue(null);
            try
            {
                instance.SetValue(null, null);
                Assert.Contains("[Center] $msg_sb_locked", Do("rightclick SunkenChest"));
            }
            finally { instance.SetValue(null, ready); }
        }
    }
}
