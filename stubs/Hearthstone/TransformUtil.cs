// Stand-in for the Hearthstone client's TransformUtil and Anchor (Blizzard.T5.Core.Utils),
// written for this project: placing an object so that a point of its renderers' box lands on a
// point of another object's box, in the X-Z plane that the UI lies in.
using UnityEngine;

namespace Blizzard.T5.Core.Utils
{
    public enum Anchor
    {
        TOP_XZ,
        CENTER_XZ,
        BOTTOM_XZ,
    }

    public static class TransformUtil
    {
        /// <summary>Moves self so that its selfPoint meets relative's relativePoint (and stands
        /// at relative's height).</summary>
        public static void SetPoint(GameObject self, Anchor selfPoint, GameObject relative, Anchor relativePoint)
        {
            if (self == null || relative == null) return;
            var from = Point(Box(self), selfPoint);
            var to = Point(Box(relative), relativePoint);
            var move = to - from;
            move.y = relative.transform.position.y - self.transform.position.y;
            self.transform.position += move;
        }

        // The renderers' world box; an object without renderers is a point where it stands.
        private static Bounds Box(GameObject go)
        {
            var bounds = new Bounds(go.transform.position, Vector3.zero);
            var first = true;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (first) bounds = r.bounds; else bounds.Encapsulate(r.bounds);
                first = false;
            }
            return bounds;
        }

        private static Vector3 Point(Bounds b, Anchor anchor)
        {
            float z = anchor == Anchor.TOP_XZ ? b.max.z : anchor == Anchor.BOTTOM_XZ ? b.min.z : b.center.z;
            return new Vector3(b.center.x, b.center.y, z);
        }
    }
}
