/*
 * Checks what loading left behind: that the chainloader registered both plugins with the
 * Knucklebones one after the expansion, and that the expansion's Harmony hooks sit on the game
 * methods other tests depend on. It reads the load log that PluginHost saved, because each test's
 * own log starts cleared.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace COTLMP.Tests
{
    public sealed class LoadTests : GameTest
    {
        [Fact]
        public void M1_Load()
        {
            // The test treats the key order of PluginInfos as the load order, so the second check
            // requires the Knucklebones plugin to follow the expansion.
            var order = Chainloader.PluginInfos.Keys.ToList();
            Assert.True(order.IndexOf("com.cotlmp.multiplayerexpansion") >= 0);
            Assert.True(order.IndexOf("com.cotlmp.knucklebonescoop") > order.IndexOf("com.cotlmp.multiplayerexpansion"));
            string load = PluginHost.LoadLog;
            Assert.True(load.IndexOf("Loading [COTLMP Multiplayer Expansion") < load.IndexOf("Loading [COTLMP 8P Knucklebones Co-op"));
            Assert.Contains("hooks attached", load);
            // Any "not found" line in the load log fails the test, whatever its source.
            Assert.DoesNotContain("not found", load);
            // Keeps only the patched methods that list the expansion's Harmony id among their
            // owners, so hooks from the other plugin do not count.
            var hooked = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("com.cotlmp.multiplayerexpansion")).ToList();
            Assert.Contains(hooked, m => m.DeclaringType == typeof(PlayerFarming) && m.Name == "Update");
            Assert.Contains(hooked, m => m.DeclaringType == typeof(MMTools.MMConversation) && m.Name == "Play");
            Assert.Contains(hooked, m => m.DeclaringType == typeof(CoopManager) && m.Name == "SpawnCoopPlayer");
        }
    }
}
