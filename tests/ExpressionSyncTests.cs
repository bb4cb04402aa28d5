// The F8/F9 expression keys and their sync over the stand-in Netcode. One plugin runs in the
// process; the test plays the other peers through their own managers and handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace FlorenceSuit.Tests
{
    /// <summary>
    /// Each test builds a fresh plugin through Session and then drives it with keys, with packets
    /// sent through Send, and with frames. It checks the Plugin.Smiles and Plugin.PinkEffects
    /// tables and what other managers hear on the channel.
    /// </summary>
    public class ExpressionSyncTests
    {
        /// <summary>
        /// Named message used both to send and to listen. It must match the plugin's channel or
        /// nothing is heard.
        /// </summary>
        const string Message = "local.florence.suits/smile/v1";

        static NetworkManager Manager(string name) => new GameObject(name).AddComponent<NetworkManager>();

        /// <summary>A listening host (the plugin's manager) with one client, and a round with the local player.</summary>
        static (NetworkManager host, NetworkManager client, PlayerControllerB local, PlayerControllerB remote) Session(string bundle = null)
        {
            // Host.Start resets the engine and loads the plugin before any manager exists, so
            // nothing from an earlier test remains.
            Host.Start(bundle);
            var host = Manager("Host");
            host.StartHost();
            var client = Manager("Client");
            client.StartClient(host);
            // With Singleton on the host manager, the plugin acts as host. Later tests point it at
            // a client to make the plugin act as one.
            NetworkManager.Singleton = host;
            var local = Host.Player("Local", 0, Vector3.zero);
            var remote = Host.Player("Remote", 1, Vector3.right * 2);
            Host.Round(local, remote);
            // One frame lets the round's Start run, as Host.Round requires.
            EngineHost.RunFrame();
            return (host, client, local, remote);
        }

        /// <summary>Every packet the manager receives on the plugin's channel: sender, owner, flags, version.</summary>
        static List<(ulong sender, ulong owner, byte flags, byte version)> Listen(NetworkManager m)
        {
            var got = new List<(ulong, ulong, byte, byte)>();
            m.CustomMessagingManager.RegisterNamedMessageHandler(Message, (sender, r) =>
            {
                // Reads in the order Packet writes: an 8-byte owner, one flags byte, then one
                // version byte. The sender id comes from the transport, not from the packet.
                r.ReadValueSafe(out ulong owner);
                r.ReadValueSafe(out byte flags);
                r.ReadValueSafe(out byte version);
                got.Add((sender, owner, flags, version));
            });
            return got;
        }

        /// <summary>
        /// Packet(1, 2) gives 10 bytes: the ulong 1 from BitConverter, then flags 2 and version 2.
        /// Version 2 is the one the plugin accepts.
        /// </summary>
        static byte[] Packet(ulong owner, byte flags, byte version = 2) => BitConverter.GetBytes(owner).Concat(new[] { flags, version }).ToArray();

        static void Send(NetworkManager from, ulong to, byte[] bytes)
        {
            // Bytes are written one by one, exactly as given, so a truncated 9-byte packet goes
            // out unchanged.
            using var writer = new FastBufferWriter(bytes.Length, Unity.Collections.Allocator.Temp);
            foreach (var b in bytes) writer.WriteValueSafe(b);
            from.CustomMessagingManager.SendNamedMessage(Message, to, writer);
        }

        static void Press(params Key[] keys)
        {
            // All keys go down before a single frame, so the plugin handles them together.
            foreach (var key in keys) Keyboard.current.Press(key);
            EngineHost.RunFrame();
        }

        /// <summary>
        /// The non-short-circuit | runs both lookups and assigns both out values. An id in only one
        /// table reads false for the other, and an id in neither gives null.
        /// </summary>
        static (bool, bool)? Flags(ulong id) =>
            Plugin.Smiles.TryGetValue(id, out var smile) | Plugin.PinkEffects.TryGetValue(id, out var pink) ? (smile, pink) : null;

        /// <summary>
        /// Returns -1 when the player has no replacement. Otherwise it reads a blend shape weight
        /// from the model's renderer named Face.
        /// </summary>
        static float Shape(PlayerControllerB player, int index) =>
            ModelReplacement.ModelReplacementAPI.GetPlayerModelReplacement(player, out var body)
                ? body.replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "Face").GetBlendShapeWeight(index) : -1f;

        [Fact]
        public void F8OnTheHostSmilesLocallyAndReachesClientsAndAClientsPinkIsRelayedAndShown()
        {
            // Blend shape 0 is the smile and 1 the pink expression, which is what Shape reads
            // below.
            var face = "{\"name\":\"Florence_Default\",\"children\":[{\"name\":\"Face\",\"components\":[{\"type\":\"UnityEngine.SkinnedMeshRenderer\","
                + "\"sharedMesh\":{\"name\":\"face\",\"vertices\":[[0,0,0]],\"blendShapes\":[\"mouth_smile\",\"eyes_serious\"]}}]}]}";
            var (host, client, local, remote) = Session(Host.Bundle("Florence_Default", face));
            Host.Wear(local, "Florence");
            Host.Wear(remote, "Florence");
            var atClient = Listen(client);

            // Flag bits: 1 is smile, 2 is pink, 3 is both. Host F8 sends owner 0 with flags 1.
            Press(Key.F8);
            Assert.Equal((true, false), Flags(0));
            Assert.Equal(new[] { (0UL, 0UL, (byte)1, (byte)2) }, atClient);

            // The client's own pink flag reaches the host, which stores it and relays it back out.
            Send(client, 0, Packet(1, 2));
            // Client 1's pink packet is stored under 1, and its relay reaches the client with
            // sender 0, the host.
            Assert.Equal((false, true), Flags(1));
            Assert.Equal((0UL, 1UL, (byte)2, (byte)2), atClient.Last());

            // After 60 frames, the local smile shows 60 to 70 on shape 0 and the remote pink shows
            // 35 on shape 1.
            EngineHost.RunFrames(60);
            Assert.InRange(Shape(local, 0), 60f, 70f);
            Assert.Equal(0f, Shape(local, 1));
            Assert.Equal(0f, Shape(remote, 0));
            Assert.Equal(35f, Shape(remote, 1), 2);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void ConfiguredKeysToggleOnlyForALiveControlledPlayerOutOfTheTerminalAndActiveFlagsAreResent()
        {
            var (_, client, local, _) = Session();
            var atClient = Listen(client);
            // Each blocker in turn (dead, not controlled, in the terminal) is set, both keys
            // pressed, and the blocker cleared.
            foreach (var block in new Action<bool>[] { b => local.isPlayerDead = b, b => local.isPlayerControlled = !b, b => local.inTerminalMenu = b })
            {
                block(true);
                Press(Key.F8, Key.F9);
                block(false);
            }
            // 1.5 s pass, so no delayed send or toggle can slip through.
            EngineHost.RunFrames(15, .1f);
            Assert.Null(Flags(0));
            Assert.Empty(atClient);

            // Keys come from the config.
            Plugin.SmileKey.Value = Key.G;
            // After rebinding smile to G, F8 no longer toggles anything.
            Press(Key.F8);
            Assert.Null(Flags(0));
            // G and F9 in one frame produce a single packet carrying flags 3, not two packets.
            Press(Key.G, Key.F9);
            Assert.Equal((true, true), Flags(0));
            Assert.Equal(new[] { (0UL, 0UL, (byte)3, (byte)2) }, atClient);
            Press(Key.F9);
            Assert.Equal((true, false), Flags(0));
            // Turning pink off sends a second packet, with flags 1.
            Assert.Equal(2, atClient.Count);

            // Active flags are sent again every 3 s after the last change.
            EngineHost.RunFrames(29, .1f);
            // 2.9 s after the change: no resend yet.
            Assert.Equal(2, atClient.Count);
            EngineHost.RunFrames(2, .1f);
            // At 3.1 s the active flags go out again.
            Assert.Equal(3, atClient.Count);
            EngineHost.RunFrames(28, .1f);
            // At 5.9 s there is still only one resend. The next comes at about 6 s, in the
            // following step.
            Assert.Equal(3, atClient.Count);
            EngineHost.RunFrames(3, .1f);
            Assert.Equal(4, atClient.Count);
            Assert.Equal((0UL, 0UL, (byte)1, (byte)2), atClient.Last());

            // Off is sent once, at the change, and not repeated.
            Press(Key.G);
            // Smile off sends flags 0.
            Assert.Equal((0UL, 0UL, (byte)0, (byte)2), atClient.Last());
            EngineHost.RunFrames(70, .1f);
            // Seven more seconds with all flags off add nothing.
            Assert.Equal(5, atClient.Count);
        }

        [Fact]
        public void HostRelaysOnlyAClientsOwnFlagsAndClientsTakeFlagsOnlyFromTheHost()
        {
            var (host, client, _, _) = Session();
            // A second client whose packets the first client must not be able to speak for.
            var other = Manager("Other");
            other.StartClient(host);
            // The plugin again acts through the host manager after the extra client starts.
            NetworkManager.Singleton = host;
            var atClient = Listen(client);
            var atOther = Listen(other);

            Send(client, 0, Packet(1, 3));
            Assert.Equal((true, true), Flags(1));
            // The host relays a client's own flags to every client, including the sender.
            Assert.Equal(new[] { (0UL, 1UL, (byte)3, (byte)2) }, atOther);
            Assert.Equal(atOther, atClient);

            // Flags for someone else, or arriving with the host's own id, are refused and not relayed.
            Send(client, 0, Packet(2, 1));
            // The host sending to itself with owner 0 is refused as well.
            Send(host, 0, Packet(0, 1));
            Assert.Null(Flags(2));
            Assert.Null(Flags(0));
            // Neither refused packet was relayed.
            Assert.Single(atOther);

            // The plugin as a client: flags from the host are taken for any owner, from anyone else not.
            NetworkManager.Singleton = client;
            // One frame so the plugin picks up the switch to the client manager.
            EngineHost.RunFrame();
            // As a client, the plugin takes flags from the host even for another owner.
            Send(host, 1, Packet(2, 2));
            Assert.Equal((false, true), Flags(2));
            // A packet from a non-host sender is refused.
            Send(client, 1, Packet(0, 1));
            Assert.Null(Flags(0));

            // A client's key press goes to the host only, under its own id.
            var atHost = Listen(host);
            // The client's F8 is stored under its own id 1 and sent to the host only.
            Press(Key.F8);
            Assert.Equal((true, false), Flags(1));
            Assert.Equal(new[] { (1UL, 1UL, (byte)1, (byte)2) }, atHost);
            // The other client still holds only the earlier relay.
            Assert.Single(atOther);
        }

        [Fact]
        public void ShortPacketsOtherVersionsAndFlagsAbove3AreIgnored()
        {
            var (_, client, _, _) = Session();
            // Nine bytes, one short of a full packet.
            Send(client, 0, Packet(1, 3).Take(9).ToArray());
            // Versions 1 and 3 are refused, and so is flags value 4 below.
            Send(client, 0, Packet(1, 3, 1));
            Send(client, 0, Packet(1, 3, 3));
            Send(client, 0, Packet(1, 4));
            Assert.Null(Flags(1));
            // A valid packet after the refused ones is still taken, so the refusals left no state
            // behind.
            Send(client, 0, Packet(1, 3));
            Assert.Equal((true, true), Flags(1));
        }

        [Fact]
        public void FlagsAndTogglesClearWhenTheManagerChangesOrTheSessionStops()
        {
            var (host, client, _, _) = Session();
            Press(Key.F8);
            Send(client, 0, Packet(1, 2));
            Assert.Equal((true, false), Flags(0));
            Assert.Equal((false, true), Flags(1));

            // A new manager is a new session: nothing carries over and the toggles start off.
            var next = Manager("NextHost");
            next.StartHost();
            var joined = Manager("NextClient");
            joined.StartClient(next);
            NetworkManager.Singleton = next;
            // A frame lets the plugin see the new Singleton and clear the old session.
            EngineHost.RunFrame();
            Assert.Null(Flags(0));
            Assert.Null(Flags(1));
            var atJoined = Listen(joined);
            // The toggle starts off again, so F9 alone gives pink only, with flags 2.
            Press(Key.F9);
            Assert.Equal((false, true), Flags(0));
            Assert.Equal(new[] { (0UL, 0UL, (byte)2, (byte)2) }, atJoined);
            Send(joined, 0, Packet(1, 1));
            Assert.Equal((true, false), Flags(1));

            // Once the session stops everything clears and the keys do nothing.
            next.Shutdown();
            // A frame after Shutdown so the plugin notices the stopped session.
            EngineHost.RunFrame();
            Assert.Null(Flags(0));
            Assert.Null(Flags(1));
            // With no session, F9 sets nothing.
            Press(Key.F9);
            Assert.Null(Flags(0));
        }
    }
}
