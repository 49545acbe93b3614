// Stand-in for Unity's Screen, written for this project: the size of the game's window, which is
// 1920x1080 here.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
