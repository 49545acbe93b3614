// Stand-in for the Hearthstone client's scene manager, written for this project: it holds
// the scene mode; a change of mode takes one frame of transition, as loading a scene does.
using System;
using UnityEngine;

public class SceneMgr : MonoBehaviour
{
    public enum Mode { INVALID, STARTUP, LOGIN, HUB, GAMEPLAY, COLLECTIONMANAGER, TOURNAMENT, BACON, FATAL_ERROR }

    private static SceneMgr s_instance;
    private Mode m_mode = Mode.STARTUP;
    private Mode m_nextMode = Mode.INVALID;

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

    private void Update()
    {
        if (m_nextMode == Mode.INVALID) return;
        m_mode = m_nextMode;
        m_nextMode = Mode.INVALID;
        ModeEntered?.Invoke(m_mode);
    }
}
