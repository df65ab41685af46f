// Stand-in for the Unity engine: bodies, box and sphere colliders, ray and sphere casts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int value) { return new LayerMask { value = value }; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 GetPoint(float distance) { return origin + direction * distance; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody { get { return collider != null ? collider.GetComponent<Rigidbody>() : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity = Vector3.zero;
        /// <summary>
        /// Here angularVelocity feeds only GetPointVelocity, and Step never turns the body by it,
        /// whereas Unity integrates it into the rotation.
        /// </summary>
        public Vector3 angularVelocity = Vector3.zero;
        public bool useGravity = true;
        private Vector3 gathered = Vector3.zero;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        // Gathered into the next physics step as a change of velocity
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: gathered += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: gathered += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: gathered += force / mass; break;
                default: gathered += force; break;
            }
        }

        /// <summary>
        /// The position argument is ignored, so no torque results; Unity also spins the body when
        /// the point lies away from its centre of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return velocity + Vector3.Cross(angularVelocity, worldPoint - position);
        }

        /// <summary>
        /// Only spheres on this body against boxes on other objects are resolved, once per step,
        /// with no bounce or friction; Unity's solver handles contacts between all collider shapes.
        /// </summary>
        internal void Step()
        {
            velocity += gathered;
            gathered = Vector3.zero;
            if (useGravity)
                velocity += Physics.gravity * Time.fixedDeltaTime;
            position += velocity * Time.fixedDeltaTime;

            // Plain contact: each sphere is pushed out of the boxes of other objects, and the
            // velocity into them is dropped
            foreach (Component c in gameObject.components)
            {
                if (!(c is SphereCollider sphere) || !sphere.enabled)
                    continue;
                foreach (BoxCollider box in Physics.Colliders<BoxCollider>())
                {
                    if (box.gameObject == gameObject)
                        continue;
                    Vector3 centre = sphere.transform.TransformPoint(sphere.center);
                    if (box.Push(centre, sphere.radius, out Vector3 normal, out float depth))
                    {
                        position += normal * depth;
                        float into = Vector3.Dot(velocity, normal);
                        if (into < 0f)
                            velocity -= normal * into;
                    }
                }
            }
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        // Distance along the ray (of unit direction) to where it enters the shape grown by radius
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Quaternion inverse = Quaternion.Inverse(transform.rotation);
            Vector3 o = inverse * (origin - transform.TransformPoint(center));
            Vector3 d = inverse * direction;
            float[] oa = { o.x, o.y, o.z }, da = { d.x, d.y, d.z }, half = { size.x * 0.5f + radius, size.y * 0.5f + radius, size.z * 0.5f + radius };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(da[i]) < 1e-8f)
                {
                    if (Math.Abs(oa[i]) > half[i])
                        return false;
                    continue;
                }
                float t1 = (-half[i] - oa[i]) / da[i], t2 = (half[i] - oa[i]) / da[i];
                if (Math.Min(t1, t2) > near)
                {
                    near = Math.Min(t1, t2);
                    axis = i;
                }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            // Not one the ray starts inside
            if (axis < 0 || near < 0f || near > far)
                return false;
            float[] n = new float[3];
            n[axis] = -Math.Sign(da[axis]);
            normal = transform.rotation * new Vector3(n[0], n[1], n[2]);
            distance = near;
            return true;
        }

        // Pushes a sphere out along the shortest way
        internal bool Push(Vector3 centre, float radius, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero;
            depth = 0f;
            Vector3 local = Quaternion.Inverse(transform.rotation) * (centre - transform.TransformPoint(center));
            Vector3 half = size * 0.5f;
            Vector3 closest = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            Vector3 away = local - closest;
            if (away.sqrMagnitude > 0f)
            {
                if (away.magnitude >= radius)
                    return false;
                normal = away.normalized;
                depth = radius - away.magnitude;
            }
            else
            {
                // The centre is inside: out through the nearest face
                float[] l = { local.x, local.y, local.z };
                float[] gaps = { half.x - Math.Abs(l[0]), half.y - Math.Abs(l[1]), half.z - Math.Abs(l[2]) };
                int axis = gaps[0] <= gaps[1] && gaps[0] <= gaps[2] ? 0 : (gaps[1] <= gaps[2] ? 1 : 2);
                float[] n = new float[3];
                n[axis] = l[axis] >= 0f ? 1f : -1f;
                normal = new Vector3(n[0], n[1], n[2]);
                depth = gaps[axis] + radius;
            }
            normal = transform.rotation * normal;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        internal override bool Cast(Vector3 origin, Vector3 direction, float castRadius, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 c = transform.TransformPoint(center);
            float r = radius + castRadius;
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, direction), q = m.sqrMagnitude - r * r;
            // Not one the ray starts inside
            if (q <= 0f || b > 0f || b * b - q < 0f)
                return false;
            distance = -b - (float)Math.Sqrt(b * b - q);
            normal = (origin + direction * distance - c).normalized;
            return true;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        internal static IEnumerable<T> Colliders<T>() where T : Collider
        {
            foreach (Component c in Engine.components)
                if (c is T collider && collider.enabled)
                    yield return collider;
        }

        // The nearest enabled collider on a layer in the mask, the cast grown by radius
        static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            direction = direction.normalized;
            if (direction.sqrMagnitude == 0f)
                return false;
            foreach (Collider collider in Colliders<Collider>())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0)
                    continue;
                if (collider.Cast(origin, direction, radius, out float distance, out Vector3 normal)
                    && distance <= maxDistance && (hitInfo.collider == null || distance < hitInfo.distance))
                {
                    hitInfo.collider = collider;
                    hitInfo.distance = distance;
                    hitInfo.normal = normal;
                    hitInfo.point = origin + direction * distance - normal * radius;
                }
            }
            return hitInfo.collider != null;
        }

        /// <summary>
        /// queryTriggerInteraction is ignored in all three casts, and no collider here has a
        /// trigger setting, so nothing is filtered that way as in Unity.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(ray.origin, 0f, ray.direction, out hitInfo, maxDistance, layerMask);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask);
        }

        internal static void Step()
        {
            foreach (Component c in Engine.components.ToArray())
                if (c is Rigidbody body)
                    body.Step();
        }
    }
}
