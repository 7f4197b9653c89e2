/*
 * Formats numbers for the text PDFs with invariant rules, using a plain space for thousands and a
 * comma for decimals. It also maps three Unicode space characters to plain spaces before lines are
 * encoded.
 */
using System.Globalization;

namespace PayrollSystem.Presentation.Services;

/// <summary>Monospace-friendly money and value formatting (South African space as thousands separator).</summary>
public static class PdfTextFormat
{
    private static readonly NumberFormatInfo SaPdf = CreateSaPdfNumberFormat();

    private static NumberFormatInfo CreateSaPdfNumberFormat()
    {
        var nf = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        nf.NumberGroupSeparator = "\u0020";
        nf.NumberDecimalSeparator = ",";
        return nf;
    }

    /// <summary>
    /// 1234567.891m becomes "1 234 567,89"; the width overload left-pads that string for
    /// right-aligned columns.
    /// </summary>
    public static string Money(decimal value) => value.ToString("N2", SaPdf);

    public static string Money(decimal value, int width) => Money(value).PadLeft(width);

    public static string Decimal(decimal value, string format) => value.ToString(format, SaPdf);

    public static string SanitizeLine(string line) =>
        line.Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace('\u2009', ' ');
}
