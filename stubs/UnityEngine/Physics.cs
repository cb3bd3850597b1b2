// Stand-in for Unity's physics components: Rigidbody (velocities and forces, no solver) and colliders
// (world bounds, ray casts and closest points computed from their shapes and transforms).
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Stays at the local origin unless set, whereas Unity derives the center of mass from the
        /// attached colliders until it is set explicitly.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        /// <summary>
        /// The velocity changes at once by the amount the mode gives, whereas Unity collects the
        /// force and applies it during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => linearVelocity += Change(force, mode);

        // Torque is taken over the mass alone (a unit inertia per kilogram).
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += Change(torque, mode);

        private Vector3 Change(Vector3 amount, ForceMode mode)
        {
            if (isKinematic) return Vector3.zero;
            switch (mode)
            {
                case ForceMode.Force: return amount * (Time.fixedDeltaTime / mass);
                case ForceMode.Impulse: return amount / mass;
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                default: return amount;
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The shape as a box in local space; the sphere overrides the queries below.
        protected virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        public virtual Bounds bounds => WorldBounds(transform, LocalBox);

        // Slab test in the collider's local space; the affine map keeps the ray parameter, so t is the world distance.
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Bounds box = LocalBox;
            float[] min = A(box.min), max = A(box.max), o = A(transform.InverseTransformPoint(ray.origin));
            float[] d = A(transform.InverseTransformPoint(ray.origin + ray.direction) - V(o));
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0f || near > maxDistance) return false;
            float[] normal = new float[3];
            normal[axis] = d[axis] > 0 ? -1f : 1f;
            return Hit(ray, near, (transform.TransformPoint(V(o) + V(normal)) - transform.TransformPoint(V(o))).normalized, out hitInfo);
        }

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Bounds box = LocalBox;
            float[] min = A(box.min), max = A(box.max), p = A(transform.InverseTransformPoint(position));
            for (int i = 0; i < 3; i++) p[i] = Math.Clamp(p[i], min[i], max[i]);
            return transform.TransformPoint(V(p));
        }

        protected bool Hit(Ray ray, float distance, Vector3 normal, out RaycastHit hitInfo)
        {
            hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance };
            return true;
        }

        // World axis-aligned box around a local box's eight transformed corners.
        internal static Bounds WorldBounds(Transform transform, Bounds local)
        {
            float[] lo = A(local.min), hi = A(local.max);
            float[] min = { float.MaxValue, float.MaxValue, float.MaxValue }, max = { float.MinValue, float.MinValue, float.MinValue };
            for (int corner = 0; corner < 8; corner++)
            {
                float[] p = A(transform.TransformPoint(new Vector3((corner & 1) != 0 ? hi[0] : lo[0], (corner & 2) != 0 ? hi[1] : lo[1], (corner & 4) != 0 ? hi[2] : lo[2])));
                for (int i = 0; i < 3; i++) { min[i] = Math.Min(min[i], p[i]); max[i] = Math.Max(max[i], p[i]); }
            }
            return new Bounds((V(min) + V(max)) * 0.5f, V(max) - V(min));
        }

        private static float[] A(Vector3 v) => new[] { v.x, v.y, v.z };
        private static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBox => new Bounds(center, size);
    }

    // A mesh collider is treated as its mesh's bounding box, convex or not.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        protected override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : base.LocalBox;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(center);

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 offset = ray.origin - WorldCenter;
            float b = Vector3.Dot(offset, ray.direction), c = offset.sqrMagnitude - WorldRadius * WorldRadius;
            float disc = b * b - c;
            if (c <= 0f || b > 0f || disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            return t <= maxDistance && Hit(ray, t, (ray.GetPoint(t) - WorldCenter).normalized, out hitInfo);
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - WorldCenter;
            float r = WorldRadius;
            return offset.sqrMagnitude <= r * r ? position : WorldCenter + offset.normalized * r;
        }
    }
}
