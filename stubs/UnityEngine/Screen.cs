// Stand-in for Unity's Screen, written for this project: the size of the game's window, set by
// the host through FrameLoop.SetScreen (1920x1080 until then).
namespace UnityEngine
{
    public static class Screen
    {
        internal const int DefaultWidth = 1920;
        internal const int DefaultHeight = 1080;

        public static int width { get; private set; } = DefaultWidth;
        public static int height { get; private set; } = DefaultHeight;

        internal static void Set(int w, int h)
        {
            width = w;
            height = h;
        }
    }
}
