// The host's part: starts the plugin through the stand-in BepInEx loader, waits for its suits, then
// plays about two seconds of a round with a local player wearing the "Florence" suit.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

var gameFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "florence-game"));
Paths.SetGameRoot(gameFolder);
Chainloader.LoadPlugin(typeof(FlorenceSuit.Plugin));
// Runs at most 600 frames and stops early once the plugin logs that all three suits are
// registered; the script goes on either way.
for (var frame = 0; frame < 600 && !BepInEx.Logging.Logger.Lines.Any(l => l.Contains("Registered all three Florence suits")); frame++)
    EngineHost.RunFrame();

var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
// The suit patch clones the first unlocked suit that has a material, so without this entry it
// would have no template and add nothing.
round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", suitMaterial = new Material(Shader.Find("Standard")), alreadyUnlocked = true });
var player = new GameObject("Player").AddComponent<PlayerControllerB>();
player.isPlayerControlled = true;
round.allPlayerScripts = new[] { player };
round.localPlayerController = player;
// This frame lets the round's Start, which the suit patch hooks, add the Florence entries before
// the lookup below.
EngineHost.RunFrame();
// FindIndex gives -1 if no Florence entry was added.
player.currentSuitID = round.unlockablesList.unlockables.FindIndex(s => s.unlockableName == "Florence");
EngineHost.RunFrames(120);

var worn = ModelReplacementAPI.GetPlayerModelReplacement(player, out var body) ? body.GetType().Name : "nothing";
Console.WriteLine($"Config: {Path.Combine(Paths.ConfigPath, "local.florence.suits.cfg")}");
Console.WriteLine($"Suits: {string.Join(", ", round.unlockablesList.unlockables.Select(s => s.unlockableName))}");
Console.WriteLine($"The local player wears {worn} after {Time.frameCount} frames.");
// Exit code 0 only when the worn body's type is DefaultSuit and no exception was recorded;
// otherwise 1.
return worn == "DefaultSuit" && EngineHost.Exceptions.Count == 0 ? 0 : 1;
