namespace SyneRen.Core.UI
{
    // Win32 extended window style constants needed to keep the recording overlay
    // visible without stealing focus and hidden from Alt-Tab.
    // Pure constants — no P/Invoke, no Windows dependency.
    public static class WindowExStyle
    {
        /// <summary>
        /// Values are the Win32 extended style bits; they are ORed into OverlayRequired, so
        /// changing either changes what HasOverlayFlags accepts.
        /// </summary>
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const int WS_EX_TOOLWINDOW = 0x00000080;

        // Both flags that must be present for the overlay to not steal focus
        // when it appears (pressing PTT must not interrupt dictation into notepad).
        public const int OverlayRequired = WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;

        /// <summary>
        /// True only when both flags are set; a style carrying just one of them fails the check.
        /// </summary>
        public static bool HasOverlayFlags(int exStyle) =>
            (exStyle & OverlayRequired) == OverlayRequired;
    }
}
