/*
 * Builds a minimal PDF 1.4 file by hand. Lines are optionally wrapped, split into pages of a fixed
 * line count, and turned into Courier text streams. These are written as numbered objects,
 * followed by a cross-reference table of their byte offsets and a trailer. Each line goes through
 * PdfTextFormat.SanitizeLine and EscapePdfText before it is ASCII-encoded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PayrollSystem.Presentation.Services;

/// <summary>Writes a simple text-based PDF (Courier monospace) suitable for SARS-style reports.</summary>
public static class SimplePdfWriter
{
    private const int MarginBottom = 40;

    /// <param name="wrapWidth">When above zero, lines longer than this many characters wrap at a space.</param>
    /// <param name="fontSize">Body font size; lines that do not fit on a page continue on the next.</param>
    public static void Write(
        string filePath,
        IReadOnlyList<string> lines,
        bool landscape = false,
        int marginLeft = 40,
        int marginTop = 0,
        int wrapWidth = 0,
        int fontSize = 10)
    {
        // A non-positive marginTop falls back to a baseline near the page top: 800 for portrait
        // and 570 for landscape.
        if (marginTop <= 0)
            marginTop = landscape ? 570 : 800;

        if (wrapWidth > 0)
            lines = Wrap(lines, wrapWidth);

        // PDF page sizes: A4 portrait = 595x842, A4 landscape = 842x595
        var pageSize = landscape ? "[0 0 842 595]" : "[0 0 595 842]";

        // Objects 1-6 are the catalog, page list, first page, fonts and first page content;
        // each further page adds a page object and its content after them.
        var linesPerPage = Math.Max(1, (marginTop - MarginBottom) / (fontSize + 3));
        // Lines per page is the usable height divided by the leading, fontSize + 3. For example,
        // portrait at size 10 gives (800 − 40) / 13 = 58, so 120 lines make (120 + 57) / 58 = 3
        // pages. An empty list still yields one page.
        var pageCount = Math.Max(1, (lines.Count + linesPerPage - 1) / linesPerPage);
        var objects = new string[4 + 2 * pageCount];
        var kids = new List<string>();
        objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
        objects[3] = "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>";
        objects[4] = "<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold >>";
        for (var page = 0; page < pageCount; page++)
        {
            // Page 0 uses objects 3 and 6, and page p ≥ 1 uses 5 + 2p and 6 + 2p. Page 1 therefore
            // gets 7/8 and page 2 gets 9/10, filling the array of 4 + 2·pageCount slots with no
            // gaps.
            var pageId = page == 0 ? 3 : 5 + 2 * page;
            var contentId = page == 0 ? 6 : pageId + 1;
            var pageLines = lines.Skip(page * linesPerPage).Take(linesPerPage).ToList();
            var pdfContent = BuildPdfContent(pageLines, marginLeft, marginTop, fontSize, page == 0);
            // /Length must be the stream's byte count; ASCII encoding gives one byte per
            // character.
            var bytes = Encoding.ASCII.GetBytes(pdfContent);
            kids.Add($"{pageId} 0 R");
            objects[pageId - 1] = $"<< /Type /Page /Parent 2 0 R /MediaBox {pageSize} /Resources << /Font << /F1 4 0 R /F2 5 0 R >> >> /Contents {contentId} 0 R >>";
            objects[contentId - 1] = $"<< /Length {bytes.Length} >>\nstream\n{pdfContent}\nendstream";
        }

        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pageCount} >>";

        using var fs = new FileStream(filePath, FileMode.Create);
        using var sw = new StreamWriter(fs, Encoding.ASCII);

        sw.WriteLine("%PDF-1.4");
        // Index 0 is a placeholder for the free entry, so offsets[i] belongs to object i.
        var offsets = new List<long> { 0L };

        for (var i = 0; i < objects.Length; i++)
        {
            // Flushing before reading Position makes each offset include all buffered text, so the
            // xref points at the exact start of the object.
            sw.Flush();
            offsets.Add(fs.Position);
            sw.WriteLine($"{i + 1} 0 obj");
            sw.WriteLine(objects[i]);
            sw.WriteLine("endobj");
        }

        sw.Flush();
        var xrefPos = fs.Position;
        sw.WriteLine("xref");
        sw.WriteLine($"0 {objects.Length + 1}");
        // Object 0 is the free-list head, and the in-use entries follow with their offsets
        // zero-padded to ten digits.
        sw.WriteLine("0000000000 65535 f ");
        for (var i = 1; i < offsets.Count; i++)
            sw.WriteLine($"{offsets[i]:0000000000} 00000 n ");

        sw.WriteLine("trailer");
        sw.WriteLine($"<< /Size {objects.Length + 1} /Root 1 0 R >>");
        sw.WriteLine("startxref");
        sw.WriteLine(xrefPos.ToString(CultureInfo.InvariantCulture));
        sw.WriteLine("%%EOF");
    }

    private static string BuildPdfContent(IReadOnlyList<string> lines, int marginLeft, int marginTop, int fontSize, bool firstPage)
    {
        var sb = new StringBuilder();
        sb.AppendLine("BT");
        sb.AppendLine($"/F1 {fontSize} Tf");
        sb.AppendLine($"{marginLeft} {marginTop} Td");
        sb.AppendLine($"{fontSize + 3} TL");

        for (var i = 0; i < lines.Count; i++)
        {
            var text = PdfTextFormat.SanitizeLine(lines[i]);
            var escaped = EscapePdfText(text);
            // Only the first line of the first page is set in Courier-Bold at 16 points; the body
            // font is restored afterwards.
            if (i == 0 && firstPage)
            {
                sb.AppendLine($"/F2 16 Tf");
                sb.AppendLine($"({escaped}) Tj T*");
                sb.AppendLine($"/F1 {fontSize} Tf");
            }
            else if (escaped.StartsWith("TOTAL", StringComparison.Ordinal) ||
                     escaped.StartsWith("---", StringComparison.Ordinal) ||
                     escaped.StartsWith("===", StringComparison.Ordinal))
            {
                // Lines starting with TOTAL, --- or === use Courier-Bold at body size, then switch
                // back to the regular face.
                sb.AppendLine($"/F2 {fontSize} Tf");
                sb.AppendLine($"({escaped}) Tj T*");
                sb.AppendLine($"/F1 {fontSize} Tf");
            }
            else
            {
                sb.AppendLine($"({escaped}) Tj T*");
            }
        }
        sb.AppendLine("ET");
        return sb.ToString();
    }

    private static List<string> Wrap(IReadOnlyList<string> lines, int width)
    {
        var wrapped = new List<string>();
        foreach (var line in lines)
        {
            var rest = line;
            while (rest.Length > width)
            {
                // LastIndexOf searches backwards from index width, so a space exactly at width
                // still yields a full-width line. Without a usable space, the line is cut hard at
                // width. For example, width 10 splits "hello world again" into "hello", "world"
                // and "again".
                var cut = rest.LastIndexOf(' ', width);
                if (cut <= 0)
                    cut = width;
                wrapped.Add(rest[..cut].TrimEnd());
                rest = rest[cut..].TrimStart();
            }

            wrapped.Add(rest);
        }

        return wrapped;
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before parentheses are not escaped
    /// again.
    /// </summary>
    private static string EscapePdfText(string text) =>
        text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
