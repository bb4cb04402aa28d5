using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace FlorenceSuit.Tests
{
    // Jobs 6 (head tracking and attention) and 7 (eye sockets), and the rules they rest on.
    public class AttentionEyeTests
    {
        static string Node(string name, string position, string rest = "") =>
            "{\"name\":\"" + name + "\",\"position\":[" + position + "]" + rest + "}";

        // A humanoid model: neck, head, and two eyes; the left eye's neutral is turned 10 degrees.
        static string Model() => "{\"name\":\"Florence_Default\",\"components\":[{\"type\":\"UnityEngine.Animator\",\"human\":"
            + "{\"Neck\":\"Neck\",\"Head\":\"Neck/Head\",\"LeftEye\":\"Neck/Head/EyeL\",\"RightEye\":\"Neck/Head/EyeR\"}}],\"children\":["
            + Node("Neck", "0,1.5,0", ",\"children\":[" + Node("Head", "0,0.2,0", ",\"children\":["
                + Node("EyeL", "-0.03,0.1,0.08", ",\"rotation\":[0,0.0871557,0,0.9961947]") + ","
                + Node("EyeR", "0.03,0.1,0.08") + "]") + "]") + "]}";

        static GameObject Wearing(PlayerControllerB player, out PlayerControllerB[] all, params PlayerControllerB[] others)
        {
            all = new[] { player }.Concat(others).ToArray();
            Host.Round(all);
            EngineHost.RunFrame();
            Host.Wear(player, "Florence");
            Assert.True(ModelReplacementAPI.GetPlayerModelReplacement(player, out var body));
            return body.replacementModel;
        }

        static GameObject Box(string name, Vector3 position, Vector3 size)
        {
            var wall = new GameObject(name);
            wall.transform.position = position;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        static float Turn(Transform t) => Quaternion.Angle(Quaternion.identity, t.localRotation);

        [Fact]
        public void HeadTurnsTowardTheTalkingPlayerUntilAWallBlocksOrTheWearerLosesControl()
        {
            Host.Start(Host.Bundle("Florence_Default", Model()));
            var wearer = Host.Player("A", 0, Vector3.zero);
            // B talks through the voice module's FindPlayer; nearer C only murmurs below 0.002.
            var b = Host.Player("B", 1, new Vector3(2f, 0f, 3f));
            b.voicePlayerName = "Bob";
            b.gameObject.AddComponent<CapsuleCollider>().center = Vector3.up;
            var c = Host.Player("C", 2, new Vector3(-1f, 0f, 1.2f));
            c.voicePlayerState = new VoicePlayerState { IsSpeaking = true, Amplitude = 0.001f };
            var model = Wearing(wearer, out _, b, c);
            StartOfRound.Instance.voiceChatModule.Players["Bob"] = new VoicePlayerState { IsSpeaking = true, Amplitude = 0.1f };
            var tracking = model.GetComponent<FlorenceHeadTracking>();
            Transform neck = model.transform.Find("Neck"), head = neck.Find("Head");

            EngineHost.RunFrames(120);
            Assert.True(tracking.HasAttentionTarget);
            var toB = new Vector3(2f, 1.6f, 3f) - head.position;
            Assert.True(Vector3.Angle(tracking.LookForward, toB) < 1f);
            Assert.InRange(tracking.CurrentYaw, 33.2f, 34.2f);
            // 30% of the turn on the neck, the rest on the head.
            Assert.InRange(Turn(neck), 0.3f * 33.7f - 0.7f, 0.3f * 33.7f + 0.7f);
            Assert.InRange(Turn(head), 0.7f * 33.7f - 0.7f, 0.7f * 33.7f + 0.7f);

            // A wall between them hides B: no target, the head eases back.
            var wall = Box("Wall", new Vector3(0f, 1.5f, 2.2f), new Vector3(4f, 3f, 0.2f));
            EngineHost.RunFrames(10);
            Assert.False(tracking.HasAttentionTarget);
            Assert.InRange(Turn(neck), 1f, 9f);
            EngineHost.RunFrames(90);
            Assert.True(Turn(neck) < 0.2f && Turn(head) < 0.2f);

            wall.GetComponent<BoxCollider>().enabled = false;
            EngineHost.RunFrames(120);
            Assert.True(tracking.HasAttentionTarget && Turn(neck) > 9f);

            // Out of control: attention is dropped and the head eases back, not at once.
            wearer.isPlayerControlled = false;
            EngineHost.RunFrame();
            Assert.False(tracking.HasAttentionTarget);
            Assert.InRange(Turn(neck), 7f, 9.9f);
            EngineHost.RunFrames(120);
            Assert.True(Turn(neck) < 0.2f && Turn(head) < 0.2f);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void EyeSocketsClampAnimatedEyesAndAim()
        {
            Host.Start(Host.Bundle("Florence_Default", Model()));
            var model = Wearing(Host.Player("A", 0, Vector3.zero), out _);
            var sockets = model.GetComponent<NaturalEyeSockets>();
            Transform left = model.transform.Find("Neck/Head/EyeL"), right = model.transform.Find("Neck/Head/EyeR");
            Assert.True(sockets.Captured && sockets.Left == left && sockets.Right == right);
            var neutral = left.localRotation;

            // Animation turns the left eye 40 degrees past its neutral and the right eye 5: after the
            // frame the left is back at 12 degrees from neutral, the right untouched.
            left.localRotation = Quaternion.Euler(0f, 40f, 0f) * neutral;
            right.localRotation = Quaternion.Euler(5f, 0f, 0f);
            EngineHost.RunFrame();
            Assert.True(Quaternion.Angle(left.localRotation, Quaternion.Euler(0f, 12f, 0f) * neutral) < 0.05f);
            Assert.True(Quaternion.Angle(right.localRotation, Quaternion.Euler(5f, 0f, 0f)) < 0.05f);

            // Aimed 10 degrees right, then far up (held to 7), each from its own neutral.
            sockets.Aim(new Vector2(10f, 0f));
            Assert.True(Quaternion.Angle(left.localRotation, Quaternion.Euler(0f, 10f, 0f) * neutral) < 0.05f);
            Assert.True(Quaternion.Angle(right.localRotation, Quaternion.Euler(0f, 10f, 0f)) < 0.05f);
            sockets.Aim(new Vector2(0f, -30f));
            Assert.True(Quaternion.Angle(right.localRotation, Quaternion.Euler(-7f, 0f, 0f)) < 0.05f);
            Assert.True((right.rotation * Vector3.forward).y > 0.1f);
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
