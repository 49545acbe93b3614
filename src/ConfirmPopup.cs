/*
 * Shows a game alert popup with a confirm and a cancel button and passes the player's choice to
 * one of two callbacks. Ask builds the popup info. Once DialogManager has created the dialog,
 * Colour tints the text under the confirm button green and the text under the cancel button red.
 */
namespace HsPuzzleBridge {
    using System;
    using UnityEngine;

    // Small popup helpers.

    // Two-button confirm popup with green/red button labels; the two UberText
    // labels of the buttons get the colours.
    internal static class ConfirmPopup
    {
        static readonly Color Green = new Color(0.10f, 0.42f, 0.08f);
        static readonly Color Red = new Color(0.62f, 0.08f, 0.06f);

        public static void Ask(string header, string text, string action, Action onAction, Action onCancel = null)
        {
            AlertPopup.PopupInfo info = new AlertPopup.PopupInfo()
            {
                m_headerText = header,
                m_text = text,
                m_responseDisplay = AlertPopup.ResponseDisplay.CONFIRM_CANCEL,
                m_iconSet = AlertPopup.PopupInfo.IconSet.Default,
                m_confirmText = action,
                m_cancelText = GameStrings.Get("GLOBAL_CANCEL"),
                m_keyboardEscIsCancel = true,
                m_responseCallback = (AlertPopup.Response response, object _) =>
                {
                    // Any response other than CONFIRM runs onCancel, including Esc, because
                    // m_keyboardEscIsCancel is set.
                    if (response == AlertPopup.Response.CONFIRM) { if (onAction != null) onAction(); }
                    else { if (onCancel != null) onCancel(); }
                }
            };
            // Colouring happens in this callback because the button objects exist only once the
            // dialog has been created.
            DialogManager.Get().ShowPopup(info, (DialogBase dialog, object _) =>
            {
                AlertPopup popup = dialog as global::AlertPopup;
                if (popup != null)
                {
                    Colour(popup.m_confirmButton, Green);
                    Colour(popup.m_cancelButton, Red);
                }
                return true;
            });
        }

        private static void Colour(UIBButton button, Color colour)
        {
            if (button == null) return;
            // Passing true also finds labels on inactive children, so hidden labels are coloured
            // too.
            UberText[] labels = button.GetComponentsInChildren<UberText>(true);
            for (int i = 0; i < labels.Length; i++) labels[i].TextColor = colour;
        }
    }
}
