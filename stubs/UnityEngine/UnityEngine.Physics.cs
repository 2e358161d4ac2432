// Stand-in for Unity physics: rigidbodies, colliders, joints, wheels, queries, contacts (Airmen build without Unity).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public struct JointSpring { public float spring, damper, targetPosition; }
    public struct WheelFrictionCurve { public float stiffness; }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public GameObject gameObject => collider ? collider.gameObject : null;
        public Transform transform => collider ? collider.transform : null;
    }

    public class ControllerColliderHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
        public GameObject gameObject => collider ? collider.gameObject : null;
    }

    // An oriented box in world space: centre and three half-extent axis vectors.
    internal struct Box
    {
        public Vector3 c, a0, a1, a2;
        public Vector3 A(int i) => i == 0 ? a0 : i == 1 ? a1 : a2;
        public static Box Of(Transform t, Vector3 center, Vector3 size) => new Box
        {
            c = t.TransformPoint(center), a0 = t.TransformVector(new Vector3(size.x / 2, 0, 0)),
            a1 = t.TransformVector(new Vector3(0, size.y / 2, 0)), a2 = t.TransformVector(new Vector3(0, 0, size.z / 2))
        };
        public static Box Of(Vector3 c, Vector3 half, Quaternion q) => new Box
        { c = c, a0 = q * new Vector3(half.x, 0, 0), a1 = q * new Vector3(0, half.y, 0), a2 = q * new Vector3(0, 0, half.z) };
        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        public Vector3 Extents => Abs(a0) + Abs(a1) + Abs(a2);
        public Bounds Aabb => new Bounds(c, 2f * Extents);
        // Unit axis i (falls back to the cross of the others for flat boxes) and its half length.
        public Vector3 U(int i, out float e)
        {
            var a = A(i); e = a.magnitude;
            if (e > 1e-6f) return a / e;
            var n = Vector3.Cross(A((i + 1) % 3), A((i + 2) % 3));
            return n.sqrMagnitude > 1e-12f ? n.normalized : (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        }
        public float Radius(Vector3 l) => Math.Abs(Vector3.Dot(a0, l)) + Math.Abs(Vector3.Dot(a1, l)) + Math.Abs(Vector3.Dot(a2, l));
        public Vector3 Closest(Vector3 p)
        {
            var q = c; var d = p - c;
            for (int i = 0; i < 3; i++) { var u = U(i, out var e); q += u * Mathf.Clamp(Vector3.Dot(d, u), -e, e); }
            return q;
        }
        // Slab test; `grow` inflates the box (sphere casts). Rays starting inside do not hit (as in Unity).
        public bool Ray(Vector3 o, Vector3 dir, float grow, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; n = Vector3.zero; t = 0;
            var d = o - c;
            for (int i = 0; i < 3; i++)
            {
                var u = U(i, out var e); e += grow;
                float p = Vector3.Dot(d, u), v = Vector3.Dot(dir, u);
                if (Math.Abs(v) < 1e-9f) { if (Math.Abs(p) > e) return false; continue; }
                float s = Math.Sign(v), near = (-s * e - p) / v, far = (s * e - p) / v;
                if (near > tmin) { tmin = near; n = -s * u; }
                if (far < tmax) tmax = far;
                if (tmin > tmax) return false;
            }
            if (tmin < 0) return false;
            t = tmin; return true;
        }
        // Separating axis test; on overlap gives the shortest push moving `a` out of `b`.
        public static bool Overlap(in Box a, in Box b, out Vector3 push, out float depth)
        {
            push = Vector3.zero; depth = float.MaxValue;
            var d = b.c - a.c;
            for (int k = 0; k < 15; k++)
            {
                Vector3 l;
                if (k < 3) l = a.U(k, out _);
                else if (k < 6) l = b.U(k - 3, out _);
                else { l = Vector3.Cross(a.U((k - 6) / 3, out _), b.U((k - 6) % 3, out _)); float m = l.magnitude; if (m < 1e-4f) continue; l /= m; }
                float dist = Vector3.Dot(d, l), o = a.Radius(l) + b.Radius(l) - Math.Abs(dist);
                if (o < 0) return false;
                if (o < depth) { depth = o; push = dist > 0 ? -l : l; }
            }
            return true;
        }
        public bool Sphere(Vector3 p, float r) => (Closest(p) - p).sqrMagnitude <= r * r;
    }

    public class Collider : Component
    {
        public Collider() { PhysicsWorld.Hook(); PhysicsWorld.colliders.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Shape.Aabb;
        public Vector3 ClosestPoint(Vector3 position) => Shape.Closest(position);
        internal virtual void Local(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.one; }
        internal virtual bool Solid => true;
        internal Box Shape { get { Local(out var c, out var s); return Box.Of(transform, c, s); } }
        internal bool Live => this && enabled && Solid && !gameObject.asset && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void Local(out Vector3 c, out Vector3 s) { c = center; s = size; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override void Local(out Vector3 c, out Vector3 s) { c = center; s = new Vector3(2 * radius, Math.Max(height, 2 * radius), 2 * radius); }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override void Local(out Vector3 c, out Vector3 s)
        {
            if (sharedMesh == null) { c = Vector3.zero; s = Vector3.zero; return; }
            var b = sharedMesh.bounds; c = b.center; s = b.size;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded { get; private set; }
        public float stepOffset { get; set; } = 0.3f;
        public Vector3 velocity { get; private set; }
        internal override void Local(out Vector3 c, out Vector3 s) { c = center; s = new Vector3(2 * radius, Math.Max(height, 2 * radius), 2 * radius); }

        // Moves by `motion`, then pushes out of solid colliders (up onto ledges within stepOffset); ground contact below sets isGrounded.
        public void Move(Vector3 motion)
        {
            var start = transform.position;
            transform.position = start + motion;
            isGrounded = false;
            var hits = new List<ControllerColliderHit>();
            for (int iter = 0; iter < 4; iter++)
            {
                bool moved = false;
                var me = Shape; var mb = me.Aabb;
                foreach (var c in PhysicsWorld.Live())
                {
                    if (c == this || c.isTrigger || c.transform.IsChildOf(transform) || !c.bounds.Intersects(mb)) continue;
                    var other = c.Shape;
                    if (!Box.Overlap(me, other, out var push, out var depth)) continue;
                    float step = other.Aabb.max.y - mb.min.y; // a ledge no higher than stepOffset is stepped onto, not walked into
                    if (push.y < 0.7f && step > 0 && step <= stepOffset) { push = Vector3.up; depth = step; }
                    transform.position += push * (depth + 1e-4f);
                    me.c += push * (depth + 1e-4f); mb = me.Aabb; moved = true;
                    if (push.y > 0.7f) isGrounded = true;
                    if (!hits.Exists(h => h.collider == c))
                        hits.Add(new ControllerColliderHit { collider = c, normal = push, point = other.Closest(me.c) });
                }
                if (!moved) break;
            }
            velocity = Time.deltaTime > 0 ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            foreach (var h in hits) gameObject.SendMessage("OnControllerColliderHit", h, SendMessageOptions.DontRequireReceiver);
        }
    }

    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float suspensionDistance { get; set; } = 0.3f;
        public JointSpring suspensionSpring { get; set; } = new JointSpring { spring = 35000, damper = 4500, targetPosition = 0.5f };
        public WheelFrictionCurve sidewaysFriction { get; set; } = new WheelFrictionCurve { stiffness = 1 };
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }
        public float rpm { get; private set; }
        public bool isGrounded { get; private set; }
        internal override bool Solid => false;
        float spin; Vector3 contact;
        public WheelCollider() { PhysicsWorld.wheels.Add(this); }
        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold) { }
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            pos = isGrounded ? contact + transform.up * radius : transform.position - transform.up * suspensionDistance;
            quat = transform.rotation * Quaternion.Euler(spin, steerAngle, 0);
        }

        // Suspension spring, drive, brake and sideways grip applied to the body at the contact point.
        internal void Drive(float dt)
        {
            var body = attachedRigidbody;
            isGrounded = false;
            if (!body || !enabled || gameObject.asset || !gameObject.activeInHierarchy) return;
            Vector3 up = transform.up, origin = transform.position;
            float reach = suspensionDistance + radius;
            isGrounded = PhysicsWorld.Cast(origin, -up, reach, 0, ~0, QueryTriggerInteraction.Ignore, body, out var hit);
            if (!isGrounded) { rpm *= 0.99f; spin += rpm * 6 * dt; return; }
            contact = hit.point;
            var fwd = Quaternion.AngleAxis(steerAngle, up) * transform.forward;
            var side = Vector3.Cross(up, fwd);
            var pv = body.GetPointVelocity(contact);
            float vf = Vector3.Dot(pv, fwd), n = Math.Max(1, PhysicsWorld.WheelCount(body));
            rpm = vf / (2 * Mathf.PI * radius) * 60; spin += rpm * 6 * dt;
            var s = suspensionSpring;
            float susp = Math.Max(0, s.spring * (reach - hit.distance) - s.damper * Vector3.Dot(pv, up));
            float brake = Math.Min(brakeTorque / radius, Math.Abs(vf) * body.PointMass(contact, fwd) / dt / n) * Math.Sign(vf);
            float grip = -Vector3.Dot(pv, side) * body.PointMass(contact, side) / dt / n * 0.5f * Mathf.Clamp01(sidewaysFriction.stiffness);
            body.AddForceAtPosition(up * susp + fwd * (motorTorque / radius - brake) + side * grip, contact);
        }
    }

    public class Rigidbody : Component
    {
        public Rigidbody() { PhysicsWorld.Hook(); PhysicsWorld.bodies.Add(this); }
        float _mass = 1;
        public float mass { get => _mass; set => _mass = Math.Max(value, 1e-7f); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = 1e10f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        Vector3? com, inertia;
        [NonSerialized] Vector3 autoCom, autoInertia; [NonSerialized] int autoStep = -1;
        public Vector3 centerOfMass { get { if (com.HasValue) return com.Value; Auto(); return autoCom; } set => com = value; }
        public Vector3 inertiaTensor { get { if (inertia.HasValue) return inertia.Value; Auto(); return autoInertia; } set => inertia = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        public bool IsSleeping() => sleeping;
        [NonSerialized] bool sleeping;
        [NonSerialized] Vector3 force, torque, dv, dw;

        // Unset centre of mass / inertia come from the attached colliders (uniform density, box inertia).
        void Auto()
        {
            if (autoStep == PhysicsWorld.steps) return;
            autoStep = PhysicsWorld.steps;
            Vector3 sum = Vector3.zero, min = Vector3.zero, max = Vector3.zero; float vol = 0; bool any = false;
            var inv = Quaternion.Inverse(transform.rotation); var pos = transform.position;
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.Solid || c.attachedRigidbody != this) continue;
                var b = c.Shape; var lc = inv * (b.c - pos);
                var e = AbsV(inv * b.a0) + AbsV(inv * b.a1) + AbsV(inv * b.a2);
                float v = Math.Max(8 * b.a0.magnitude * b.a1.magnitude * b.a2.magnitude, 1e-6f);
                sum += lc * v; vol += v;
                min = any ? Vector3.Min(min, lc - e) : lc - e; max = any ? Vector3.Max(max, lc + e) : lc + e; any = true;
            }
            autoCom = any ? sum / vol : Vector3.zero;
            var s = any ? max - min : Vector3.one;
            autoInertia = mass / 12f * new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y);
        }
        static Vector3 AbsV(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        Vector3 InvInertia(Vector3 t)
        {
            var r = transform.rotation; var l = Quaternion.Inverse(r) * t; var i = inertiaTensor;
            return r * new Vector3(i.x > 0 ? l.x / i.x : 0, i.y > 0 ? l.y / i.y : 0, i.z > 0 ? l.z / i.z : 0);
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: this.force += force * mass; break;
                case ForceMode.Impulse: dv += force / mass; break;
                default: dv += force; break;
            }
            sleeping = false;
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.rotation * force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: this.torque += InertiaTimes(torque); break;
                case ForceMode.Impulse: dw += InvInertia(torque); break;
                default: dw += torque; break;
            }
            sleeping = false;
        }
        Vector3 InertiaTimes(Vector3 a)
        {
            var r = transform.rotation; var l = Quaternion.Inverse(r) * a;
            return r * Vector3.Scale(l, inertiaTensor);
        }
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.rotation * torque, mode);
        public void AddRelativeTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddRelativeTorque(new Vector3(x, y, z), mode);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        // Mass felt by an impulse along `dir` at `point` (linear and angular response together).
        internal float PointMass(Vector3 point, Vector3 dir)
        {
            var r = point - worldCenterOfMass;
            return 1 / (1 / mass + Vector3.Dot(Vector3.Cross(InvInertia(Vector3.Cross(r, dir)), r), dir));
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        internal bool Dynamic => this && !isKinematic && !gameObject.asset && gameObject.activeInHierarchy;

        // One fixed step: forces, gravity and drag into velocity, velocity into the transform.
        internal void Step(float dt)
        {
            if (!Dynamic) { force = torque = dv = dw = Vector3.zero; return; }
            var v = velocity + dv + (force / mass + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
            var w = angularVelocity + dw + InvInertia(torque) * dt;
            force = torque = dv = dw = Vector3.zero;
            v *= Mathf.Clamp01(1 - drag * dt);
            w *= Mathf.Clamp01(1 - angularDrag * dt);
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            var f = constraints;
            if ((f & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((f & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((f & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            if ((f & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0;
            if ((f & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0;
            if ((f & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0;
            velocity = v; angularVelocity = w;
            float angle = w.magnitude * dt;
            if (angle > 1e-9f)
            {
                var before = worldCenterOfMass;
                transform.rotation = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w / w.magnitude) * transform.rotation;
                transform.position += before - worldCenterOfMass;
            }
            transform.position += v * dt;
        }
        internal void Settle() => sleeping = !Dynamic || 0.5f * (velocity.sqrMagnitude + angularVelocity.sqrMagnitude) < 0.005f;
        internal void Shift(Vector3 d) { transform.position += d; }
    }

    public class Joint : Component
    {
        public Joint() { PhysicsWorld.Hook(); PhysicsWorld.joints.Add(this); }
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public Vector3 currentForce { get; private set; }
        public Vector3 currentTorque { get; private set; }
        internal virtual bool Locks(int axis) => false;
        [NonSerialized] bool configured;
        internal void Configure()
        {
            var a = GetComponent<Rigidbody>(); var b = connectedBody;
            if (configured || !a) return;
            configured = true;
            var pa = a.transform.position + a.transform.rotation * anchor;
            if (autoConfigureConnectedAnchor) connectedAnchor = b ? Quaternion.Inverse(b.transform.rotation) * (pa - b.transform.position) : pa;
        }

        // Locked linear axes: pull both anchors together and share the velocity along them (mass weighted).
        internal void Solve(float dt)
        {
            currentForce = currentTorque = Vector3.zero;
            var a = GetComponent<Rigidbody>(); var b = connectedBody;
            if (!a || gameObject.asset || !gameObject.activeInHierarchy) return;
            Configure();
            var pa = a.transform.position + a.transform.rotation * anchor;
            var pb = b ? b.transform.position + b.transform.rotation * connectedAnchor : connectedAnchor;
            float wa = a.Dynamic ? 1 / a.mass : 0, wb = b && b.Dynamic ? 1 / b.mass : 0;
            if (wa + wb <= 0) return;
            var r = a.transform.rotation; var ir = Quaternion.Inverse(r);
            Vector3 Mask(Vector3 v) { var l = ir * v; return r * new Vector3(Locks(0) ? l.x : 0, Locks(1) ? l.y : 0, Locks(2) ? l.z : 0); }
            var err = Mask(pb - pa);
            var vrel = Mask((b ? b.GetPointVelocity(pb) : Vector3.zero) - a.GetPointVelocity(pa));
            var impulse = vrel / (wa + wb);
            a.Shift(err * (wa / (wa + wb))); a.velocity += impulse * wa;
            if (b && wb > 0) { b.Shift(-err * (wb / (wa + wb))); b.velocity -= impulse * wb; }
            currentForce = (impulse + err / (wa + wb) / dt) / dt;
        }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        internal override bool Locks(int axis) => (axis == 0 ? xMotion : axis == 1 ? yMotion : zMotion) != ConfigurableJointMotion.Free;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool autoSimulation { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static void Simulate(float step) => PhysicsWorld.Step(step);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(origin, direction, maxDistance, 0, layerMask, queryTriggerInteraction, null, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(origin, direction, maxDistance, 0, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(ray.origin, ray.direction, maxDistance, 0, layerMask, queryTriggerInteraction, null, out _);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(ray.origin, ray.direction, maxDistance, 0, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.CastAll(origin, direction, maxDistance, 0, layerMask, queryTriggerInteraction).ToArray();
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(start, end - start, (end - start).magnitude, 0, layerMask, queryTriggerInteraction, null, out _);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(start, end - start, (end - start).magnitude, 0, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, null, out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(ray.origin, ray.direction, maxDistance, radius, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var q = Box.Of(center, halfExtents, orientation);
            return PhysicsWorld.Overlap(q.Aabb, c => Box.Overlap(q, c.Shape, out _, out _), layerMask, queryTriggerInteraction, false).ToArray();
        }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var q = Box.Of(center, halfExtents, orientation);
            return PhysicsWorld.Overlap(q.Aabb, c => Box.Overlap(q, c.Shape, out _, out _), layerMask, queryTriggerInteraction, true).Count > 0;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Overlap(new Bounds(position, Vector3.one * 2 * radius), c => c.Shape.Sphere(position, radius), layerMask, queryTriggerInteraction, true).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var b = new Bounds(start, Vector3.one * 2 * radius); b.Encapsulate(new Bounds(end, Vector3.one * 2 * radius));
            int n = Mathf.Clamp(Mathf.CeilToInt((end - start).magnitude / Math.Max(radius, 1e-3f)) + 1, 2, 16);
            return PhysicsWorld.Overlap(b, c =>
            {
                var s = c.Shape;
                for (int i = 0; i < n; i++) if (s.Sphere(Vector3.Lerp(start, end, i / (n - 1f)), radius)) return true;
                return false;
            }, layerMask, queryTriggerInteraction, true).Count > 0;
        }
    }

    // The world: registries, the fixed step (wheels, integration, joints, contacts, trigger/collision messages), queries.
    internal static class PhysicsWorld
    {
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<WheelCollider> wheels = new List<WheelCollider>();
        internal static readonly List<Joint> joints = new List<Joint>();
        internal static int steps;
        static HashSet<(Collider, Collider)> triggerPairs = new HashSet<(Collider, Collider)>(), contactPairs = new HashSet<(Collider, Collider)>();

        static readonly Action<float> onFixed = dt => { if (Physics.autoSimulation) Step(dt); };
        // EngineHost.Reset drops subscribers, so every new physics component re-subscribes (remove first: no duplicates).
        internal static void Hook() { EngineHost.FixedStep -= onFixed; EngineHost.FixedStep += onFixed; }

        static void Prune()
        {
            colliders.RemoveAll(c => !c); bodies.RemoveAll(b => !b); wheels.RemoveAll(w => !w); joints.RemoveAll(j => !j);
        }
        internal static List<Collider> Live()
        {
            Prune();
            return colliders.FindAll(c => c.Live);
        }
        internal static int WheelCount(Rigidbody body)
        {
            int n = 0;
            foreach (var w in wheels) if (w && w.isGrounded && w.attachedRigidbody == body) n++;
            return n;
        }
        static bool Passes(Collider c, int mask, QueryTriggerInteraction q)
            => (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        internal static List<RaycastHit> CastAll(Vector3 origin, Vector3 dir, float maxDistance, float radius, int mask, QueryTriggerInteraction q, Rigidbody ignore = null)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            dir = dir.normalized;
            foreach (var c in Live())
            {
                if (!Passes(c, mask, q) || (ignore != null && c.attachedRigidbody == ignore)) continue;
                var s = c.Shape;
                if (s.Ray(origin, dir, radius, out var t, out var n) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = t, normal = n, point = radius > 0 ? s.Closest(origin + dir * t) : origin + dir * t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        internal static bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float radius, int mask, QueryTriggerInteraction q, Rigidbody ignore, out RaycastHit hit)
        {
            var all = CastAll(origin, dir, maxDistance, radius, mask, q, ignore);
            hit = all.Count > 0 ? all[0] : default;
            return all.Count > 0;
        }
        internal static List<Collider> Overlap(Bounds area, Func<Collider, bool> test, int mask, QueryTriggerInteraction q, bool firstOnly)
        {
            var found = new List<Collider>();
            foreach (var c in Live())
                if (Passes(c, mask, q) && c.bounds.Intersects(area) && test(c)) { found.Add(c); if (firstOnly) break; }
            return found;
        }

        class Item { public Collider c; public Box box; public Bounds aabb; public Rigidbody rb; }
        class Group { public List<Item> items = new List<Item>(); public Bounds aabb; }

        internal static void Step(float dt)
        {
            if (dt <= 0) return;
            steps++;
            Prune();
            foreach (var w in wheels.ToArray()) w.Drive(dt);
            foreach (var j in joints.ToArray()) j.Configure();
            foreach (var b in bodies.ToArray()) b.Step(dt);
            var noContact = new HashSet<(Rigidbody, Rigidbody)>();
            foreach (var j in joints.ToArray())
            {
                j.Solve(dt);
                var a = j.GetComponent<Rigidbody>();
                if (!j.enableCollision && a && j.connectedBody) { noContact.Add((a, j.connectedBody)); noContact.Add((j.connectedBody, a)); }
            }
            Contacts(noContact);
            foreach (var b in bodies.ToArray()) if (b) b.Settle();
        }

        static bool Detects(Collider c, Rigidbody rb) => (rb == null || rb.detectCollisions) && !(c is CharacterController cc && !cc.detectCollisions);

        // Broad phase by body: each moving body (or character controller) is tested against static colliders and the other bodies.
        static void Contacts(HashSet<(Rigidbody, Rigidbody)> noContact)
        {
            var groups = new Dictionary<object, Group>(); var statics = new List<Item>();
            foreach (var c in colliders.FindAll(c => c.Live))
            {
                var rb = c.attachedRigidbody;
                if (!Detects(c, rb)) continue;
                var box = c.Shape; var it = new Item { c = c, box = box, aabb = box.Aabb, rb = rb };
                object key = rb != null ? rb : c is CharacterController ? c : null;
                if (key == null) { statics.Add(it); continue; }
                if (!groups.TryGetValue(key, out var g)) groups[key] = g = new Group { aabb = it.aabb };
                g.items.Add(it); g.aabb.Encapsulate(it.aabb);
            }
            var movers = new List<Group>(groups.Values);
            var triggers = new HashSet<(Collider, Collider)>(); var contacts = new HashSet<(Collider, Collider)>();
            var relVel = new Dictionary<(Collider, Collider), Vector3>();
            void Pair(Item A, Item B)
            {
                if (!A.aabb.Intersects(B.aabb) || !Box.Overlap(A.box, B.box, out var push, out var depth)) return;
                var key = Key(A.c, B.c);
                if (A.c.isTrigger || B.c.isTrigger) { triggers.Add(key); return; }
                bool da = A.rb && A.rb.Dynamic, db = B.rb && B.rb.Dynamic;
                if (!da && !db || (A.rb && B.rb && noContact.Contains((A.rb, B.rb)))) return;
                contacts.Add(key);
                Vector3 va = A.rb ? A.rb.velocity : Vector3.zero, vb = B.rb ? B.rb.velocity : Vector3.zero;
                relVel[key] = key.Item1 == A.c ? va - vb : vb - va;
                float wa = da ? 1 / A.rb.mass : 0, wb = db ? 1 / B.rb.mass : 0, sum = wa + wb;
                if (da) Resolve(A.rb, push * (depth * wa / sum), groups);
                if (db) Resolve(B.rb, -push * (depth * wb / sum), groups);
                float vn = Vector3.Dot(va - vb, push);
                if (vn >= 0) return;
                var jn = -vn / sum;
                var vt = (va - vb) - push * vn;
                var jt = vt.magnitude > 1e-6f ? -vt.normalized * Math.Min(vt.magnitude / sum, 0.6f * jn) : Vector3.zero;
                if (da) A.rb.velocity += (push * jn + jt) * wa;
                if (db) B.rb.velocity -= (push * jn + jt) * wb;
            }
            for (int g = 0; g < movers.Count; g++)
            {
                var G = movers[g];
                foreach (var s in statics) if (s.aabb.Intersects(G.aabb)) foreach (var a in G.items) Pair(a, s);
                for (int h = g + 1; h < movers.Count; h++)
                    if (movers[h].aabb.Intersects(G.aabb)) foreach (var a in G.items) foreach (var b in movers[h].items) Pair(a, b);
            }
            Messages(triggers, triggerPairs, "OnTrigger", k => (k.Item2, k.Item1));
            Messages(contacts, contactPairs, "OnCollision", k =>
            {
                relVel.TryGetValue(k, out var rv);
                return (new Collision { collider = k.Item2, rigidbody = k.Item2 ? k.Item2.attachedRigidbody : null, relativeVelocity = rv },
                        new Collision { collider = k.Item1, rigidbody = k.Item1 ? k.Item1.attachedRigidbody : null, relativeVelocity = -rv });
            });
            triggerPairs = triggers; contactPairs = contacts;
        }

        static void Resolve(Rigidbody rb, Vector3 d, Dictionary<object, Group> groups)
        {
            rb.Shift(d);
            if (groups.TryGetValue(rb, out var g)) foreach (var it in g.items) { it.box.c += d; it.aabb.center += d; }
        }

        static (Collider, Collider) Key(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        // Enter/Stay for current pairs, Exit for pairs gone; each side gets the other side's argument.
        static void Messages(HashSet<(Collider, Collider)> now, HashSet<(Collider, Collider)> before, string prefix, Func<(Collider, Collider), (object, object)> args)
        {
            foreach (var k in now) Send(k, prefix + (before.Contains(k) ? "Stay" : "Enter"), args(k));
            foreach (var k in before) if (!now.Contains(k) && k.Item1 && k.Item2) Send(k, prefix + "Exit", args(k));
        }
        static void Send((Collider, Collider) k, string msg, (object, object) a)
        {
            Deliver(k.Item1, msg, a.Item1);
            Deliver(k.Item2, msg, a.Item2);
        }
        static void Deliver(Collider self, string msg, object arg)
        {
            if (!self) return;
            self.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
            var rb = self.attachedRigidbody;
            if (rb && rb.gameObject != self.gameObject) rb.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
