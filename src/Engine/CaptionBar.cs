/*
 * Turns caption text into the caption bar's pixels. Text is whitespace-normalised and word-wrapped
 * into at most Style.Lines rows. Committed words are drawn solid and pending words may be dimmed.
 * Update compares the new wrap with the rows on screen, and when text has moved up by whole lines
 * it starts a short eased scroll. Callers advance that scroll by calling Update or Redraw while
 * IsAnimating is true.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelriTec.Engine;

/// <summary>Word widths depend on the font, so each word is measured once per font and reused.</summary>
public sealed class CaptionBar
{
    public CaptionStyle Style { get; private set; }
    public string Text { get; private set; } = "";
    public string Committed { get; private set; } = "";
    /// <summary>
    /// Premultiplied BGRA rows of Layout.Bar.Width * 4 bytes, overwritten by every Render.
    /// </summary>
    public byte[] Pixels { get; } = new byte[Layout.Bar.Width * Layout.Bar.Height * 4];

    /// <summary>
    /// Cached word widths, cleared on a style change and once the cache passes 5000 entries.
    /// </summary>
    private readonly Dictionary<string, double> widths = [];
    private Typeface typeface;
    private double spaceWidth;

    public CaptionBar(CaptionStyle style)
    {
        Style = style;
        typeface = style.Typeface();
        spaceWidth = Measure(" ");
        Render([], 0);
    }

    public void SetStyle(CaptionStyle style)
    {
        if (style == Style) return;
        Style = style;
        typeface = style.Typeface();
        widths.Clear();
        spaceWidth = Measure(" ");
        scrollStart = 0;
        scrollLines = [];
        visible = Wrap(Text, Committed);
        Render(visible, 0);
    }

    private List<Line> visible = [];
    /// <summary>
    /// A null separator array splits on any whitespace, and empties are dropped, so "  a\n\tb "
    /// becomes "a b".
    /// </summary>
    private static string Normalize(string s) => string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private double Measure(string s)
    {
        if (widths.TryGetValue(s, out var w)) return w;
        // Using the width with trailing whitespace matters for the single-space measurement, whose
        // plain Width would be zero.
        w = new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, Style.FontSize, Brushes.White, pixelsPerDip).WidthIncludingTrailingWhitespace;
        if (widths.Count > 5000) widths.Clear();
        widths[s] = w;
        return w;
    }

    private record Word(string Text, bool Done, double Width);
    private record Line(List<Word> Words, string Key);

    /// <summary>Returns a new list rather than padding the old one in place.</summary>
    private List<Line> Wrap(string text, string committed)
    {
        if (text.Length == 0) return [];
        // Committed counts only when it is a prefix of the text; otherwise every word is pending.
        // For "hello big world" with committed "hello big" (9), hello ends at 5 and big at 9, so
        // both are done, while world ends at 15 and stays pending.
        var committedLength = text.StartsWith(committed, StringComparison.Ordinal) ? committed.Length : 0;
        var availableWidth = Layout.Bar.Width - 2 * Layout.PaddingX;
        var result = new List<Line>();
        var current = new List<Word>();
        double width = 0;
        var index = 0;
        foreach (var word in text.Split(' '))
        {
            var done = index + word.Length <= committedLength;
            index += word.Length + 1;
            var w = Measure(word);
            // Greedy wrap. The Count check gives a word wider than the line a line of its own.
            if (current.Count > 0 && width + spaceWidth + w > availableWidth)
            {
                result.Add(MakeLine(current));
                current = [];
                width = 0;
            }
            width += (current.Count > 0 ? spaceWidth : 0) + w;
            current.Add(new Word(word, done, w));
        }
        if (current.Count > 0) result.Add(MakeLine(current));
        return result.Skip(Math.Max(0, result.Count - Style.Lines)).ToList();
    }

    /// <summary>
    /// Key is the words joined by single spaces; Update compares keys to spot lines that only
    /// moved.
    /// </summary>
    private static Line MakeLine(List<Word> words) => new(words, string.Join(' ', words.Select(w => w.Text)));

    private void Render(List<Line> lines, double shift)
    {
        var height = Layout.Bar.Height;
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Style.BackgroundColor.Color(1)), null, new Rect(0, 0, Layout.Bar.Width, height));
            var lineHeight = (double)height / Style.Lines;
            var textBrush = new SolidColorBrush(Style.TextColor.Color(1));
            var pendingBrush = Style.DimPending ? new SolidColorBrush(Style.TextColor.Color(PendingAlpha)) : textBrush;
            var ascent = typeface.FontFamily.Baseline * Style.FontSize;
            var heightOfLine = typeface.FontFamily.LineSpacing * Style.FontSize;
            for (var row = 0; row < lines.Count; row++)
            {
                // Each row gets height / Lines pixels with the font's line box centred in it. The
                // shift value moves every row by fractions of a row, and rows wholly outside the
                // bar are skipped.
                var y = (row + shift) * lineHeight + (lineHeight - heightOfLine) / 2;
                if (y > height || y < -lineHeight) continue;
                var x = Layout.PaddingX;
                foreach (var word in lines[row].Words)
                {
                    var formatted = new FormattedText(word.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, Style.FontSize, word.Done ? textBrush : pendingBrush, pixelsPerDip);
                    // Puts every word on the family baseline so words with different glyph heights
                    // line up.
                    context.DrawText(formatted, new Point(x, y + ascent - formatted.Baseline));
                    x += word.Width + spaceWidth;
                }
            }
        }
        // RenderTargetBitmap keeps earlier drawings, so it is cleared first.
        target.Clear();
        target.Render(drawing);
        target.CopyPixels(Pixels, Layout.Bar.Width * 4, 0);
    }

    public void Update(string text, string committed)
    {
        var full = Normalize(text);
        var com = Normalize(committed);
        if (full != Text || com != Committed)
        {
            var next = Wrap(full, com);
            // When one new line arrives at the bottom the old lines move up a row,
            // so the first new line equals some old line other than the top one. Scroll from there.
            if (visible.Count == Style.Lines && next.Count > 0)
            {
                // Index 0 is left out of the range, so a result of 0 means no match and no scroll.
                // For example, visible A,B,C and next B,C,D give from = 1 and scrollLines = [A].
                var from = Enumerable.Range(1, Math.Max(0, visible.Count - 1)).FirstOrDefault(i => visible[i].Key == next[0].Key);
                if (from > 0)
                {
                    scrollLines = [.. visible.Take(from)];
                    scrollStart = Stopwatch.GetTimestamp();
                }
            }
            Text = full;
            Committed = com;
            visible = next;
        }
        if (scrollStart == 0)
        {
            scrollLines = [];
            Render(visible, 0);
            return;
        }
        var elapsed = Stopwatch.GetElapsedTime(scrollStart).TotalSeconds;
        var progress = Math.Min(1, elapsed / ScrollDuration);
        // Cubic ease-out: at half the time (0.5) it has covered 0.875 of the distance.
        var eased = 1 - Math.Pow(1 - progress, 3);
        var shift = scrollLines.Count;
        List<Line> lines = [.. scrollLines, .. visible];
        // The offset runs from 0 to -shift. With one scrolled line, A starts in row 0 and ends a
        // full row above the bar.
        Render(lines, shift * (1 - eased) - shift);
        if (progress >= 1)
        {
            scrollStart = 0;
            scrollLines = [];
            Render(visible, 0);
        }
    }

    public bool IsAnimating => scrollStart != 0;
    public void Redraw() => Update(Text, Committed);

    /// <summary>Pending text is drawn only slightly see-through — dim text is hard for people with low vision.</summary>
    public const double PendingAlpha = 0.5;

    private List<Line> scrollLines = [];
    private long scrollStart;
    private const double ScrollDuration = 0.28;
    private readonly RenderTargetBitmap target = new(Layout.Bar.Width, Layout.Bar.Height, 96, 96, PixelFormats.Pbgra32);
    /// <summary>
    /// A pixels-per-dip of 1 on the 96 dpi target makes one drawing unit one bitmap pixel.
    /// </summary>
    private readonly double pixelsPerDip = 1.0;
}
