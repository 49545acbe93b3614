// Stand-in for the Hearthstone client's popups (DialogManager, DialogBase, AlertPopup),
// written for this project. A popup is an object with its texts and two buttons; it stays
// on screen until it is answered, and popups asked for meanwhile wait their turn, as the
// client's dialog queue does. The host answers the popup on screen with Answer, or clicks one of
// its buttons.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class DialogBase : MonoBehaviour
{
    public delegate bool DialogProcessCallback(DialogBase dialog, object userData);

    /// <summary>Takes the dialog off the screen without an answer: no callback hears of it.</summary>
    public virtual void Hide()
    {
        DialogManager.Get()?.Close(this);
    }
}

public partial class AlertPopup : DialogBase
{
    public enum Response { OK, CONFIRM, CANCEL }

    public enum ResponseDisplay { NONE, OK, CONFIRM, CANCEL, CONFIRM_CANCEL, YES_NO }

    public delegate void ResponseCallback(Response response, object userData);

    public class PopupInfo
    {
        public enum IconSet { Default, Alternate, None }

        public string m_headerText;
        public string m_text;
        public ResponseDisplay m_responseDisplay = ResponseDisplay.OK;
        public IconSet m_iconSet = IconSet.Default;
        public string m_confirmText;
        public string m_cancelText;
        public bool m_keyboardEscIsCancel;
        public ResponseCallback m_responseCallback;
        public object m_responseUserData;
    }

    public UIBButton m_confirmButton;
    public UIBButton m_cancelButton;
    public UberText m_headerText;
    public UberText m_bodyText;
    private PopupInfo m_popupInfo;

    public PopupInfo GetInfo() => m_popupInfo;

    internal void SetInfo(PopupInfo info)
    {
        m_popupInfo = info;
        m_headerText.Text = info.m_headerText;
        m_bodyText.Text = info.m_text;
        m_confirmButton.SetText(info.m_confirmText ?? GameStrings.Get("GLOBAL_CONFIRM"));
        m_cancelButton.SetText(info.m_cancelText ?? GameStrings.Get("GLOBAL_CANCEL"));
        var display = info.m_responseDisplay;
        m_confirmButton.gameObject.SetActive(display != ResponseDisplay.CANCEL && display != ResponseDisplay.NONE);
        m_cancelButton.gameObject.SetActive(display == ResponseDisplay.CANCEL || display == ResponseDisplay.CONFIRM_CANCEL
            || display == ResponseDisplay.YES_NO);
    }

    /// <summary>What a click on one of the popup's buttons does: the popup closes and its
    /// callback hears the answer.</summary>
    public void Answer(Response response)
    {
        ButtonPress(response);
    }

    // What the popup's buttons call: the popup closes and its callback hears the answer.
    private void ButtonPress(Response response)
    {
        var info = m_popupInfo;
        DialogManager.Get().Close(this);
        info?.m_responseCallback?.Invoke(response, info.m_responseUserData);
    }

    // The confirm button answers OK on a popup that only informs, CONFIRM on one that asks.
    internal void HookButtons()
    {
        m_confirmButton.AddEventListener(UIEventType.RELEASE, e =>
            ButtonPress(m_popupInfo != null && m_popupInfo.m_responseDisplay == ResponseDisplay.OK ? Response.OK : Response.CONFIRM));
        m_cancelButton.AddEventListener(UIEventType.RELEASE, e => ButtonPress(Response.CANCEL));
    }

    /// <summary>The popup's texts as shown, for a host that prints the screen.</summary>
    public override string ToString()
    {
        var buttons = new List<string>();
        if (m_confirmButton.gameObject.activeSelf) buttons.Add("[" + m_confirmButton.m_ButtonText.Text + "]");
        if (m_cancelButton.gameObject.activeSelf) buttons.Add("[" + m_cancelButton.m_ButtonText.Text + "]");
        return $"{m_headerText.Text}: {m_bodyText.Text} {string.Join(" ", buttons)}";
    }
}

public partial class DialogManager : MonoBehaviour
{
    private static DialogManager s_instance;
    private DialogBase m_currentDialog;
    private readonly Queue<(AlertPopup.PopupInfo info, DialogBase.DialogProcessCallback callback, object userData)> m_requests
        = new Queue<(AlertPopup.PopupInfo, DialogBase.DialogProcessCallback, object)>();

    public static DialogManager Get() => s_instance;

    /// <summary>Raised as each popup comes on screen.</summary>
    public event Action<DialogBase> Shown;

    private void Awake()
    {
        s_instance = this;
    }

    public DialogBase CurrentDialog => m_currentDialog;

    public bool ShowingDialog() => m_currentDialog != null;

    public void ShowPopup(AlertPopup.PopupInfo info, DialogBase.DialogProcessCallback callback = null, object userData = null)
    {
        m_requests.Enqueue((info, callback, userData));
        if (m_currentDialog == null) ShowNext();
    }

    internal void Close(DialogBase dialog)
    {
        if (m_currentDialog != dialog) return;
        m_currentDialog = null;
        Destroy(dialog.gameObject);
        ShowNext();
    }

    private void ShowNext()
    {
        while (m_requests.Count > 0)
        {
            var (info, callback, userData) = m_requests.Dequeue();
            var popup = MakePopup();
            popup.SetInfo(info);
            m_currentDialog = popup;
            // A process callback that returns false withdraws the popup before it is seen.
            if (callback != null && !callback(popup, userData))
            {
                m_currentDialog = null;
                Destroy(popup.gameObject);
                continue;
            }
            Shown?.Invoke(popup);
            return;
        }
    }

    private AlertPopup MakePopup()
    {
        var root = new GameObject("AlertPopup");
        root.transform.SetParent(transform, false);
        var popup = root.AddComponent<AlertPopup>();
        popup.m_headerText = Label(root.transform, "HeaderText");
        popup.m_bodyText = Label(root.transform, "BodyText");
        popup.m_confirmButton = Button(root.transform, "ConfirmButton");
        popup.m_cancelButton = Button(root.transform, "CancelButton");
        popup.HookButtons();
        return popup;
    }

    // A label of UberText's own box and size: the popup is not laid out.
    private static UberText Label(Transform parent, string name)
    {
        return ClientAssets.Label(name, parent, Vector3.zero, "", 1f, 1f, 5f);
    }

    private static UIBButton Button(Transform parent, string name)
    {
        var t = ClientAssets.Node(name, parent, Vector3.zero);
        var button = t.gameObject.AddComponent<UIBButton>();
        button.m_ButtonText = Label(t, "UberText");
        return button;
    }
}
