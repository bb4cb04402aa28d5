/*
 * Reports whether a player is talking by reflecting into the voice-chat objects on the player and
 * the round. The per-player state object is taken from the player when exposed, then from a
 * per-instance cache, and otherwise looked up by name through the voice module. Its IsSpeaking,
 * IsConnected and Amplitude values then decide the answer.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace FlorenceSuit
{
    internal static class FlorenceVoiceActivity
    {
        private static System.Type commsType;
        private static object comms;
        private static readonly Dictionary<int, float> retry = new Dictionary<int, float>();
        private static readonly Dictionary<int, object> states = new Dictionary<int, object>();
        internal static bool IsSpeaking(PlayerControllerB player)
        {
            object state = FlorenceFace.Read(player, "voicePlayerState") ??
                FlorenceFace.Read(FlorenceFace.Read(player, "currentVoiceChatIngameSettings"), "_playerState");
            int key = player.GetInstanceID();
            if (state == null && states.TryGetValue(key, out object cached)) { state = cached; }
            // Failed lookups are retried at most once per second per player, on unscaled time, and
            // errors from FindPlayer are swallowed.
            if (state == null && (!retry.TryGetValue(key, out float retryAt) || Time.unscaledTime >= retryAt))
            {
                retry[key] = Time.unscaledTime + 1f;
                comms = FlorenceFace.Read(StartOfRound.Instance, "voiceChatModule");
                if (comms != null)
                {
                    commsType = comms.GetType();
                    string name = player.IsOwner ? FlorenceFace.Read(comms, "LocalPlayerName") as string :
                        FlorenceFace.Read(player, "voicePlayerName") as string;
                    if (!string.IsNullOrEmpty(name))
                    {
                        try
                        {
                            state = comms.GetType().GetMethod("FindPlayer", new[] { typeof(string) })?.Invoke(comms, new object[] { name });
                            if (state != null) { states[key] = state; }
                        }
                        catch { }
                    }
                }
            }
            object raw = FlorenceFace.Read(state, "IsSpeaking");
            bool speaking = raw is bool isSpeaking && isSpeaking;
            raw = FlorenceFace.Read(state, "IsConnected");
            // A state that reports disconnection is never speaking. Without an Amplitude value the
            // raw flag decides; otherwise ActiveSpeech applies its 0.002 threshold.
            if (raw is bool connected && !connected) { return false; }
            raw = FlorenceFace.Read(state, "Amplitude");
            return raw is float amplitude ? FlorenceAttentionSelection.ActiveSpeech(speaking, amplitude) : speaking;
        }
    }
}
