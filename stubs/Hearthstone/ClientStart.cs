// Not a client class: the stand-in's own start, written for this project. It makes the
// client's lasting objects (scene manager, dialog manager, status line) as the game does
// when it boots, and enters the hub.
using UnityEngine;

public static class ClientStart
{
    public static void Boot()
    {
        var root = new GameObject("Hearthstone");
        Object.DontDestroyOnLoad(root);
        root.AddComponent<SceneMgr>();
        root.AddComponent<DialogManager>();
        root.AddComponent<UIStatus>();
        root.AddComponent<Network>();
        SceneMgr.Get().SetNextMode(SceneMgr.Mode.HUB);
    }
}
