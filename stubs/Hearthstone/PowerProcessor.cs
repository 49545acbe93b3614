// Stand-in for the Hearthstone client's power processor (PowerProcessor, PowerQueue,
// PowerTaskList, PowerTask), written for this project. Arriving power history is cut into task
// lists: a block start opens a list (a child of the list open around it), a block end closes
// it, and the packets between are its tasks; a block that a child block interrupts goes on in
// a new list of the same block (its "next"). Closed lists wait in the power queue; the open
// ones stay on the previous stack until later history closes them. Packets that the game
// handles as they arrive (game creation, resets, new entities, real-time tag values) are handed
// to GameState at once; a reset that arrives while another is still pending is parked until
// that one is done. Each frame the next list starts when the game allows it; a list that opens
// a block plays through its spell controller, and the next waits until that has finished.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PegasusGame;

public partial class PowerTask
{
    private readonly Network.PowerHistory m_power;
    private bool m_completed;

    public PowerTask(Network.PowerHistory power)
    {
        m_power = power;
    }

    public Network.PowerHistory GetPower() => m_power;

    public bool IsCompleted() => m_completed;

    public void SetCompleted(bool complete)
    {
        m_completed = complete;
    }

    /// <summary>Applies the task's packet to the game and marks it done.</summary>
    public void DoTask()
    {
        if (m_completed) return;
        GameState.Get()?.ApplyPower(m_power);
        m_completed = true;
    }
}

public partial class PowerTaskList
{
    private static int s_nextId = 1;

    private readonly int m_id;
    private readonly List<PowerTask> m_tasks = new List<PowerTask>();
    private Network.HistBlockStart m_blockStart;
    private Network.HistBlockEnd m_blockEnd;
    private PowerTaskList m_parent;
    private PowerTaskList m_previous;
    private PowerTaskList m_next;

    public PowerTaskList()
    {
        m_id = s_nextId++;
    }

    public int GetId() => m_id;

    public List<PowerTask> GetTaskList() => m_tasks;

    public void AddTask(PowerTask task)
    {
        m_tasks.Add(task);
    }

    public bool IsEmpty() => m_tasks.Count == 0 && m_blockStart == null && m_blockEnd == null;

    /// <summary>The block start of the block this list is part of.</summary>
    public Network.HistBlockStart GetBlockStart() => GetOrigin().m_blockStart;

    public void SetBlockStart(Network.HistBlockStart start)
    {
        m_blockStart = start;
    }

    public void SetBlockEnd(Network.HistBlockEnd end)
    {
        m_blockEnd = end;
    }

    public HistoryBlock.Type GetBlockType() => GetBlockStart()?.BlockType ?? HistoryBlock.Type.INVALID;

    /// <summary>This list holds the block start itself.</summary>
    public bool IsStartOfBlock() => m_blockStart != null;

    /// <summary>The first list of its block (a loose list is its own origin).</summary>
    public bool IsOrigin() => m_previous == null;

    public PowerTaskList GetOrigin()
    {
        var list = this;
        while (list.m_previous != null) list = list.m_previous;
        return list;
    }

    public PowerTaskList GetParent() => GetOrigin().m_parent;

    public void SetParent(PowerTaskList parent)
    {
        m_parent = parent;
    }

    public PowerTaskList GetNext() => m_next;

    /// <summary>Makes next the list that goes on with this one's block.</summary>
    public void SetNext(PowerTaskList next)
    {
        m_next = next;
        if (next != null) next.m_previous = this;
    }

    public bool IsSubSpellTaskList() => false;

    public bool AreTasksComplete()
    {
        foreach (var task in m_tasks)
            if (!task.IsCompleted()) return false;
        return true;
    }

    public void DoAllTasks()
    {
        foreach (var task in m_tasks) task.DoTask();
    }

    public override string ToString() => $"[PowerTaskList {m_id} {GetBlockType()} tasks={m_tasks.Count}]";
}

/// <summary>The task lists waiting to play, in order; readable anywhere, as a list is.</summary>
public partial class PowerQueue
{
    private readonly List<PowerTaskList> m_lists = new List<PowerTaskList>();

    public int Count => m_lists.Count;

    public PowerTaskList this[int index] => m_lists[index];

    public void Enqueue(PowerTaskList list)
    {
        m_lists.Add(list);
    }

    public PowerTaskList Dequeue()
    {
        var list = m_lists[0];
        m_lists.RemoveAt(0);
        return list;
    }

    public PowerTaskList Peek() => m_lists[0];

    public void Clear()
    {
        m_lists.Clear();
    }
}

public partial class PowerProcessor
{
    /// <summary>A real-time task parked until the reset before it is done.</summary>
    private class DelayedRealTimeTask
    {
        public PowerTask m_powerTask;
    }

    private readonly PowerQueue m_powerQueue = new PowerQueue();
    /// <summary>The lists still open, innermost on top.</summary>
    private readonly Stack<PowerTaskList> m_previousStack = new Stack<PowerTaskList>();
    private readonly Stack<PowerTaskList> m_subSpellOriginStack = new Stack<PowerTaskList>();
    /// <summary>Lists held back until the history that brought them has been cut; one level,
    /// the game's top level.</summary>
    private readonly Stack<List<PowerTaskList>> m_deferredStack = new Stack<List<PowerTaskList>>();
    private readonly Queue<DelayedRealTimeTask> m_delayedRealTimeTasks = new Queue<DelayedRealTimeTask>();
    private PowerTaskList m_currentTaskList;
    private SpellController m_currentSpellController;
    private PowerTaskList m_looseList;

    public PowerProcessor()
    {
        m_deferredStack.Push(new List<PowerTaskList>());
    }

    public PowerQueue GetPowerQueue() => m_powerQueue;

    public PowerTaskList GetCurrentTaskList() => m_currentTaskList;

    public bool HasTaskLists() => m_powerQueue.Count > 0 || m_currentTaskList != null;

    /// <summary>Cuts newly arrived power history into task lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPowerHistory(List<Network.PowerHistory> powerList)
    {
        var gs = GameState.Get();
        for (int i = 0; i < powerList.Count; i++)
        {
            var power = powerList[i];
            if (power is Network.HistBlockStart start)
            {
                // The list open around this block is cut here; what follows the child block goes
                // on in a new list of the same block.
                CloseLooseList();
                PowerTaskList cont = null;
                if (m_previousStack.Count > 0)
                {
                    var open = m_previousStack.Pop();
                    cont = ContinueAfter(open);
                    m_previousStack.Push(cont);
                }
                var list = new PowerTaskList();
                list.SetBlockStart(start);
                list.SetParent(cont?.GetOrigin());
                m_previousStack.Push(list);
                continue;
            }
            if (power is Network.HistBlockEnd end)
            {
                if (m_previousStack.Count == 0) continue;
                var list = m_previousStack.Pop();
                list.SetBlockEnd(end);
                EnqueueTaskList(list);
                continue;
            }
            var task = new PowerTask(power);
            if (m_previousStack.Count > 0) m_previousStack.Peek().AddTask(task);
            else
            {
                if (m_looseList == null) m_looseList = new PowerTaskList();
                m_looseList.AddTask(task);
            }
            if (gs != null) DoRealTimeTask(gs, task);
        }
        CloseLooseList();
        // The open lists play what has arrived so far; their blocks go on in new lists.
        if (m_previousStack.Count > 0)
        {
            var open = new List<PowerTaskList>(m_previousStack);
            open.Reverse();
            m_previousStack.Clear();
            foreach (var list in open) m_previousStack.Push(ContinueAfter(list));
        }
        EnqueueDeferredTaskLists(false);
    }

    private void CloseLooseList()
    {
        if (m_looseList == null) return;
        EnqueueTaskList(m_looseList);
        m_looseList = null;
    }

    private void EnqueueTaskList(PowerTaskList list)
    {
        if (list.IsEmpty()) return;
        m_deferredStack.Peek().Add(list);
    }

    /// <summary>Cuts an open list where it stands: a list with nothing in it yet goes on as it is,
    /// otherwise it is closed and a new list of the same block takes over.</summary>
    private PowerTaskList ContinueAfter(PowerTaskList open)
    {
        if (open.GetTaskList().Count == 0 && !open.IsStartOfBlock()) return open;
        EnqueueTaskList(open);
        var next = new PowerTaskList();
        open.SetNext(next);
        return next;
    }

    /// <summary>The held-back lists (the game's top level) go into the power queue.</summary>
    private void EnqueueDeferredTaskLists(bool fromBlockEnd)
    {
        var lists = m_deferredStack.Peek();
        foreach (var list in lists) m_powerQueue.Enqueue(list);
        lists.Clear();
    }

    private void DoRealTimeTask(GameState gs, PowerTask task)
    {
        var power = task.GetPower();
        if (power is Network.HistTagChange change)
        {
            gs.GetEntity(change.Entity)?.OnRealTimeTagChanged(change);
            return;
        }
        if (power is Network.HistResetGame && (gs.IsResetGamePending() || m_delayedRealTimeTasks.Count > 0))
        {
            m_delayedRealTimeTasks.Enqueue(new DelayedRealTimeTask { m_powerTask = task });
            return;
        }
        gs.OnRealTimePower(task.GetPower());
    }

    /// <summary>Runs the parked real-time tasks in order, until one of them registers a reset
    /// that the rest must wait behind.</summary>
    public void FlushDelayedRealTimeTasks()
    {
        var gs = GameState.Get();
        if (gs == null) return;
        while (m_delayedRealTimeTasks.Count > 0 && !gs.IsResetGamePending())
        {
            var entry = m_delayedRealTimeTasks.Dequeue();
            if (!entry.m_powerTask.IsCompleted()) gs.OnRealTimePower(entry.m_powerTask.GetPower());
        }
    }

    /// <summary>Ends the current list once its spell controller has finished, then starts the
    /// next queued list when the game allows it; returns whether one started. This is the step
    /// the game takes every frame.</summary>
    public bool ProcessPowerQueue()
    {
        if (m_currentTaskList != null)
        {
            if (m_currentSpellController != null && !m_currentSpellController.IsFinished()) return false;
            EndCurrentTaskList();
        }
        var gs = GameState.Get();
        if (m_powerQueue.Count == 0 || gs == null || !gs.CanProcessPowerQueue()) return false;
        m_currentTaskList = m_powerQueue.Dequeue();
        StartCurrentTaskList();
        return true;
    }

    /// <summary>A list without a block start of its own has no visuals: its tasks are done at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartCurrentTaskList()
    {
        m_currentSpellController = Gameplay.Get()?.GetSpellController(m_currentTaskList);
        if (m_currentSpellController == null)
        {
            m_currentTaskList.DoAllTasks();
            EndCurrentTaskList();
            return;
        }
        m_currentSpellController.AttachPowerTaskList(m_currentTaskList);
        m_currentSpellController.DoPowerTaskList();
    }

    private void EndCurrentTaskList()
    {
        m_currentTaskList = null;
        m_currentSpellController = null;
    }

    /// <summary>Whether the reset being played comes from a rewind of the game (its tasks then
    /// only move what changed) rather than a reconnect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsResetSourceRewind()
    {
        foreach (var task in m_currentTaskList?.GetTaskList() ?? new List<PowerTask>())
            if (task.GetPower() is Network.HistResetGame reset) return reset.Rewind;
        return false;
    }

    public void Clear()
    {
        m_powerQueue.Clear();
        m_previousStack.Clear();
        m_subSpellOriginStack.Clear();
        m_deferredStack.Clear();
        m_deferredStack.Push(new List<PowerTaskList>());
        m_delayedRealTimeTasks.Clear();
        EndCurrentTaskList();
        m_looseList = null;
    }
}
