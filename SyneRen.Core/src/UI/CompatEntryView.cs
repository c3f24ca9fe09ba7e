/*
 * Wraps a CompatEntry as read-only values for display, and joins its match name, strategy and
 * notes into one line of text.
 */
using SyneRen.Core.Injection;

namespace SyneRen.Core.UI
{
    public sealed class CompatEntryView
    {
        public CompatEntryView(CompatEntry entry)
        {
            // Uses the match's ClassName when ProcessName is null.
            ProcessName = entry.Match.ProcessName ?? entry.Match.ClassName;
            Strategy    = entry.Strategy;
            Notes       = entry.Notes;
        }

        public string  ProcessName { get; }
        public string  Strategy    { get; }
        public string? Notes       { get; }

        /// <summary>
        /// Notes, when not null, follow in parentheses after two spaces; otherwise the text is just
        /// name and strategy.
        /// </summary>
        public string DisplayText => Notes is not null
            ? $"{ProcessName} → {Strategy}  ({Notes})"
            : $"{ProcessName} → {Strategy}";
    }
}
