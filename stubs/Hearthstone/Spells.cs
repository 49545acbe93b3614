// Stand-in for the Hearthstone client's spells (Spell, SpellType, SpellController,
// ResetGameSpellController), written for this project. A spell controller plays the visuals of
// a power task list; while it does, it keeps the client from answering the server. The reset
// controller covers the screen with its hide-screen spell while a snapshot is put in place.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The spells a card can show; those the plugin does not name are reached by number.</summary>
public enum SpellType
{
    NONE = 0,
    BACON_TIER_6 = 400,
    BACON_TIER_7 = 401,
    BACON_DEATHRATTLE = 402,
    BACON_BATTLECRY = 403,
    HP_5713 = 404,
}

public enum SpellStateType
{
    NONE,
    BIRTH,
    IDLE,
    ACTION,
    CANCEL,
    DEATH,
}

public partial class Spell : MonoBehaviour
{
    public SpellType m_spellType = SpellType.NONE;
    private SpellStateType m_activeStateType = SpellStateType.NONE;
    private bool m_finished;

    public SpellType GetSpellType() => m_spellType;

    public SpellStateType GetActiveState() => m_activeStateType;

    public void ActivateState(SpellStateType state)
    {
        m_activeStateType = state;
        m_finished = state == SpellStateType.NONE;
    }

    public void Activate()
    {
        ActivateState(SpellStateType.BIRTH);
    }

    public void Deactivate()
    {
        ActivateState(SpellStateType.NONE);
    }

    public bool IsFinished() => m_finished;
}

public partial class SpellController : MonoBehaviour
{
    protected PowerTaskList m_taskList;
    private bool m_processingTaskList;
    private bool m_finished;

    public PowerTaskList GetPowerTaskList() => m_taskList;

    public bool AttachPowerTaskList(PowerTaskList taskList)
    {
        m_taskList = taskList;
        m_finished = false;
        return taskList != null;
    }

    public bool IsProcessingTaskList() => m_processingTaskList;

    public bool IsFinished() => m_finished;

    /// <summary>Plays the attached task list's visuals; the client waits on them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPowerTaskList()
    {
        m_processingTaskList = true;
        GameState.Get()?.AddServerBlockingSpellController(this);
        OnProcessTaskList();
    }

    /// <summary>The visuals themselves; the plain controller does the tasks and is done.</summary>
    protected virtual void OnProcessTaskList()
    {
        m_taskList?.DoAllTasks();
        OnFinishedTaskList();
        OnFinished();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnFinishedTaskList()
    {
        m_processingTaskList = false;
        GameState.Get()?.RemoveServerBlockingSpellController(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnFinished()
    {
        m_finished = true;
    }
}

public partial class ResetGameSpellController : SpellController
{
    /// <summary>The spell that covers the screen while a reset puts the snapshot in place; null
    /// once the screen shows again.</summary>
    private static Spell s_hideScreenSpellInstance;

    public static Spell GetHideScreenSpell() => s_hideScreenSpellInstance;

    protected override void OnProcessTaskList()
    {
        if (s_hideScreenSpellInstance == null)
        {
            var cover = new GameObject("ResetGameHideScreen");
            s_hideScreenSpellInstance = cover.AddComponent<Spell>();
        }
        s_hideScreenSpellInstance.Activate();
        base.OnProcessTaskList();
    }

    /// <summary>The snapshot is in place: the cover goes.</summary>
    public static void RevealScreen()
    {
        if (s_hideScreenSpellInstance == null) return;
        Object.Destroy(s_hideScreenSpellInstance.gameObject);
        s_hideScreenSpellInstance = null;
    }
}
