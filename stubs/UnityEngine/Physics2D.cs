// Stand-in for the Unity engine (2D physics): bodies move by their velocity; overlapping boxes send
// OnTriggerEnter2D once per entry and OnCollisionStay2D every step. No gravity, rotation or solving.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;

        public Rigidbody2D attachedRigidbody => gameObject.GetComponentInParent<Rigidbody2D>();
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
    }

    public class Collision2D
    {
        internal Collision2D(Collider2D other, Collider2D self, Rigidbody2D otherBody, Rigidbody2D selfBody)
        {
            collider = other;
            otherCollider = self;
            rigidbody = otherBody;
            otherRigidbody = selfBody;
        }

        public Collider2D collider { get; }
        public Collider2D otherCollider { get; }
        public Rigidbody2D rigidbody { get; }
        public Rigidbody2D otherRigidbody { get; }
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
    }

    public static class Physics2D
    {
        static readonly HashSet<int> s_Ignored = new HashSet<int>();
        static HashSet<long> s_Touching = new HashSet<long>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            foreach (var key in new[] { layer1 * 32 + layer2, layer2 * 32 + layer1 })
            {
                if (ignore)
                {
                    s_Ignored.Add(key);
                }
                else
                {
                    s_Ignored.Remove(key);
                }
            }
        }

        internal static void Reset()
        {
            s_Ignored.Clear();
            s_Touching.Clear();
        }

        internal static void Step()
        {
            float dt = Time.deltaTime;
            foreach (var body in EngineHost.s_Bodies.ToArray())
            {
                if (!body.m_Destroyed && body.gameObject.activeInHierarchy)
                {
                    body.transform.position += (Vector3)(body.velocity * dt);
                }
            }
            var boxes = new List<(BoxCollider2D c, Rigidbody2D body, Vector2 min, Vector2 max)>();
            foreach (var b in EngineHost.Live())
            {
                if (b is BoxCollider2D box && box.m_OnEnabled)
                {
                    Vector2 centre = (Vector2)box.transform.position + box.offset, half = box.size / 2f;
                    boxes.Add((box, box.attachedRigidbody, centre - half, centre + half));
                }
            }
            var touching = new HashSet<long>();
            for (int i = 0; i < boxes.Count; i++)
            {
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    var a = boxes[i];
                    var b = boxes[j];
                    // Pairs without a rigidbody on either side, and pairs on one shared body, are
                    // skipped before the overlap test; every other overlapping pair is reported,
                    // whatever the kind of body.
                    if ((a.body == null && b.body == null) || (a.body != null && ReferenceEquals(a.body, b.body))
                        || s_Ignored.Contains(a.c.gameObject.layer * 32 + b.c.gameObject.layer)
                        || a.min.x >= b.max.x || b.min.x >= a.max.x || a.min.y >= b.max.y || b.min.y >= a.max.y
                        || a.c.m_Destroyed || b.c.m_Destroyed)
                    {
                        continue;
                    }
                    if (a.c.isTrigger || b.c.isTrigger)
                    {
                        long key = ((long)Math.Min(a.c.m_Id, b.c.m_Id) << 32) | (uint)Math.Max(a.c.m_Id, b.c.m_Id);
                        touching.Add(key);
                        if (!s_Touching.Contains(key))
                        {
                            Notify(a.c, a.body, "OnTriggerEnter2D", b.c);
                            Notify(b.c, b.body, "OnTriggerEnter2D", a.c);
                        }
                    }
                    else
                    {
                        // Only a stay message is sent for solid contacts, and nothing when a pair
                        // separates; Unity also sends OnCollisionEnter2D, OnCollisionExit2D,
                        // OnTriggerStay2D and OnTriggerExit2D, none of which this stub ever sends.
                        Notify(a.c, a.body, "OnCollisionStay2D", new Collision2D(b.c, a.c, b.body, a.body));
                        Notify(b.c, b.body, "OnCollisionStay2D", new Collision2D(a.c, b.c, a.body, b.body));
                    }
                }
            }
            s_Touching = touching;
        }

        // To the behaviours on the collider's object and on its body's object.
        static void Notify(Collider2D c, Rigidbody2D body, string message, object arg)
        {
            if (c.m_Destroyed)
            {
                return;
            }
            EngineHost.SendTo(c.gameObject, message, arg);
            if (body != null && !ReferenceEquals(body.gameObject, c.gameObject))
            {
                EngineHost.SendTo(body.gameObject, message, arg);
            }
        }
    }
}
