// Stand-in for the Hearthstone client's TransformUtil and Anchor (Blizzard.T5.Core.Utils),
// written for this project: placing an object so that a point of its renderers' box lands on a
// point of another object's box, in the X-Z plane that the UI lies in.
using UnityEngine;

namespace Blizzard.T5.Core.Utils
{
    public enum Anchor
    {
        TOP_LEFT_XZ,
        TOP_XZ,
        TOP_RIGHT_XZ,
        LEFT_XZ,
        CENTER_XZ,
        RIGHT_XZ,
        BOTTOM_LEFT_XZ,
        BOTTOM_XZ,
        BOTTOM_RIGHT_XZ,
    }

    public static class TransformUtil
    {
        /// <summary>Moves self so that its selfPoint meets relative's relativePoint (and stands
        /// at relative's height).</summary>
        public static void SetPoint(GameObject self, Anchor selfPoint, GameObject relative, Anchor relativePoint)
        {
            SetPoint(self, selfPoint, relative, relativePoint, Vector3.zero);
        }

        public static void SetPoint(GameObject self, Anchor selfPoint, GameObject relative, Anchor relativePoint, Vector3 offset)
        {
            if (self == null || relative == null) return;
            var from = Point(Box(self), selfPoint);
            var to = Point(Box(relative), relativePoint);
            var move = to - from;
            move.y = relative.transform.position.y - self.transform.position.y;
            self.transform.position += move + offset;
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
            float x = b.center.x, z = b.center.z;
            switch (anchor)
            {
                case Anchor.TOP_LEFT_XZ: case Anchor.LEFT_XZ: case Anchor.BOTTOM_LEFT_XZ: x = b.min.x; break;
                case Anchor.TOP_RIGHT_XZ: case Anchor.RIGHT_XZ: case Anchor.BOTTOM_RIGHT_XZ: x = b.max.x; break;
            }
            switch (anchor)
            {
                case Anchor.TOP_LEFT_XZ: case Anchor.TOP_XZ: case Anchor.TOP_RIGHT_XZ: z = b.max.z; break;
                case Anchor.BOTTOM_LEFT_XZ: case Anchor.BOTTOM_XZ: case Anchor.BOTTOM_RIGHT_XZ: z = b.min.z; break;
            }
            return new Vector3(x, b.center.y, z);
        }
    }
}
