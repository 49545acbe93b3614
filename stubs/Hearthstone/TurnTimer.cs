// Stand-in for the Hearthstone client's turn timer (the rope) and mulligan timer, written for
// this project. A timer update gives the time the turn runs out; the rope lights once the time
// left falls to its cap, burns down to the end (a tick each second), then spins down. The
// countdowns read the real-time clock, as the game's do.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum TurnTimerState
{
    Idle,
    Countdown,
    RopeSlowingDown,
    RopeSpinDown,
    RopeWasCut,
}

public partial class TurnTimer : MonoBehaviour
{
    private static TurnTimer s_instance;

    /// <summary>The rope lights when this much time is left.</summary>
    public float m_RopeCapSeconds = 20f;

    private TurnTimerState m_state = TurnTimerState.Idle;
    private float m_countdownTimeoutSec;
    private float m_countdownEndTimestamp;
    private int m_lastTickSecondNumber;
    private Coroutine m_countdownAnimsWhenBelowCapCoroutine;

    public static TurnTimer Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public TurnTimerState GetCurrentTurnTimerState() => m_state;

    public bool IsRopeActive() => m_state == TurnTimerState.RopeSlowingDown || m_state == TurnTimerState.RopeSpinDown;

    public void OnTurnTimerUpdate(TurnTimerUpdate update)
    {
        if (m_countdownAnimsWhenBelowCapCoroutine != null)
        {
            StopCoroutine(m_countdownAnimsWhenBelowCapCoroutine);
            m_countdownAnimsWhenBelowCapCoroutine = null;
        }
        m_countdownEndTimestamp = update.EndTimestamp;
        m_countdownTimeoutSec = update.SecondsRemaining;
        if (!update.Show || update.SecondsRemaining <= 0f)
        {
            ChangeState(TurnTimerState.Idle);
            return;
        }
        if (update.SecondsRemaining > m_RopeCapSeconds)
        {
            ChangeState(TurnTimerState.Countdown);
            m_countdownAnimsWhenBelowCapCoroutine = StartCoroutine(StartCountdownAnimsWhenBelowCapCoroutine());
            return;
        }
        HandleTurnTimerUpdateAnims(update.SecondsRemaining);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ComputeCountdownRemainingSec()
    {
        return Mathf.Max(0f, m_countdownEndTimestamp - Time.realtimeSinceStartup);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator StartCountdownAnimsWhenBelowCapCoroutine()
    {
        while (ComputeCountdownRemainingSec() > m_RopeCapSeconds) yield return null;
        HandleTurnTimerUpdateAnims(Mathf.Min(ComputeCountdownRemainingSec(), m_RopeCapSeconds));
        m_countdownAnimsWhenBelowCapCoroutine = null;
    }

    private void HandleTurnTimerUpdateAnims(float secs)
    {
        m_countdownTimeoutSec = Mathf.Max(m_countdownTimeoutSec, secs);
        ChangeState(TurnTimerState.RopeSlowingDown);
        StartCountdownAnims();
        UpdateCountdownAnims(secs);
    }

    /// <summary>Lights the rope: it burns over the time left, ticking from there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartCountdownAnims()
    {
        m_lastTickSecondNumber = Mathf.CeilToInt(ComputeCountdownRemainingSec());
    }

    private void UpdateCountdownAnims(float secs)
    {
        int second = Mathf.CeilToInt(secs);
        if (second < m_lastTickSecondNumber) m_lastTickSecondNumber = second;
        if (secs <= 0f && m_state == TurnTimerState.RopeSlowingDown) ChangeState(TurnTimerState.RopeSpinDown);
    }

    private void ChangeState(TurnTimerState state)
    {
        if (state != m_state) System.Console.WriteLine($"game: turn timer {state}, {ComputeCountdownRemainingSec():0.0} s left");
        m_state = state;
    }

    private void Update()
    {
        if (m_state == TurnTimerState.RopeSlowingDown) UpdateCountdownAnims(ComputeCountdownRemainingSec());
    }
}

/// <summary>The mulligan's countdown.</summary>
public partial class MulliganTimer : MonoBehaviour
{
    private float m_endTimeStamp;

    public void SetEndTime(float endTimeStamp)
    {
        m_endTimeStamp = endTimeStamp;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ComputeCountdownRemainingSec()
    {
        return Mathf.Max(0f, m_endTimeStamp - Time.realtimeSinceStartup);
    }
}
