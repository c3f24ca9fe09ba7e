/*
 * Shows a meeting's notes as one card per section and its transcript as a list of lines that can
 * be shown or hidden. The constructor fills the labels, then uses SplitIntoSections to cut the
 * notes at "## " lines and builds one card for each piece. Each card's Copy button stores its
 * section body in Tag, and CopySection_Click reads it back from there. Copy all combines the notes
 * and the transcript through BuildFullText. Every clipboard write goes through TrySetClipboard.
 */
using System.Windows;
using SyneRen.Core.Meeting;
using SyneRen.WPF.Helpers;

namespace SyneRen.WPF.Meeting;

/// <summary>
/// Post-meeting notes presented as sections, plus an on-demand
/// transcript. Notes are copyable — either whole or one section at a time.
/// </summary>
public partial class MeetingNotesWindow : Window
{
    private readonly MeetingResult _result;
    /// <summary>
    /// Starts false, so the first toggle click sets the list to Visible and labels the button
    /// "Hide", whatever the list's starting visibility.
    /// </summary>
    private bool _transcriptVisible;

    public MeetingNotesWindow(MeetingResult result)
    {
        InitializeComponent();
        _result = result;
        DwmHelper.ApplyDarkTitleBar(this);

        TitleLabel.Text = result.Title;
        // The meta line shows the local date at the moment the window is built, not a value read
        // from the result.
        MetaLabel.Text = FormatMeta(result);

        BuildNotesSections(result.Notes);
        BuildTranscript(result.Transcript);
    }

    private void BuildNotesSections(string notes)
    {
        // Clearing first means a second build replaces the cards instead of adding to them; blank
        // or whitespace notes leave the panel empty.
        NotesSections.Children.Clear();
        if (string.IsNullOrWhiteSpace(notes))
        {
            return;
        }

        var sections = SplitIntoSections(notes);
        foreach (var (heading, body) in sections)
        {
            var card = new System.Windows.Controls.Border();
            card.SetResourceReference(FrameworkElement.StyleProperty, "CardBorder");
            card.Margin = new Thickness(0, 0, 0, 10);

            var panel = new System.Windows.Controls.StackPanel();

            // Header row: section title + its own copy button.
            var header = new System.Windows.Controls.Grid();
            // The star column gives the heading all the spare width, and the Auto column is only
            // as wide as the button, so the button sits at the right edge.
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var headingLabel = new System.Windows.Controls.TextBlock
            {
                Text = heading
            };
            headingLabel.SetResourceReference(FrameworkElement.StyleProperty, "SectionLabel");
            System.Windows.Controls.Grid.SetColumn(headingLabel, 0);

            // Tag carries the section body, so one shared click handler can copy any card without
            // a separate closure for each card.
            var copyBtn = new System.Windows.Controls.Button
            {
                Content = "Copy",
                Padding = new Thickness(8, 3, 8, 3),
                Tag = body
            };
            copyBtn.SetResourceReference(FrameworkElement.StyleProperty, "GhostButton");
            copyBtn.Click += CopySection_Click;
            System.Windows.Controls.Grid.SetColumn(copyBtn, 1);

            header.Children.Add(headingLabel);
            header.Children.Add(copyBtn);
            panel.Children.Add(header);

            var bodyText = new System.Windows.Controls.TextBlock
            {
                Text = body,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 13
            };
            bodyText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryBrush");
            panel.Children.Add(bodyText);

            card.Child = panel;
            NotesSections.Children.Add(card);
        }
    }

    private void BuildTranscript(string transcript)
    {
        if (string.IsNullOrWhiteSpace(transcript))
        {
            // With no transcript the toggle is disabled, so the empty list can never be shown.
            ToggleTranscriptBtn.IsEnabled = false;
            return;
        }

        // Splits only on '\n', so a CRLF line keeps its trailing '\r'; RemoveEmptyEntries drops
        // lines that are truly empty but keeps a lone "\r".
        var lines = transcript.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            TranscriptList.Items.Add(line);
        }
    }

    private void ToggleTranscriptBtn_Click(object sender, RoutedEventArgs e)
    {
        _transcriptVisible = !_transcriptVisible;
        TranscriptList.Visibility = _transcriptVisible ? Visibility.Visible : Visibility.Collapsed;
        ToggleTranscriptBtn.Content = _transcriptVisible ? "Hide" : "Show";
    }

    // Wrapped to stay safe if something else has the clipboard locked.
    private static void TrySetClipboard(string text)
    {
        // Any exception from Clipboard.SetText is discarded, so a failed copy just does nothing.
        try { Clipboard.SetText(text); } catch { }
    }

    private void CopySection_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string is handled; any other sender is ignored.
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string content)
        {
            TrySetClipboard(content);
        }
    }

    private void CopyAllBtn_Click(object sender, RoutedEventArgs e) =>
        TrySetClipboard(BuildFullText());

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    private static string FormatMeta(MeetingResult result) =>
        $"Generated from meeting · {DateTime.Now:yyyy-MM-dd}";

    private string BuildFullText()
    {
        // Examples: empty notes with transcript "t" give "t"; notes "n" with transcript "t" give
        // "n\n\n--- Transcript ---\nt"; a null transcript gives an empty string.
        if (string.IsNullOrWhiteSpace(_result.Notes))
        {
            return _result.Transcript ?? string.Empty;
        }
        return _result.Notes + (string.IsNullOrWhiteSpace(_result.Transcript)
            ? ""
            : "\n\n--- Transcript ---\n" + _result.Transcript);
    }

    /// <summary>
    /// Example: "intro\n## A\nx\n## B" becomes ("Notes","intro"), ("A","x"), ("B",""); a heading
    /// with no body still gets its own section.
    /// </summary>
    private static IReadOnlyList<(string Heading, string Body)> SplitIntoSections(string notes)
    {
        var result = new List<(string, string)>();
        string? current = null;
        var buffer = new List<string>();

        foreach (var line in notes.Split('\n'))
        {
            if (line.StartsWith("## "))
            {
                // Text before the first heading gets a "Notes" section of its own.
                var body = string.Join('\n', buffer).Trim();
                if (current is not null || body.Length > 0)
                {
                    result.Add((current ?? "Notes", body));
                }
                // Drops the "## " prefix, and Trim also removes any trailing '\r'; "###" and "##"
                // with no space are not headings, so they stay body text.
                current = line[3..].Trim();
                buffer.Clear();
            }
            else
            {
                buffer.Add(line);
            }
        }

        if (current is not null)
        {
            result.Add((current, string.Join('\n', buffer).Trim()));
        }

        // If no headings were found, keep everything in
        // one section rather than losing it.
        if (result.Count == 0 && !string.IsNullOrWhiteSpace(notes))
        {
            // With no headings, current stays null and nothing is added in the loop, so the whole
            // trimmed text becomes one section.
            result.Add(("Notes", notes.Trim()));
        }

        return result;
    }
}
