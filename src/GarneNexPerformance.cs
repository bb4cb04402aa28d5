using BepInEx.Configuration;
using BepInEx.Logging;

namespace FlorenceSuit;

/// <summary>Settings that GarneNexLod and the face and physics budgets read.</summary>
public static class GarneNexPerformance
{
    static ConfigEntry<float> reducedRateDistance;
    static ConfigEntry<float> reducedUpdateRate;

    /// <summary>False before Install and after Shutdown; the budgets then run at full rate.</summary>
    internal static bool Installed => reducedRateDistance != null && reducedUpdateRate != null;
    internal static float ReducedRateDistance => reducedRateDistance?.Value ?? 0f;
    internal static float ReducedUpdateRate => reducedUpdateRate?.Value ?? 0f;

    public static void Install(ConfigFile config, ManualLogSource logger)
    {
        reducedRateDistance = config.Bind("Performance", "ReducedRateDistance", 20f, "Distance in metres from the local player beyond which faces and cloth update at the reduced rate.");
        reducedUpdateRate = config.Bind("Performance", "ReducedUpdateRate", 15f, "Updates a second for faces and cloth beyond ReducedRateDistance.");
        logger?.LogInfo($"Faces and cloth beyond {reducedRateDistance.Value} m update {reducedUpdateRate.Value} times a second.");
    }

    /// <summary>Returns every budget to full rate.</summary>
    public static void Shutdown()
    {
        reducedRateDistance = null;
        reducedUpdateRate = null;
    }
}
