// Stand-in for the Hearthstone client's spells (Spell, SpellType, SpellController,
// ResetGameSpellController), written for this project. A spell controller plays the visuals of
// a power task list; while it does, it keeps the client from answering the server. The reset
// controller covers the screen with its hide-screen spell while a snapshot is put in place.
// Both live under Gameplay; the power processor hands them the lists that open a block.
using System;
using System.Collections;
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

/// <summary>A spell on screen; the plugin only holds them.</summary>
public partial class Spell : MonoBehaviour
{
}

public partial class SpellController : MonoBehaviour
{
    /// <summary>How long a block's spell plays, in game time.</summary>
    private const float SpellSeconds = 1f;

    protected PowerTaskList m_taskList;
    private bool m_finished;

    public PowerTaskList GetPowerTaskList() => m_taskList;

    public void AttachPowerTaskList(PowerTaskList taskList)
    {
        m_taskList = taskList;
        m_finished = false;
    }

    public bool IsFinished() => m_finished;

    /// <summary>Plays the attached task list's visuals; the client waits on them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPowerTaskList()
    {
        GameState.Get()?.AddServerBlockingSpellController(this);
        StopAllCoroutines();
        StartCoroutine(ProcessTaskList());
    }

    /// <summary>The block's spell plays once its source card is known, then its tasks are done.</summary>
    protected virtual IEnumerator ProcessTaskList()
    {
        var start = m_taskList.GetBlockStart();
        int source = start.Entities.Count > 0 ? start.Entities[0] : 0;
        while (source != 0 && GameState.Get()?.GetEntity(source) == null) yield return null;
        float began = Time.unscaledTime;
        yield return new WaitForSeconds(SpellSeconds);
        OnFinishedTaskList();
        OnFinished();
        Console.WriteLine($"game: {start.BlockType} block of {GameState.Get()?.GetEntity(source)?.GetCardId()} played in {Time.unscaledTime - began:0.00} s");
    }

    /// <summary>The list is over: what it has not done yet is done now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnFinishedTaskList()
    {
        m_taskList?.DoAllTasks();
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
    /// <summary>How long the screen stays covered after the snapshot is in place, in game time.</summary>
    private const float RevealSeconds = 0.5f;

    /// <summary>The spell that covers the screen while a reset puts the snapshot in place; null
    /// once the screen shows again.</summary>
    private static Spell s_hideScreenSpellInstance;

    protected override IEnumerator ProcessTaskList()
    {
        if (s_hideScreenSpellInstance == null)
            s_hideScreenSpellInstance = new GameObject("ResetGameHideScreen").AddComponent<Spell>();
        yield return null;
        OnFinishedTaskList();
        OnFinished();
        yield return new WaitForSeconds(RevealSeconds);
        Destroy(s_hideScreenSpellInstance.gameObject);
        s_hideScreenSpellInstance = null;
    }
}
