// Stand-in for UnityEngine's colliders and physics queries (sphere, capsule and box raycasts), written for this plugin's tests; not the engine.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// This always gives the collider's own transform. The engine gives the transform of the
        /// attached Rigidbody when there is one, and this stub has no rigidbodies.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        // What QueryTriggerInteraction.UseGlobal means.
        public static bool queriesHitTriggers { get; set; } = true;

        // Intersects every enabled collider on an active GameObject whose layer is in the mask. As in
        // the engine, a ray starting inside a collider does not hit it, and hits are not sorted.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            float length = direction.magnitude;
            if (length < 1e-12f || results.Length == 0 || !(maxDistance >= 0f)) return 0;
            Vector3 dir = direction / length;
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            int count = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0 || (collider.isTrigger && !triggers)) continue;
                if (!collider.Intersect(origin, dir, out float t, out Vector3 normal) || t > maxDistance) continue;
                results[count++] = new RaycastHit { point = origin + dir * t, normal = normal, distance = t, collider = collider };
                if (count == results.Length) break;
            }
            return count;
        }

        // Entry distance along a unit ray into a world sphere; false when missed, behind, or starting inside.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f || r <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) return false;
            normal = (o + d * t - c) / r;
            return true;
        }
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] bool m_IsTrigger;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        // World-space axis-aligned bounds.
        public Bounds bounds => WorldBounds();
        /// <summary>
        /// Only BoxCollider overrides this, so a SphereCollider or CapsuleCollider reports a
        /// zero-size box at its transform's position. In the engine, Collider.bounds encloses the
        /// whole shape in world space.
        /// </summary>
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual bool Intersect(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        { distance = 0f; normal = Vector3.zero; return false; }

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        // Radius scales by the largest absolute lossy-scale component.
        void World(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(m_Center); r = Math.Abs(m_Radius) * Math.Max(Math.Abs(s.x), MaxAbs(s.y, s.z));
        }
        internal override bool Intersect(Vector3 o, Vector3 d, out float t, out Vector3 n)
        { World(out Vector3 c, out float r); return Physics.RaySphere(o, d, c, r, out t, out n); }
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        // 0 = x, 1 = y, 2 = z axis of the transform.
        public int direction { get => m_Direction; set => m_Direction = value; }

        // World segment end points and radius: radius scales by the larger of the two cross-axis scales,
        // height (which includes the caps) by the axis scale.
        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            int dir = Mathf.Clamp(m_Direction, 0, 2);
            Vector3 axis = dir == 0 ? Vector3.right : dir == 1 ? Vector3.up : Vector3.forward;
            float along = Math.Abs(dir == 0 ? s.x : dir == 1 ? s.y : s.z);
            float side = dir == 0 ? MaxAbs(s.y, s.z) : dir == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            r = Math.Abs(m_Radius) * side;
            float half = Math.Max(0f, Math.Abs(m_Height) * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(m_Center), w = transform.TransformDirection(axis).normalized * half;
            a = c - w; b = c + w;
        }
        internal override bool Intersect(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            t = float.PositiveInfinity; n = Vector3.zero;
            if (r <= 0f) return false;
            Vector3 ba = b - a, oa = o - a;
            float len = ba.magnitude;
            Vector3 u = len > 1e-9f ? ba / len : Vector3.up;
            float along = Mathf.Clamp(Vector3.Dot(oa, u), 0f, len);
            if ((oa - u * along).sqrMagnitude <= r * r) return false; // starts inside
            if (len > 1e-9f)
            {
                // Side of the cylinder between the two cap centres.
                Vector3 dp = d - u * Vector3.Dot(d, u), op = oa - u * Vector3.Dot(oa, u);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r, disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / qa, h = Vector3.Dot(oa + d * tc, u);
                    if (tc >= 0f && h >= 0f && h <= len) { t = tc; n = (o + d * tc - (a + u * h)) / r; }
                }
            }
            if (Physics.RaySphere(o, d, a, r, out float ts, out Vector3 ns) && ts < t) { t = ts; n = ns; }
            if (Physics.RaySphere(o, d, b, r, out ts, out ns) && ts < t) { t = ts; n = ns; }
            return !float.IsPositiveInfinity(t);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        Vector3 HalfSize => new Vector3(Math.Abs(m_Size.x), Math.Abs(m_Size.y), Math.Abs(m_Size.z)) * 0.5f;
        internal override Bounds WorldBounds() => Mesh.TransformBounds(new Bounds(m_Center, HalfSize * 2f), transform.localToWorldMatrix);

        // Oriented box: the ray goes into the transform's local space, where the box is axis aligned;
        // the affine map keeps the ray parameter, so t is still the world distance.
        internal override bool Intersect(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            Matrix4x4 m = transform.worldToLocalMatrix;
            Vector3 lo = m.MultiplyPoint3x4(o), ld = m.MultiplyVector(d), h = HalfSize;
            float[] po = { lo.x, lo.y, lo.z }, pd = { ld.x, ld.y, ld.z }, lc = { m_Center.x, m_Center.y, m_Center.z }, he = { h.x, h.y, h.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1; float sign = 0f; bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                float min = lc[i] - he[i], max = lc[i] + he[i];
                if (po[i] <= min || po[i] >= max) inside = false;
                if (Math.Abs(pd[i]) < 1e-12f) { if (po[i] < min || po[i] > max) return false; continue; }
                float t1 = (min - po[i]) / pd[i], t2 = (max - po[i]) / pd[i];
                if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = i; sign = pd[i] > 0f ? -1f : 1f; }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            if (inside || axis < 0 || enter > exit || enter < 0f) return false;
            t = enter;
            // Normals transform by the transpose of the world-to-local matrix.
            Vector4 c = m.GetColumn(0), c1 = m.GetColumn(1), c2 = m.GetColumn(2);
            float[] col = axis == 0 ? new[] { c.x, c1.x, c2.x } : axis == 1 ? new[] { c.y, c1.y, c2.y } : new[] { c.z, c1.z, c2.z };
            n = (new Vector3(col[0], col[1], col[2]) * sign).normalized;
            return true;
        }
    }
}
