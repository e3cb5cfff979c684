/*
 * Base for every test: each instance gets its own Session writing to a private StringWriter, Do
 * runs commands and returns only the output they added, Count reads the local player's inventory
 * by item name, and SeedRollingBetween finds a seed for a wanted first roll.
 */
using System.IO;
using System.Linq;
using SkillBooksHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkillBooks.Tests
{
    /// <summary>Each test plays a fresh local player in the host's world, through the host's commands.</summary>
    public abstract class PlayTest
    {
        protected static readonly string Startup;
        private readonly StringWriter m_out = new StringWriter();
        protected readonly Session S;

        /// <summary>
        /// One session is built here only to capture the load log once for all tests.
        /// </summary>
        static PlayTest()
        {
            var log = new StringWriter();
            new Session(log);
            Startup = log.ToString();
        }

        protected PlayTest() { S = new Session(m_out); }

        protected string Do(params string[] lines)
        {
            // The current length marks where this call's output starts, so text from earlier calls
            // is left out.
            int start = m_out.ToString().Length;
            foreach (string line in lines) S.Execute(line);
            return m_out.ToString().Substring(start);
        }

        /// <summary>
        /// CountItems matches the item's shared name token, so the prefab name is mapped to it
        /// first.
        /// </summary>
        protected int Count(string prefab) => S.Player.GetInventory().CountItems(
            Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>A seed whose first Random.value falls in (low, high].</summary>
        protected static int SeedRollingBetween(float low, float high)
        {
            // Seeds are tried upward from 0 until the first Random.value lands in the range; the
            // low bound is excluded, so (0, 0.03] never yields a roll of exactly 0.
            for (int seed = 0; ; seed++)
            {
                UnityEngine.Random.InitState(seed);
                float roll = UnityEngine.Random.value;
                if (roll > low && roll <= high) return seed;
            }
        }
    }
}
