using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PayrollSystem.Presentation.Services;

/// <summary>Writes a simple text-based PDF (Courier monospace) suitable for SARS-style reports.</summary>
public static class SimplePdfWriter
{
    public static void Write(
        string filePath,
        IReadOnlyList<string> lines,
        bool landscape = false,
        int marginLeft = 40,
        int marginTop = 0)
    {
        if (marginTop <= 0)
            marginTop = landscape ? 570 : 800;

        var pdfContent = BuildPdfContent(lines, marginLeft, marginTop);
        var bytes = Encoding.ASCII.GetBytes(pdfContent);

        // PDF page sizes: A4 portrait = 595x842, A4 landscape = 842x595
        var pageSize = landscape ? "[0 0 842 595]" : "[0 0 595 842]";

        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox {pageSize} /Resources << /Font << /F1 4 0 R /F2 5 0 R >> >> /Contents 6 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold >>",
            $"<< /Length {bytes.Length} >>\nstream\n{pdfContent}\nendstream"
        };

        using var fs = new FileStream(filePath, FileMode.Create);
        using var sw = new StreamWriter(fs, Encoding.ASCII);

        sw.WriteLine("%PDF-1.4");
        var offsets = new List<long> { 0L };

        for (var i = 0; i < objects.Count; i++)
        {
            sw.Flush();
            offsets.Add(fs.Position);
            sw.WriteLine($"{i + 1} 0 obj");
            sw.WriteLine(objects[i]);
            sw.WriteLine("endobj");
        }

        sw.Flush();
        var xrefPos = fs.Position;
        sw.WriteLine("xref");
        sw.WriteLine($"0 {objects.Count + 1}");
        sw.WriteLine("0000000000 65535 f ");
        for (var i = 1; i < offsets.Count; i++)
            sw.WriteLine($"{offsets[i]:0000000000} 00000 n ");

        sw.WriteLine("trailer");
        sw.WriteLine($"<< /Size {objects.Count + 1} /Root 1 0 R >>");
        sw.WriteLine("startxref");
        sw.WriteLine(xrefPos.ToString(CultureInfo.InvariantCulture));
        sw.WriteLine("%%EOF");
    }

    private static string BuildPdfContent(IReadOnlyList<string> lines, int marginLeft, int marginTop)
    {
        var sb = new StringBuilder();
        sb.AppendLine("BT");
        sb.AppendLine($"/F1 10 Tf");
        sb.AppendLine($"{marginLeft} {marginTop} Td");
        sb.AppendLine("13 TL");

        for (var i = 0; i < lines.Count; i++)
        {
            var text = PdfTextFormat.SanitizeLine(lines[i]);
            var escaped = EscapePdfText(text);
            if (i == 0)
            {
                sb.AppendLine($"/F2 16 Tf");
                sb.AppendLine($"({escaped}) Tj T*");
                sb.AppendLine($"/F1 10 Tf");
            }
            else if (escaped.StartsWith("TOTAL", StringComparison.Ordinal) ||
                     escaped.StartsWith("---", StringComparison.Ordinal) ||
                     escaped.StartsWith("===", StringComparison.Ordinal))
            {
                sb.AppendLine($"/F2 10 Tf");
                sb.AppendLine($"({escaped}) Tj T*");
                sb.AppendLine($"/F1 10 Tf");
            }
            else
            {
                sb.AppendLine($"({escaped}) Tj T*");
            }
        }
        sb.AppendLine("ET");
        return sb.ToString();
    }

    private static string EscapePdfText(string text) =>
        text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
