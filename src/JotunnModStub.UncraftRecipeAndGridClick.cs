/*
 * Adds a Workbench recipe that turns one BigGoldCoin into 90 Coins, loads embedded PNG resources
 * as sprites, and intercepts right-clicks in inventory grids. The right-click prefix acts only on
 * the local player's own inventory. It finds the clicked slot's item and passes it to
 * HandleItemActivation. When that call returns true, the game's own right-click handling is
 * skipped.
 */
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
    internal partial class JotunnModStub : BaseUnityPlugin
    {
        /// <summary>
        /// Registers the reverse recipe for the 8.2.0 medallion: one BigGoldCoin melts into 90 Coins
        /// at the Workbench.
        /// </summary>
        private void RegisterBigGoldCoinUncraftRecipe()
        {
            // MinStationLevel 1 is the lowest Workbench level, so any built Workbench offers this
            // recipe.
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
        /// Returns the first embedded resource whose name ends with id + ".png", ignoring case,
        /// that decodes. For id "coin", a resource named "Mod.goldcoin.png" also matches. It
        /// returns null if no name matches, if every match fails to decode, or if LoadImage is not
        /// found.
        /// </summary>
        private static Sprite LoadCustomIcon(string id)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string expectedFileName = id + ".png";
            // ImageConversion.LoadImage is looked up by name at runtime; if that lookup fails, no
            // icon can be built.
            System.Reflection.MethodInfo loadImageMethod = HarmonyLib.AccessTools.Method("UnityEngine.ImageConversion:LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            if (loadImageMethod == null) return null;

            foreach (string resName in asm.GetManifestResourceNames())
            {
                if (resName.EndsWith(expectedFileName, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = asm.GetManifestResourceStream(resName))
                    {
                        if (stream != null)
                        {
                            byte[] data = new byte[stream.Length];
                            stream.Read(data, 0, data.Length);
                            // The 2x2 size is only a starting size; a successful LoadImage resizes
                            // the texture to the image's size.
                            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                            if ((bool)loadImageMethod.Invoke(null, new object[] { tex, data }))
                                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        }
                    }
                }
            }
            return null;
        }


        // --- Harmony патчи ---

        // Перехват ПКМ на игровом клиентском клике по иконке в инвентаре
        [HarmonyPatch(typeof(InventoryGrid), "OnRightClick")]
        public static class InventoryGrid_OnRightClick_Patch
        {
            /// <summary>
            /// Under Harmony, returning false skips the original OnRightClick and returning true
            /// lets it run.
            /// </summary>
            public static bool Prefix(InventoryGrid __instance, UIInputHandler element)
            {
                if (Player.m_localPlayer == null || element == null) return true;

                Inventory inv = __instance.GetInventory();
                // Right-clicks in other grids, such as container inventories, fall through to the
                // game's handler.
                if (inv == null || inv != Player.m_localPlayer.GetInventory()) return true;

                // GetButtonPos is private, so it is called through reflection to map the clicked
                // element to grid coordinates.
                Vector2i pos = (Vector2i)AccessTools.Method(typeof(InventoryGrid), "GetButtonPos").Invoke(__instance, new object[] { element.gameObject });
                ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);

                // An empty slot yields a null item, so the original handler runs.
                if (item != null && HandleItemActivation(Player.m_localPlayer, inv, item))
                {
                    return false;
                }
                return true;
            }
        }
    }
}
