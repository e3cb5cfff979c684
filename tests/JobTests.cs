using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace SkillBooks.Tests
{
    public class JobTests : PlayTest
    {
        [Fact]
        public void Job01_LoaderWakesThePluginAndEveryPatchApplies()
        {
            Assert.Contains("SkillBooks v8.2.0 loaded!", Startup);
            Assert.DoesNotContain("skipped", Startup);
            int patched = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("com.user.skillbooks"));
            Assert.Equal(10, patched);
        }
    }
}
