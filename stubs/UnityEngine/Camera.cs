// Stand-in for Unity's Camera, written for this project: nothing renders, but the projection is
// real (orthographic, as every camera here is, from the camera's transform, its size and the
// screen's aspect), so the conversions between world, screen and viewport points give Unity's answers.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;

        // Width over height of the screen.
        public float aspect
        {
            get { return Screen.height > 0 ? (float)Screen.width / Screen.height : 1f; }
        }

        // Every camera renders to the whole screen here.
        public int pixelWidth
        {
            get { return Screen.width; }
        }

        public int pixelHeight
        {
            get { return Screen.height; }
        }

        // The enabled cameras on active objects, in rendering order (by depth).
        public static Camera[] allCameras
        {
            get { return FindObjectsOfType<Camera>().Where(c => c.enabled).OrderBy(c => c.depth).ToArray(); }
        }

        // ---- Projection ----

        // World to the camera's own frame: x right, y up, z forward (depth), without the
        // transform's scale, which does not affect a camera.
        private Vector3 ToView(Vector3 world)
        {
            return Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse.MultiplyPoint3x4(world);
        }

        private Vector3 FromView(Vector3 view)
        {
            return Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).MultiplyPoint3x4(view);
        }

        // Half the size of the view, in world units: the same at every depth, as the view is orthographic.
        private Vector2 HalfExtent()
        {
            return new Vector2(orthographicSize * aspect, orthographicSize);
        }

        // Viewport (0..1 across the screen, z = depth) to and from world points.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = ToView(position);
            var half = HalfExtent();
            float x = half.x != 0f ? v.x / half.x : 0f;
            float y = half.y != 0f ? v.y / half.y : 0f;
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var half = HalfExtent();
            return FromView(new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z));
        }

        // Screen pixels, origin at the bottom left; z is the depth in world units in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var vp = WorldToViewportPoint(position);
            return new Vector3(vp.x * pixelWidth, vp.y * pixelHeight, vp.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
        }

        // From the near plane, through the pixel, straight ahead.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var origin = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(origin, transform.forward.normalized);
        }
    }
}
