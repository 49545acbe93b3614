// Stand-in for Unity's Camera, written for this project: nothing renders, but the projection is
// real (perspective or orthographic, from the camera's transform, its clip planes and the screen's
// aspect), so the conversions between world, screen and viewport points give Unity's answers.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float? m_Aspect;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;

        // Width over height of the screen unless set; ResetAspect goes back to the screen's.
        public float aspect
        {
            get { return m_Aspect ?? (Screen.height > 0 ? (float)Screen.width / Screen.height : 1f); }
            set { m_Aspect = value; }
        }

        public void ResetAspect()
        {
            m_Aspect = null;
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

        public static int allCamerasCount
        {
            get { return allCameras.Length; }
        }

        // The first enabled camera tagged (or, failing a tag, named) MainCamera, else the first one.
        public static Camera main
        {
            get
            {
                var cameras = FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
                return cameras.FirstOrDefault(c => c.CompareTag("MainCamera"))
                    ?? cameras.FirstOrDefault(c => c.name == "MainCamera")
                    ?? cameras.FirstOrDefault();
            }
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

        // Half the size of the view at the given depth, in world units.
        private Vector2 HalfExtentAt(float depth)
        {
            float halfHeight = orthographic
                ? orthographicSize
                : depth * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector2(halfHeight * aspect, halfHeight);
        }

        // Viewport (0..1 across the screen, z = depth) to and from world points.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = ToView(position);
            var half = HalfExtentAt(v.z);
            float x = half.x != 0f ? v.x / half.x : 0f;
            float y = half.y != 0f ? v.y / half.y : 0f;
            return new Vector3((x + 1f) * 0.5f, (y + 1f) * 0.5f, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var half = HalfExtentAt(position.z);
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

        // From the near plane, through the pixel: away from the eye in perspective, straight
        // ahead in orthographic.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var origin = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            var direction = orthographic ? transform.forward : origin - transform.position;
            return new Ray(origin, direction.normalized);
        }
    }
}
