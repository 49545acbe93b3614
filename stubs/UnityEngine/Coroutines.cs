// Stand-in for Unity's coroutine types (Coroutine, YieldInstruction, WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, CustomYieldInstruction), written for this
// project, with the scheduler that runs them the way Unity does: the first step at once
// inside StartCoroutine, later steps at the points of the frame that FrameLoop calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Unity runs a CustomYieldInstruction as a nested enumerator that yields null while
    // keepWaiting is true, so it is checked once a frame, after Update.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;

        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        // The clock starts on the first check, that is when the coroutine yields it, and the
        // instruction can be yielded again afterwards.
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset()
        {
            m_WaitUntilTime = -1f;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private enum Wait
        {
            None,
            NextFrame,
            Seconds,
            EndOfFrame,
            Nested,
            Done,
        }

        // Every coroutine that has not ended, nested ones included, in start order.
        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        private readonly MonoBehaviour m_Owner;
        private readonly IEnumerator m_Routine;
        // For a nested enumerator (yield return someEnumerator): the coroutine waiting on it.
        private readonly Coroutine m_Parent;
        private Coroutine m_Nested;
        private Wait m_Wait = Wait.None;
        private int m_ResumeFrame;
        private double m_ResumeTime;
        private bool m_Stepping;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, Coroutine parent)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Parent = parent;
            s_Running.Add(this);
            owner.AddCoroutine(this);
        }

        internal MonoBehaviour Owner
        {
            get { return m_Owner; }
        }

        internal bool IsDone
        {
            get { return m_Wait == Wait.Done; }
        }

        // Runs the routine until it yields something to wait for, or ends.
        internal void Step()
        {
            m_Stepping = true;
            try
            {
                while (true)
                {
                    object current;
                    try
                    {
                        if (!m_Routine.MoveNext())
                        {
                            End(false);
                            return;
                        }
                        current = m_Routine.Current;
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        End(true);
                        return;
                    }
                    // The routine may have stopped itself (StopCoroutine, deactivation) in that step.
                    if (IsDone) return;
                    if (!Await(current)) return;
                }
            }
            finally
            {
                m_Stepping = false;
            }
        }

        // Sets up the wait for what the routine yielded; true when it can go on at once.
        private bool Await(object current)
        {
            switch (current)
            {
                case null:
                    WaitFrames(Wait.NextFrame);
                    return false;
                case WaitForSeconds seconds:
                    WaitFrames(Wait.Seconds);
                    m_ResumeTime = Time.timeAsDouble + seconds.m_Seconds;
                    return false;
                case WaitForEndOfFrame _:
                    m_Wait = Wait.EndOfFrame;
                    // Yielded before this frame's end-of-frame point: later in this same frame.
                    m_ResumeFrame = FrameLoop.InFrame && !FrameLoop.PastEndOfFrame ? Time.frameCount : Time.frameCount + 1;
                    return false;
                case IEnumerator nested:
                    // A nested routine starts at once and runs to its end before this one goes on.
                    var child = new Coroutine(m_Owner, nested, this);
                    m_Nested = child;
                    m_Wait = Wait.Nested;
                    child.Step();
                    if (IsDone) return false;
                    if (!child.IsDone) return false;
                    m_Nested = null;
                    m_Wait = Wait.None;
                    return true;
                default:
                    // Anything else (a number, an unknown instruction) waits one frame, as in Unity.
                    WaitFrames(Wait.NextFrame);
                    return false;
            }
        }

        private void WaitFrames(Wait wait)
        {
            m_Wait = wait;
            m_ResumeFrame = Time.frameCount + 1;
        }

        // Ends this coroutine (finished, failed or stopped) with its nested routine. A failure
        // inside a nested routine ends the whole chain, as it does in Unity, where the nested
        // routine is part of the same coroutine.
        internal void End(bool failed)
        {
            if (IsDone) return;
            m_Wait = Wait.Done;
            s_Running.Remove(this);
            m_Owner.RemoveCoroutine(this);

            var nested = m_Nested;
            m_Nested = null;
            if (nested != null) nested.End(false);

            var parent = m_Parent;
            if (parent != null && !parent.IsDone && parent.m_Nested == this)
            {
                if (failed)
                {
                    parent.End(true);
                }
                else
                {
                    parent.m_Nested = null;
                    parent.m_Wait = Wait.None;
                    if (!parent.m_Stepping) parent.Step();
                }
            }
        }

        // The frame loop's point after Update: routines waiting on null or on seconds go on.
        // CustomYieldInstructions are nested routines yielding null, so they are checked here too.
        internal static void RunAfterUpdate()
        {
            foreach (var c in s_Running.ToArray())
            {
                if (c.IsDone || Time.frameCount < c.m_ResumeFrame) continue;
                if (c.m_Wait == Wait.NextFrame || (c.m_Wait == Wait.Seconds && Time.timeAsDouble >= c.m_ResumeTime))
                {
                    c.m_Wait = Wait.None;
                    c.Step();
                }
            }
        }

        // The frame loop's end-of-frame point.
        internal static void RunEndOfFrame()
        {
            foreach (var c in s_Running.ToArray())
            {
                if (c.IsDone || c.m_Wait != Wait.EndOfFrame || Time.frameCount < c.m_ResumeFrame) continue;
                c.m_Wait = Wait.None;
                c.Step();
            }
        }
    }
}
