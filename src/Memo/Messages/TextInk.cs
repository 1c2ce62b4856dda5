using System.Collections.Generic;
using System.Text;
using BuriedTreasures.Models;
using UnityEngine;

namespace BuriedTreasures.Memo.Messages;

// Draws a memo's text onto its paper. The text is word-wrapped to the ink area and then truncated, and these are strangers' words drawn straight
// into the world, so they go in verbatim and line breaks are newline-only: nothing the API sends is eval'd, looked up, or turned into a command.
internal static class TextInk
{
    // Cell advance per em, a line per 1.5 em; the cap height is 1.28 em.
    private const float AdvanceEm = 0.82f;
    private const float LineEm = 1.5f;
    private const float StrokeEm = 0.085f;
    private const float PadEm = 0.45f;
    private const float TextLift = 0.0006f;

    // What the sheet can hold: the columns that fit the inset width by the rows that fit the inset height. This is an upper bound: a word the wrap
    // has to split across lines and a line that keeps its trailing space both take a cell without taking a letter's worth of width.
    private static Metrics Measure(MemoSheet sheet)
    {
        // The configured height is clamped to between 0.005 and 0.03 so a bad setting can't shrink
        // the text to nothing or overflow the sheet.
        float em = Mathf.Clamp(Settings.Memos.TextHeight.Value, 0.005f, 0.03f);
        Rect area = sheet.InkArea;
        float pad = em * PadEm;
        float advance = em * AdvanceEm;
        float lineHeight = em * LineEm;
        float width = area.width - 2f * pad;
        float height = area.height - 2f * pad;
        // With em 0.01 the advance is 0.0082, so an inset width of 0.1 gives floor(12.19) = 12
        // columns.
        int columns = Mathf.Max(0, Mathf.FloorToInt(width / advance));
        float capHeight = 1.28f * em;
        // One row needs a full cap height and each further row one line pitch. With em 0.01 and an
        // inset height of 0.05: cap 0.0128, pitch 0.015, so 1 + floor(0.0372 / 0.015) = 3 rows.
        int rows = height >= capHeight ? 1 + Mathf.FloorToInt((height - capHeight) / lineHeight) : 0;
        return new Metrics(columns, rows, advance, lineHeight, em, em * StrokeEm, pad);
    }

    public static int Capacity(MemoSheet sheet)
    {
        return Measure(sheet).Capacity;
    }

    public static void Draw(InkMeshBuilder builder, MemoSheet sheet, string text)
    {
        builder.Clear();

        Metrics m = Measure(sheet);
        // A sheet too small for even one cell draws nothing, and builder.Clear has already erased
        // the old text.
        if (m.Columns == 0 || m.Rows == 0) { return; }

        List<string> lines = WrapLines(text ?? string.Empty, m.Columns, m.Rows);
        List<Vector2> points = new List<Vector2>();
        for (int row = 0; row < lines.Count; row++)
        {
            string line = lines[row];
            float capTop = m.Pad + row * m.LineHeight;
            // A wrapped line is never longer than Columns; this bound only keeps a glyph off the
            // sheet's edge.
            for (int col = 0; col < line.Length && col < m.Columns; col++)
            {
                float[][] glyph = StrokeFont.Get(line[col]);
                if (glyph == null) { continue; }
                float left = m.Pad + col * m.Advance;
                DrawGlyph(builder, sheet, glyph, points, left, capTop, m.CapHeight, m.StrokeWidth);
            }
        }
    }

    private static void DrawGlyph(InkMeshBuilder builder, MemoSheet sheet, float[][] glyph, List<Vector2> points, float left, float capTop, float h, float width)
    {
        foreach (float[] stroke in glyph)
        {
            points.Clear();
            for (int i = 0; i + 1 < stroke.Length; i += 2)
            {
                // Stroke points are in cap-height units with y pointing up, so y is flipped
                // against the top of the row. An odd trailing coordinate is ignored.
                float holderX = left + stroke[i] * h;
                float holderY = capTop + (1f - stroke[i + 1]) * h;
                points.Add(sheet.HolderToMesh(holderX, holderY));
            }
            builder.Polyline(points, width, TextLift, Palette.DarkInk);
        }
    }

    // Tabs become spaces and runs of spaces collapse to single ones, and anything the font can't spell is drawn as a question mark rather than
    // dropped, so the note shows the author's words instead of silently failing to say them.
    private static List<string> WrapLines(string text, int cols, int maxRows)
    {
        List<string> lines = new List<string>();
        StringBuilder line = new StringBuilder();
        foreach (string paragraph in Normalize(text).Split('\n'))
        {
            line.Clear();
            foreach (string word in SplitWords(paragraph))
            {
                string rest = word;
                // A word longer than a full line is cut into chunks of cols characters. Any partly
                // filled line is flushed first so the chunks start on lines of their own.
                while (rest.Length > cols)
                {
                    if (line.Length > 0 && !Push(lines, line.ToString(), maxRows)) { return lines; }
                    line.Length = 0;
                    if (!Push(lines, rest.Substring(0, cols), maxRows)) { return lines; }
                    rest = rest.Substring(cols);
                }
                // The +1 counts the space that joins the word to the text already on the line.
                int fit = line.Length == 0 ? rest.Length : line.Length + 1 + rest.Length;
                if (fit <= cols)
                {
                    if (line.Length > 0) { line.Append(' '); }
                    line.Append(rest);
                    continue;
                }
                if (!Push(lines, line.ToString(), maxRows)) { return lines; }
                line.Length = 0;
                line.Append(rest);
            }
            // Every paragraph flushes its last line, even an empty one, so blank lines in the text
            // still take up a row.
            if (!Push(lines, line.ToString(), maxRows)) { return lines; }
        }
        return lines;
    }

    private static bool Push(List<string> lines, string line, int maxRows)
    {
        lines.Add(line);
        // Returns false once maxRows lines are held, and the caller stops there; text past the
        // last row is dropped.
        return lines.Count < maxRows;
    }

    private static IEnumerable<string> SplitWords(string paragraph)
    {
        return paragraph.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
    }

    private static string Normalize(string text)
    {
        StringBuilder sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (c == '\r') { continue; }
            if (c == '\n') { sb.Append('\n'); continue; }
            // Spaces are not collapsed here; SplitWords with RemoveEmptyEntries does that later.
            if (c == '\t' || c == ' ') { sb.Append(' '); continue; }
            sb.Append(StrokeFont.CanRender(c) ? c : '?');
        }
        return sb.ToString();
    }

    private readonly struct Metrics
    {
        public readonly int Columns;
        public readonly int Rows;
        public readonly float Advance;
        public readonly float LineHeight;
        public readonly float CapHeight;
        public readonly float StrokeWidth;
        public readonly float Pad;

        public Metrics(int columns, int rows, float advance, float lineHeight, float capHeight, float strokeWidth, float pad)
        {
            Columns = columns;
            Rows = rows;
            Advance = advance;
            LineHeight = lineHeight;
            CapHeight = capHeight;
            StrokeWidth = strokeWidth;
            Pad = pad;
        }

        public int Capacity => Columns * Rows;
    }
}
