/*
 * These tests check plugin startup: the game object name, log lines, the bound config entries, and
 * which game and library methods Harmony has patched under the plugin id. They then resolve one
 * body replacement per suit after three players each wear a different suit. The other two tests
 * cover loading the model bundle: a valid file passed to Host.Start loads without the checksum
 * message, and unreadable content falls back to loading directly. In the fallback case, only the
 * cache file may remain in its directory.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace FlorenceSuit.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsPluginWhichBindsConfigRegistersSuitsAndPatches()
        {
            var plugin = Host.Start();
            // Unity's bool conversion on the plugin checks that its object exists.
            Assert.True(plugin && plugin.gameObject.name == "local.florence.suits");
            Assert.True(Host.Logged("Registered all three Florence suits"));
            Assert.True(Host.Logged("Embedded model checksum differs; loading directly."));
            // The config file is named after the plugin id under BepInEx's config path.
            var config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "local.florence.suits.cfg"));
            foreach (var entry in new[] { "ReducedRateDistance = 20", "ReducedUpdateRate = 15", "SmileToggleKey = F8", "PinkEyesGrinToggleKey = F9", "TalkingPlayersRange = 8", "VoiceGain = 18" })
                Assert.Contains(entry, config);
            // Each method patched under the plugin id is listed as "DeclaringType.Method" to
            // compare with the expected targets.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("local.florence.suits")).Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
            foreach (var target in new[] { "StartOfRound.Start", "StartOfRound.ReviveDeadPlayers", "PlayerControllerB.KillPlayer", "PlayerControllerB.SpawnDeadBody", "MaskedPlayerEnemy.Start", "BodyReplacementBase.Awake", "AvatarUpdater.UpdateModel", "MaskedReplacementBase.SetReplacement" })
                Assert.Contains(target, patched);

            var players = new[] { Host.Player("A", 0, Vector3.zero), Host.Player("B", 1, Vector3.right * 3), Host.Player("C", 2, Vector3.right * -3) };
            Host.Round(players);
            EngineHost.RunFrame();
            var suits = new[] { ("Florence", typeof(DefaultSuit)), ("Florence Marvelous RalnoVio", typeof(MarvelousRalnoVioSuit)), ("Florence Alluring Larkspur", typeof(AlluringLarkspurSuit)) };
            // Each player wears a different suit, so each one must resolve to its own body
            // replacement type.
            for (var i = 0; i < 3; i++) Host.Wear(players[i], suits[i].Item1);
            for (var i = 0; i < 3; i++)
            {
                Assert.True(ModelReplacementAPI.GetPlayerModelReplacement(players[i], out var body));
                Assert.IsType(suits[i].Item2, body);
            }
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void BundleAtTheCachePathIsLoadedWarm()
        {
            // The marker child FromCache exists only in this bundle, so finding it shows this
            // bundle was the one loaded.
            Host.Start(Host.Bundle("Florence_Default", "{\"name\":\"Florence_Default\",\"children\":[{\"name\":\"FromCache\"}]}"));
            Assert.False(Host.Logged("checksum"));
            Assert.NotNull(Plugin.Bundle.LoadAsset<GameObject>("Florence_Default").transform.Find("FromCache"));
        }

        [Fact]
        public void BrokenCacheFileIsStagedAgainThenFallsBackToTheStream()
        {
            // Content that is not a bundle has to be rejected, with the model still loaded by the
            // fallback.
            Host.Start("not a bundle");
            Assert.True(Host.Logged("Embedded model checksum differs; loading directly."));
            Assert.True(Plugin.Bundle);
            Assert.NotNull(Plugin.Bundle.LoadAsset<GameObject>("Florence_RalnoVio"));
            // Only the cache file is left: this run's staging files are removed.
            Assert.Equal(new[] { Host.CacheFile }, Directory.GetFiles(Path.GetDirectoryName(Host.CacheFile)));
        }
    }
}
