// Stand-in for the Hearthstone client's dropdown (DropdownControl, DropdownMenuItem), written
// for this project. A click on the button opens the menu of items; a click on an item chooses
// it (the chosen callback hears the new and old values) and closes the menu, as does a click on
// the cancel catcher. Items are made from the control's item template, one per value, named
// after their text.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DropdownControl : MonoBehaviour
{
    public delegate void itemChosenCallback(object selection, object prevSelection);

    public delegate void menuShownCallback(bool shown);

    public PegUIElement m_button;
    public GameObject m_menu;
    public GameObject m_menuItemContainer;
    public PegUIElement m_cancelCatcher;
    public DropdownMenuItem m_selectedItem;
    public DropdownMenuItem m_menuItemTemplate;
    // Between one item and the next, down the menu.
    public float m_itemSpacing = 1f;

    private List<DropdownMenuItem> m_items = new List<DropdownMenuItem>();
    private itemChosenCallback m_itemChosenCallback;
    private menuShownCallback m_menuShownCallback;
    private int m_hookedFor;

    private void Awake()
    {
        Hook();
    }

    // The button and the catcher are hooked once for this control (a copy hooks its own).
    private void Hook()
    {
        if (m_hookedFor == GetInstanceID()) return;
        m_hookedFor = GetInstanceID();
        // A copy's items list was the original's; its own items are the ones under its container.
        m_items = new List<DropdownMenuItem>();
        if (m_menuItemContainer != null)
        {
            foreach (var item in m_menuItemContainer.GetComponentsInChildren<DropdownMenuItem>(true))
            {
                AddHooked(item);
            }
        }
        m_button?.AddEventListener(UIEventType.RELEASE, e => onUserPressedButton());
        m_cancelCatcher?.AddEventListener(UIEventType.RELEASE, e => onUserCancelled());
    }

    private void AddHooked(DropdownMenuItem item)
    {
        m_items.Add(item);
        item.AddEventListener(UIEventType.RELEASE, e => Choose(item));
    }

    public void addItem(string text)
    {
        addItem(text, text);
    }

    public void addItem(object value, string text)
    {
        Hook();
        if (m_menuItemTemplate == null || m_menuItemContainer == null) return;
        var go = Instantiate(m_menuItemTemplate.gameObject, m_menuItemContainer.transform, false);
        go.name = text;
        go.SetActive(true);
        go.transform.localPosition = m_menuItemTemplate.transform.localPosition + Vector3.back * (m_itemSpacing * m_items.Count);
        var item = go.GetComponent<DropdownMenuItem>();
        item.SetValue(value, text);
        item.SetSelected(false);
        AddHooked(item);
    }

    public bool setSelection(object value)
    {
        Hook();
        DropdownMenuItem found = null;
        foreach (var item in m_items)
        {
            var selected = Equals(item.GetValue(), value);
            item.SetSelected(selected);
            if (selected) found = item;
        }
        if (found == null) return false;
        if (m_selectedItem != null) m_selectedItem.SetValue(found.GetValue(), found.GetText());
        return true;
    }

    public object getSelection() => m_selectedItem != null ? m_selectedItem.GetValue() : null;

    public void setItemChosenCallback(itemChosenCallback callback)
    {
        m_itemChosenCallback = callback;
    }

    public void setMenuShownCallback(menuShownCallback callback)
    {
        m_menuShownCallback = callback;
    }

    public bool isMenuShown() => m_menu != null && m_menu.activeSelf;

    /// <summary>What a click on the button does: the menu opens, or closes if open.</summary>
    public void onUserPressedButton()
    {
        if (isMenuShown()) HideMenu();
        else ShowMenu();
    }

    /// <summary>What a click beside the open menu does: it closes without a choice.</summary>
    public void onUserCancelled()
    {
        HideMenu();
    }

    private void ShowMenu()
    {
        if (m_menu == null) return;
        m_menu.SetActive(true);
        // The items take their colours as the menu shows.
        foreach (var item in m_items) item.UpdateTextColor();
        m_cancelCatcher?.gameObject.SetActive(true);
        m_menuShownCallback?.Invoke(true);
    }

    private void HideMenu()
    {
        if (m_menu == null || !m_menu.activeSelf) return;
        m_menu.SetActive(false);
        m_cancelCatcher?.gameObject.SetActive(false);
        m_menuShownCallback?.Invoke(false);
    }

    private void Choose(DropdownMenuItem item)
    {
        var previous = getSelection();
        setSelection(item.GetValue());
        HideMenu();
        m_itemChosenCallback?.Invoke(item.GetValue(), previous);
    }
}

public partial class DropdownMenuItem : PegUIElement
{
    public UberText m_text;
    public GameObject m_selected;
    public Color m_textColor = new Color(0.25f, 0.16f, 0.08f);
    public Color m_selectedColor = new Color(0.9f, 0.75f, 0.3f);
    public Color m_overColor = Color.white;

    private object m_value;

    public object GetValue() => m_value;

    public string GetText() => m_text != null ? m_text.Text : null;

    public void SetValue(object value, string text)
    {
        m_value = value;
        if (m_text != null) m_text.Text = text;
    }

    public void SetSelected(bool selected)
    {
        if (m_selected != null) m_selected.SetActive(selected);
        UpdateTextColor();
    }

    protected override void OnOver()
    {
        if (m_text != null) m_text.TextColor = m_overColor;
        base.OnOver();
    }

    protected override void OnOut()
    {
        UpdateTextColor();
        base.OnOut();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateTextColor()
    {
        if (m_text == null) return;
        m_text.TextColor = m_selected != null && m_selected.activeSelf ? m_selectedColor : m_textColor;
    }
}
