// Stand-in for the Hearthstone client's status line, written for this project: it keeps
// the line on show and tells a listener (the host prints it).
using System;
using UnityEngine;

public class UIStatus : MonoBehaviour
{
    private static UIStatus s_instance;
    private string m_text;

    /// <summary>Raised with each new line and whether it is an error.</summary>
    public event Action<string, bool> Shown;

    public static UIStatus Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    public string Text => m_text;

    public void AddInfo(string message) => Show(message, false);

    public void AddError(string message, float delay = 2f) => Show(message, true);

    private void Show(string message, bool error)
    {
        m_text = message;
        Shown?.Invoke(message, error);
    }
}
