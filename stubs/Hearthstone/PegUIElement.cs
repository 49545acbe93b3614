// Stand-in for the Hearthstone client's PegUIElement, UIEvent and UIEventType, written for this
// project: a clickable object's listeners by event type. The client's input layer raycasts the
// mouse onto colliders and tells the element under it; here the host does that part and calls
// Click, Over and Out on the element it means, which fire the listeners as the client does
// (a click is a press and then a release).
using System.Collections.Generic;
using UnityEngine;

public enum UIEventType
{
    PRESS,
    RELEASE,
    ROLLOVER,
    ROLLOUT,
}

public class UIEvent
{
    public delegate void Handler(UIEvent e);
}

public partial class PegUIElement : MonoBehaviour
{
    // Listeners are code, not saved state: a copy made with Instantiate starts without any, as in
    // Unity. The id says which element the table was made for.
    private Dictionary<UIEventType, List<UIEvent.Handler>> m_eventListeners;
    private int m_listenersOwner;
    private bool m_isOver;

    private Dictionary<UIEventType, List<UIEvent.Handler>> Listeners
    {
        get
        {
            if (m_eventListeners == null || m_listenersOwner != GetInstanceID())
            {
                m_eventListeners = new Dictionary<UIEventType, List<UIEvent.Handler>>();
                m_listenersOwner = GetInstanceID();
            }
            return m_eventListeners;
        }
    }

    public bool AddEventListener(UIEventType type, UIEvent.Handler handler)
    {
        var listeners = Listeners;
        if (!listeners.TryGetValue(type, out var list))
        {
            list = new List<UIEvent.Handler>();
            listeners[type] = list;
        }
        if (list.Contains(handler)) return false;
        list.Add(handler);
        return true;
    }

    // The client sends an event only to an element on an active object.
    protected virtual void OnPress() => Send(UIEventType.PRESS);

    protected virtual void OnRelease() => Send(UIEventType.RELEASE);

    protected virtual void OnOver() => Send(UIEventType.ROLLOVER);

    protected virtual void OnOut() => Send(UIEventType.ROLLOUT);

    protected void Send(UIEventType type)
    {
        if (gameObject == null || !gameObject.activeInHierarchy) return;
        TriggerListeners(type);
    }

    protected virtual void TriggerListeners(UIEventType type)
    {
        if (!Listeners.TryGetValue(type, out var list)) return;
        var e = new UIEvent();
        // A listener may add or remove listeners; the ones there when the event came are called.
        foreach (var handler in list.ToArray())
        {
            handler(e);
        }
    }

    // ---- The host's side: the mouse as the client's input layer reports it ----

    /// <summary>A click on the element: pressed, then released over it.</summary>
    public void Click()
    {
        OnPress();
        OnRelease();
    }

    /// <summary>The mouse comes over the element.</summary>
    public void Over()
    {
        if (m_isOver) return;
        m_isOver = true;
        OnOver();
    }

    /// <summary>The mouse leaves the element.</summary>
    public void Out()
    {
        if (!m_isOver) return;
        m_isOver = false;
        OnOut();
    }

    // The client's mouse handling (UniversalInputManager): a press, and a release over the
    // element that was pressed.
    internal void MousePress() => OnPress();

    internal void MouseRelease() => OnRelease();
}
