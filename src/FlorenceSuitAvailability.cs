/*
 * Makes sure the round's suit list holds the three named Florence suits before StartOfRound.Start
 * runs, through a Harmony prefix on that method. Ensure finds the names that no entry carries
 * (ignoring case) and builds each missing suit from a copy of an existing unlocked suit, with a
 * flat-coloured material. Each new suit overwrites an entry of unlockableType 753 or is appended.
 * Any exception is logged inside the prefix, so Start still runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FlorenceSuit;

public static class FlorenceSuitAvailability
{
    public static readonly string[] Names = { "Florence", "Florence Marvelous RalnoVio", "Florence Alluring Larkspur" };

    public static void Install(Harmony harmony)
    {
        // Low priority and the after and before lists place this prefix among other prefixes on
        // Start with the listed Harmony ids.
        var prefix = new HarmonyMethod(
            typeof(FlorenceSuitAvailability), nameof(BeforeStart)) { priority = Priority.Low };
        prefix.after = new[] { "x753.More_Suits" };
        prefix.before = new[] { "com.github.darmuh.suitsTerminal", "darmuh.suitsTerminal", "TooManySuits" };
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), prefix: prefix);
    }

    static void BeforeStart(StartOfRound __instance)
    {
        try
        {
            int added = Ensure(__instance.unlockablesList.unlockables);
            Debug.Log("[GFL2 Florence] Suit list ready: three Florence suits available; added " + added + " missing variants.");
        }
        catch (Exception ex) { Debug.LogError("[GFL2 Florence] Could not add suits to the game list: " + ex); }
    }

    public static int Ensure(List<UnlockableItem> suits)
    {
        if (suits is null) throw new ArgumentNullException(nameof(suits));
        var missing = Names.Where(name => !suits.Any(s => s is not null && string.Equals(s.unlockableName, name, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (missing.Length == 0) return 0;
        // The template is the first non-null entry that has a material, is already unlocked and is
        // not of type 753. If there is none, the exception is logged by BeforeStart.
        var template = suits.FirstOrDefault(s => s is not null && s.suitMaterial != null && s.alreadyUnlocked && s.unlockableType != 753) ??
            throw new InvalidOperationException("The default unlocked suit material is unavailable.");
        // Serialised once, then read back once per name, so each new suit is a separate object.
        var json = JsonUtility.ToJson(template);
        foreach (var name in missing)
        {
            var suit = JsonUtility.FromJson<UnlockableItem>(json);
            var colour = name.Contains("RalnoVio") ? new Color(.42f,.80f,.90f,1) : new Color(.35f,.70f,.82f,1);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name + " suit texture" };
            texture.SetPixels(new[] { colour, colour, colour, colour });
            texture.Apply(false, true);
            suit.suitMaterial = new Material(template.suitMaterial) { name = name + " suit material", mainTexture = texture };
            suit.unlockableName = name; suit.alreadyUnlocked = true; suit.hasBeenUnlockedByPlayer = true;
            suit.hasBeenMoved = false; suit.placedPosition = Vector3.zero; suit.placedRotation = Vector3.zero;
            // The search runs again for each name, so each new suit takes the next type-753 entry.
            // For example, with one such entry and two missing names, the first suit replaces it
            // and the second is appended.
            int replaceAt = suits.FindIndex(s => s is not null && s.unlockableType == 753);
            if (replaceAt >= 0) suits[replaceAt] = suit; else suits.Add(suit);
        }
        return missing.Length;
    }
}
