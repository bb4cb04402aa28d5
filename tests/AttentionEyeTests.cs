using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace FlorenceSuit.Tests
{
    // Head tracking and attention, and the eye sockets, and the rules they rest on.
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
        public void HeadTurnIsLimitedEasesInAndKeepsOtherWrites()
        {
            EngineHost.Reset();
            // Neck and head found by the DEF-spine names.
            var root = new GameObject("Model");
            var neck = new GameObject("DEF-spine.005").transform;
            neck.SetParent(root.transform, false);
            var head = new GameObject("DEF-spine.006").transform;
            head.SetParent(neck, false);
            head.localPosition = Vector3.up * 0.2f;
            var tracking = root.AddComponent<FlorenceHeadTracking>();
            int frame = 0;
            float Aim(float yaw, float pitch, int frames = 60)
            {
                for (var i = 0; i < frames; i++) tracking.StepFromDirection(Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward, 0.1f, ++frame);
                return tracking.LastCorrectionAngle;
            }
            tracking.StepFromDirection(Vector3.right, 1f / 60f, ++frame);
            Assert.InRange(tracking.LastCorrectionAngle, 0.1f, 3f);
            Assert.InRange(Aim(80f, 0f), 49.9f, 50.1f);
            Assert.InRange(Aim(0f, 60f), 34.9f, 35.1f);
            Assert.InRange(Aim(0f, -60f), 44.9f, 45.1f);
            Assert.InRange(Aim(-80f, -60f), 54.9f, 55.1f);

            // An animation's newer pose (a head roll) is kept and turned with; the own
            // writes are put back before each step, so the neck keeps its 30%.
            Aim(30f, 0f);
            head.localRotation = Quaternion.Euler(0f, 0f, 20f);
            Aim(30f, 0f, 5);
            Assert.True(Quaternion.Angle(head.rotation, Quaternion.Euler(0f, 30f, 0f) * Quaternion.Euler(0f, 0f, 20f)) < 0.5f);
            Assert.InRange(Turn(neck), 8.5f, 9.5f);
        }

        static AttentionCandidate P(int key, float distance, bool speaking = true) => new AttentionCandidate(key, AttentionKind.Player, distance, speaking);
        static AttentionCandidate E(int key, float distance) => new AttentionCandidate(key, AttentionKind.Enemy, distance);
        static AttentionCandidate I(int key, float distance) => new AttentionCandidate(key, AttentionKind.Item, distance);

        [Fact]
        public void SelectionPrefersNearestSpeakerThenEnemiesThenItemsAndHoldsItsTarget()
        {
            var s = new FlorenceAttentionSelection();
            // Speakers first, the nearest; a quiet player is never a new target.
            Assert.Equal(2, s.Choose(new[] { E(9, 1f), P(1, 5f), P(2, 3f), P(3, 0.5f, false) }, 0f));
            s.Reset();
            Assert.Equal(9, s.Choose(new[] { I(8, 1f), P(3, 0.5f, false), E(9, 5f), E(7, float.NaN) }, 0f));
            s.Reset();
            Assert.Equal(8, s.Choose(new[] { I(6, 2f), I(8, 1f), new AttentionCandidate(9, AttentionKind.Enemy, 1f, true, false) }, 0f));

            // A quiet held speaker is kept for the pause hold, then the enemy wins.
            s.Reset();
            s.Choose(new[] { P(1, 3f) }, 0f);
            Assert.Equal(1, s.Choose(new[] { P(1, 3f, false), E(9, 2f) }, 1.1f, 1.2f));
            Assert.Equal(9, s.Choose(new[] { P(1, 3f, false), E(9, 2f) }, 1.3f, 1.2f));

            // A held enemy stays through the 1.5 s switch delay, and after it against one not much
            // nearer (at least 70% of its distance); a much nearer one then takes over.
            s.Reset();
            s.Choose(new[] { E(9, 4f) }, 0f);
            Assert.Equal(9, s.Choose(new[] { E(9, 4f), E(7, 1f) }, 1f));
            Assert.Equal(9, s.Choose(new[] { E(9, 4f), E(7, 2.9f) }, 2f));
            Assert.Equal(7, s.Choose(new[] { E(9, 4f), E(7, 2.7f) }, 2.1f));
            // Speakers switch the same way after 0.65 s.
            s.Reset();
            s.Choose(new[] { P(1, 4f) }, 0f);
            Assert.Equal(1, s.Choose(new[] { P(1, 4f), P(2, 1f) }, 0.5f));
            Assert.Equal(2, s.Choose(new[] { P(1, 4f), P(2, 1f) }, 0.7f));

            Assert.Equal(0, s.Choose(new AttentionCandidate[0], 1f));
            Assert.False(s.HasTarget);
        }

        [Fact]
        public void HeldDeadOrPocketedTargetIsDroppedAtOnceAndEnemiesAreFoundOnTheSecondScan()
        {
            Host.Start();
            var owner = Host.Player("A", 0, Vector3.zero);
            Host.Round(owner);
            EngineHost.RunFrame();
            var attention = new FlorenceAttention();
            Vector3 eye = new Vector3(0f, 1.7f, 0f);
            bool At(float now, out Vector3 to) => attention.Resolve(owner, null, eye, Vector3.forward, now, out to);

            // An item 4 m ahead is beyond the 3 m item range until the range grows.
            var item = new GameObject("Item").AddComponent<GrabbableObject>();
            item.transform.position = new Vector3(0f, 1.7f, 4f);
            Assert.False(At(0f, out _));
            Plugin.ItemsRange.Value = 5f;
            Assert.True(At(0.1f, out var to) && Vector3.Angle(to, Vector3.forward) < 0.1f);

            // An enemy that appears is seen by the next scene scan, a second after the first, and
            // wins over the item.
            var enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
            enemy.transform.position = new Vector3(2f, 0f, 2f);
            Assert.True(At(0.5f, out to) && Vector3.Angle(to, Vector3.forward) < 0.1f);
            Assert.True(At(1f, out to) && Vector3.Angle(to, new Vector3(2f, -0.7f, 2f)) < 0.1f);
            // Dead, it is dropped before the next scan; the item is taken up again, and dropped when
            // held or pocketed.
            enemy.isEnemyDead = true;
            Assert.False(At(1.01f, out _));
            Assert.True(At(1.02f, out _));
            item.isPocketed = true;
            Assert.False(At(1.03f, out _));
            item.isPocketed = false;
            Assert.True(At(1.04f, out _));
            item.isHeld = true;
            Assert.False(At(1.05f, out _));
        }

        [Fact]
        public void ViewConeIsSixtyFiveDegreesSidewaysSixtyUpOrDownWithinRange()
        {
            var eye = new Vector3(0f, 1.7f, 0f);
            bool Sees(float yaw, float pitch, float distance) => FlorenceAttentionSelection.InView(eye, Vector3.forward,
                eye + Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward * distance, 3f);
            Assert.True(Sees(64f, 0f, 2f) && Sees(-64f, 0f, 2f) && Sees(0f, 59f, 2f) && Sees(0f, -59f, 2f) && Sees(30f, 30f, 2.9f));
            Assert.False(Sees(66f, 0f, 2f) || Sees(-66f, 0f, 2f) || Sees(180f, 0f, 2f));
            Assert.False(Sees(0f, 61f, 2f) || Sees(0f, -61f, 2f));
            Assert.False(Sees(0f, 0f, 0.1f) || Sees(0f, 0f, 3.1f));
        }

        [Fact]
        public void LineOfSightIsBlockedOnlyByOtherEnabledSolidCollidersOnTheMask()
        {
            EngineHost.Reset();
            Vector3 eye = new Vector3(0f, 1.7f, 0f), point = new Vector3(0f, 1.7f, 4f);
            // Colliders of the observer (a raised hand), the model and the target, all on the ray.
            var observer = new GameObject("Observer").transform;
            Box("Hand", eye + Vector3.forward * 0.5f, Vector3.one * 0.2f).transform.SetParent(observer, true);
            var model = new GameObject("Model").transform;
            Box("Sleeve", eye + Vector3.forward, Vector3.one * 0.2f).transform.SetParent(model, true);
            var target = Box("Target", point, Vector3.one).transform;
            int mask = 1 << 0;
            bool Visible(int buffer = 8) => FlorenceAttentionSelection.Visible(eye, point, mask, observer, model, target, new RaycastHit[buffer]);
            Assert.True(Visible());
            // A full hit buffer may hide a blocker, so it counts as blocked.
            Assert.False(Visible(3));

            var wall = Box("Wall", eye + Vector3.forward * 2f, new Vector3(2f, 2f, 0.2f));
            var collider = wall.GetComponent<BoxCollider>();
            Assert.False(Visible());
            collider.enabled = false;
            Assert.True(Visible());
            collider.enabled = true;
            collider.isTrigger = true;
            Assert.True(Visible());
            collider.isTrigger = false;
            wall.layer = 2;
            Assert.True(Visible());
            wall.layer = 0;
            wall.SetActive(false);
            Assert.True(Visible());
            wall.SetActive(true);
            // Beyond the target it does not block.
            wall.transform.position = point + Vector3.forward;
            Assert.True(Visible());
        }

        [Fact]
        public void EyeLimitsAreElliptical12Sideways7Up9DownAndFadeWithTurn()
        {
            static void Near(float x, float y, Vector2 actual) => Assert.True(Mathf.Abs(actual.x - x) < 0.02f && Mathf.Abs(actual.y - y) < 0.02f, actual.x + "," + actual.y);
            Near(12f, 0f, NaturalEyeMath.Clamp(new Vector2(20f, 0f)));
            Near(-12f, 0f, NaturalEyeMath.Clamp(new Vector2(-20f, 0f)));
            Near(0f, -7f, NaturalEyeMath.Clamp(new Vector2(0f, -20f)));
            Near(0f, 9f, NaturalEyeMath.Clamp(new Vector2(0f, 20f)));
            Near(12f / Mathf.Sqrt(2f), 9f / Mathf.Sqrt(2f), NaturalEyeMath.Clamp(new Vector2(12f, 9f)));
            Near(12f / Mathf.Sqrt(2f), -7f / Mathf.Sqrt(2f), NaturalEyeMath.Clamp(new Vector2(12f, -7f)));
            Near(6f, 3f, NaturalEyeMath.Clamp(new Vector2(6f, 3f)));
            Near(0f, 0f, NaturalEyeMath.Clamp(new Vector2(float.NaN, 3f)));

            // Targets in the head frame: up is negative y; behind the face gives no gaze.
            static Vector2 Look(float yaw, float pitch) => NaturalEyeMath.Target(Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
            Near(5f, -3f, Look(5f, 3f));
            Near(0f, 0f, Look(120f, 0f));
            Near(0f, 0f, NaturalEyeMath.Target(new Vector3(0f, 1f, -0.01f)));
            // Full limit up to 60 degrees of turn, half at 75, nearly none at 88.
            Near(12f, 0f, Look(60f, 0f));
            Near(6f, 0f, Look(75f, 0f));
            Near(0f, 4.5f, Look(0f, -75f));
            Assert.InRange(Look(88f, 0f).x, 0f, 0.2f);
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
