using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// View. Button click sounds in one place: attach to any panel root and
    /// every enabled button inside it clicks, with a page-turn sound on request.
    /// </summary>
    public static class UiSounds
    {
        /// <summary>
        /// Each call registers a new callback, so attaching twice to one root plays every click
        /// twice.
        /// </summary>
        public static void Attach(VisualElement root, bool pages = false)
        {
            if (root == null) return;
            // Listened to on the trickle-down phase, so each click is heard once.
            // Walk up from the clicked element to the nearest button below the
            // root; a disabled button stays silent, a click outside any button
            // plays nothing.
            root.RegisterCallback<ClickEvent>(e =>
            {
                var t = e.target as VisualElement;
                // The loop stops before the root, so a root that is itself a Button never clicks.
                for (var p = t; p != null && p != root; p = p.parent)
                {
                    if (p is Button b)
                    {
                        if (!b.enabledInHierarchy) return;
                        // The pages flag picks both the sound and its volume: page turns play at
                        // 0.55, clicks at 0.45.
                        Sfx.PlayUi(pages ? Sfx.UiPage : Sfx.UiClick, pages ? 0.55f : 0.45f);
                        return;
                    }
                }
            }, TrickleDown.TrickleDown);
        }
    }
}
