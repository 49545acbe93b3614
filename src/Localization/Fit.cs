namespace HsPuzzleBridge.Localization
{
    // Keeps a label's text inside its box whatever the language's words, through the client's
    // own fit: the text shrinks until it fits, down to the label's minimum size.
    internal static class Fit
    {
        // shrinkOnly: the text only ever shrinks (the client's ResizeToFit), for a game's own
        // label whose size we must not outgrow; otherwise it also grows back up to its normal
        // size when a shorter text comes (ResizeToFitAndGrow), as the page's labels do when the
        // language changes.
        public static void Label(UberText text, bool shrinkOnly = false)
        {
            if (text == null)
            {
                return;
            }
            text.ResizeToFit = true;
            text.ResizeToFitAndGrow = !shrinkOnly;
        }

        // The fit done now, not at the client's next text update, for a caller that measures or
        // places the text right after changing it or its box.
        public static void Now(UberText text)
        {
            if (text == null)
            {
                return;
            }
            if (!text.ResizeToFit)
            {
                text.ResizeToFit = true;
            }
            text.UpdateNow();
        }
    }
}
