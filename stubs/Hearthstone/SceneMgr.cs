// Stand-in for the Hearthstone client's scene manager, written for this project: it holds
// the scene mode; a change of mode takes one frame of transition, as loading a scene does.
// Leaving a mode unloads what its scene made; entering BACON loads the Battlegrounds lobby
// (BaconDisplay).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class SceneMgr : MonoBehaviour
{
    public enum Mode { INVALID, STARTUP, LOGIN, HUB, GAMEPLAY, COLLECTIONMANAGER, TOURNAMENT, BACON, FATAL_ERROR }

    private static SceneMgr s_instance;
    private Mode m_mode = Mode.STARTUP;
    private Mode m_nextMode = Mode.INVALID;
    // What the current mode's scene made; unloaded when the mode is left.
    private readonly List<GameObject> m_sceneObjects = new List<GameObject>();

    /// <summary>Raised once a new mode has been entered.</summary>
    public event Action<Mode> ModeEntered;

    public static SceneMgr Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    public Mode GetMode() => m_mode;

    public bool IsTransitioning() => m_nextMode != Mode.INVALID;

    public void SetNextMode(Mode mode)
    {
        m_nextMode = mode;
    }

    /// <summary>An object that belongs to the current mode's scene: it goes when the mode is
    /// left.</summary>
    public void AddSceneObject(GameObject go)
    {
        if (go != null) m_sceneObjects.Add(go);
    }

    private void Update()
    {
        if (m_nextMode == Mode.INVALID) return;
        var next = m_nextMode;
        m_nextMode = Mode.INVALID;
        // The old scene is unloaded before the new one loads, as a scene load does.
        foreach (var go in m_sceneObjects)
        {
            if (go != null) DestroyImmediate(go);
        }
        m_sceneObjects.Clear();
        m_mode = next;
        if (m_mode == Mode.BACON) AddSceneObject(BaconDisplay.Load());
        ModeEntered?.Invoke(m_mode);
    }
}
