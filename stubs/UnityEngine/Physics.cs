// Stand-in for Unity's physics (UnityEngine): axis-aligned box colliders, layers and masks,
// OverlapBox and Linecast. A BoxCollider's box is its center and size scaled by its transform.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var scale = transform.lossyScale;
                var s = Vector3.Scale(size, scale);
                return new Bounds(transform.position + Vector3.Scale(center, scale), new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    public class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Transform transform => collider.transform;
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject" };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        /// <summary>
        /// Layer names come from a fixed table here, not from the project's settings as in Unity.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "MapHazards" ? 21 : System.Array.IndexOf(names, layerName);
    }

    public static class Physics
    {
        static IEnumerable<Collider> Query(int layerMask, QueryTriggerInteraction triggers) =>
            World.objects.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0).SelectMany(g => g.components).OfType<Collider>()
                .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // orientation is ignored here; Unity tests a box turned by it.
            var box = new Bounds(center, halfExtents * 2);
            return Query(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        /// <summary>The nearest collider the segment enters; one it starts inside is not hit.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float best = float.MaxValue;
            var d = end - start;
            foreach (var collider in Query(layerMask, queryTriggerInteraction))
            {
                var b = collider.bounds;
                float enter = 0, exit = 1;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float s = start[axis], v = d[axis], lo = b.min[axis], hi = b.max[axis];
                    if (v == 0) { if (s < lo || s > hi) exit = -1; continue; }
                    float t1 = (lo - s) / v, t2 = (hi - s) / v;
                    enter = System.Math.Max(enter, System.Math.Min(t1, t2));
                    exit = System.Math.Min(exit, System.Math.Max(t1, t2));
                }
                if (enter > exit || b.Contains(start) || enter >= best) continue;
                best = enter;
                hitInfo = new RaycastHit { collider = collider, point = start + d * enter };
            }
            return hitInfo.collider != null;
        }
    }
}
