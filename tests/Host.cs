// The host's part for the tests: starts the plugin from nothing through the stand-in loader, with
// an optional model bundle at the cache path, and sets up a round with players.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlorenceSuit.Tests
{
    static class Host
    {
        public static string CacheFile => Path.Combine(Paths.CachePath, "GarneNex.FlorenceSuit", FlorenceBundleCache.PackedSHA256 + ".bundle");

        /// <summary>
        /// A new engine, game folder and plugin; a bundle given here is placed at the cache path
        /// before the plugin loads, as a real model bundle reaches it.
        /// </summary>
        public static Plugin Start(string cachedBundle = null)
        {
            EngineHost.Reset();
            BepInEx.Logging.Logger.Lines.Clear();
            // Patches of an earlier test's plugin instance.
            new Harmony("local.florence.suits").UnpatchAll("local.florence.suits");
            Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "florence-tests", Guid.NewGuid().ToString("N")));
            if (cachedBundle != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                File.WriteAllText(CacheFile, cachedBundle);
            }
            var plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
            for (var i = 0; i < 30 && !Logged("Registered all three Florence suits"); i++) EngineHost.RunFrame();
            return plugin;
        }

        public static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Concat(EngineHost.Log).Any(l => l.Contains(text));

        /// <summary>A round whose suit list holds one unlocked default suit; Start runs on the next frame.</summary>
        public static StartOfRound Round(params PlayerControllerB[] players)
        {
            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", suitMaterial = new Material(Shader.Find("Standard")), alreadyUnlocked = true });
            round.allPlayerScripts = players;
            round.localPlayerController = players.FirstOrDefault();
            return round;
        }

        public static PlayerControllerB Player(string name, ulong id, Vector3 position)
        {
            var player = new GameObject(name).AddComponent<PlayerControllerB>();
            player.OwnerClientId = id;
            player.isPlayerControlled = true;
            player.transform.position = position;
            return player;
        }

        /// <summary>Puts the player in the named suit; the replacement follows on the next frames.</summary>
        public static void Wear(PlayerControllerB player, string suit)
        {
            player.currentSuitID = StartOfRound.Instance.unlockablesList.unlockables.FindIndex(s => s.unlockableName == suit);
            EngineHost.RunFrames(2);
        }

        /// <summary>
        /// A bundle in the stand-in format whose prefab for the outfit is the given node; the other
        /// outfits are bare roots and every outfit has an empty physics profile unless given.
        /// </summary>
        public static string Bundle(string prefabName, string node, string profiles = null)
        {
            profiles ??= "{\"outfits\":[{\"id\":\"Default\",\"chains\":[]},{\"id\":\"RalnoVio\",\"chains\":[]},{\"id\":\"AlluringLarkspur\",\"chains\":[]}]}";
            var prefabs = new[] { "Florence_Default", "Florence_RalnoVio", "Florence_AlluringLarkspur" }
                .Select(n => "{\"name\":\"" + n + "\",\"prefab\":" + (n == prefabName ? node : "{\"name\":\"" + n + "\"}") + "}");
            return "{\"assets\":[{\"name\":\"FlorenceNativePhysicsProfiles\",\"text\":" + System.Text.Json.JsonSerializer.Serialize(profiles) + "}," + string.Join(",", prefabs) + "]}";
        }
    }
}
