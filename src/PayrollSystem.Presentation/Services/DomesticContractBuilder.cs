/*
 * Builds a household employment contract for one of three worker kinds, either as a WPF
 * FlowDocument for display or as plain text lines written to a PDF. Both outputs come from
 * BuildContentLines, which fills a fixed list of contract lines from household settings and
 * employee data and marks structure with the prefixes "# ", "## ", "### " and "~~", plus empty
 * strings for spacing. Build turns each prefix into a styled paragraph, while BuildPdfLines turns
 * it into plain-text decoration. The blank variants pass empty household and worker objects with
 * blankTemplate set, so personal fields print as fill-in underscores.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;

namespace PayrollSystem.Presentation.Services;

/// <summary>
/// Chooses the label, blank PDF file name and duty text; each switch on it sends DomesticWorker,
/// and any value not named there, to its default domestic-worker branch.
/// </summary>
public enum DomesticContractKind
{
    DomesticWorker,
    Gardener,
    NannyOrCaregiver
}

public static class DomesticContractBuilder
{
    /// <summary>
    /// Character limit handed to SimplePdfWriter.Write by WritePdf; the content lines are not cut
    /// to this width here.
    /// </summary>
    private const int PdfMaxChars = 78;

    /// <summary>
    /// Also used as the job title fallback and in the subtitle line, so changing a label changes
    /// all three places.
    /// </summary>
    public static string GetKindLabel(DomesticContractKind kind) => kind switch
    {
        DomesticContractKind.Gardener => "Gardener (household)",
        DomesticContractKind.NannyOrCaregiver => "Nanny / Caregiver (household)",
        _ => "Domestic Worker / Housekeeper"
    };

    /// <summary>
    /// Returns only a file name with no directory; callers supply the folder.
    /// </summary>
    public static string GetBlankPdfFileName(DomesticContractKind kind) => kind switch
    {
        DomesticContractKind.Gardener => "HomePayroll_Contract_Gardener_Blank.pdf",
        DomesticContractKind.NannyOrCaregiver => "HomePayroll_Contract_Nanny_Caregiver_Blank.pdf",
        _ => "HomePayroll_Contract_Domestic_Worker_Blank.pdf"
    };

    public static FlowDocument BuildBlank(DomesticContractKind kind)
    {
        // With blankTemplate true, almost every value on the blank objects is ignored; they exist
        // because Build takes non-null parameters.
        return Build(kind, CreateBlankHousehold(), CreateBlankWorker(kind), null, blankTemplate: true);
    }

    public static FlowDocument Build(
        DomesticContractKind kind,
        CompanyPayrollSettings household,
        Employee worker,
        string? workAddress,
        bool blankTemplate = false)
    {
        // Prefix tests never overlap: "## x" does not start with "# " because its second character
        // is '#', so the order of the checks does not matter.
        var lines = BuildContentLines(kind, household, worker, workAddress, blankTemplate);
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            PagePadding = new Thickness(48),
            ColumnWidth = 640
        };

        foreach (var line in lines)
        {
            // Slicing removes the marker and its space, e.g. "### 1. Parties" becomes the heading
            // "1. Parties"; a line starting with '#' but no space falls through to a normal
            // paragraph.
            if (line.StartsWith("# ", StringComparison.Ordinal))
                doc.Blocks.Add(Title(line[2..]));
            else if (line.StartsWith("## ", StringComparison.Ordinal))
                doc.Blocks.Add(Sub(line[3..]));
            else if (line.StartsWith("### ", StringComparison.Ordinal))
                doc.Blocks.Add(Heading(line[4..]));
            else if (line == "")
                doc.Blocks.Add(new Paragraph(new Run(" ")) { Margin = new Thickness(0, 6, 0, 0) });
            else if (line.StartsWith("~~", StringComparison.Ordinal))
                doc.Blocks.Add(Footer(line[2..]));
            else
                doc.Blocks.Add(Para(line));
        }

        return doc;
    }

    /// <summary>
    /// Unlike Build, blankTemplate defaults to true here, so passing a household and worker without
    /// setting it to false still produces the blank form.
    /// </summary>
    public static IReadOnlyList<string> BuildPdfLines(
        DomesticContractKind kind,
        CompanyPayrollSettings? household = null,
        Employee? worker = null,
        string? workAddress = null,
        bool blankTemplate = true)
    {
        // Null arguments are replaced with blank objects so that BuildContentLines always gets
        // non-null input.
        household ??= CreateBlankHousehold();
        worker ??= CreateBlankWorker(kind);
        var lines = BuildContentLines(kind, household, worker, workAddress, blankTemplate);
        var pdfLines = new List<string>();
        foreach (var line in lines)
        {
            // Example mapping: "### 5. Leave" becomes "--- 5. Leave ---", titles are upper-cased,
            // and empty strings pass through as blank lines.
            if (line.StartsWith("# ", StringComparison.Ordinal))
                pdfLines.Add(line[2..].ToUpperInvariant());
            else if (line.StartsWith("## ", StringComparison.Ordinal))
                pdfLines.Add(line[3..]);
            else if (line.StartsWith("### ", StringComparison.Ordinal))
                pdfLines.Add("--- " + line[4..] + " ---");
            else if (line.StartsWith("~~", StringComparison.Ordinal))
                pdfLines.Add(line[2..]);
            else
                pdfLines.Add(line);
        }

        return pdfLines;
    }

    /// <summary>
    /// Uses every default of BuildPdfLines, so the output is always the blank template for the
    /// given kind.
    /// </summary>
    public static void WriteBlankPdf(string filePath, DomesticContractKind kind) =>
        WritePdf(filePath, BuildPdfLines(kind));

    public static void WritePdf(string filePath, IReadOnlyList<string> lines) =>
        SimplePdfWriter.Write(filePath, lines, false, 50, 790, PdfMaxChars, 9);

    private static IReadOnlyList<string> BuildContentLines(
        DomesticContractKind kind,
        CompanyPayrollSettings household,
        Employee worker,
        string? workAddress,
        bool blankTemplate)
    {
        // Serves both as the blank-form marker and as the fallback for missing data, so a
        // completed contract shows underscores wherever a value is absent.
        const string lineFill = "______________________________";

        // Household fields follow one rule: blank mode or a null or whitespace value gives
        // lineFill, otherwise the trimmed value.
        var employerName = blankTemplate || string.IsNullOrWhiteSpace(household.CompanyName)
            ? lineFill
            : household.CompanyName.Trim();
        var employerUif = blankTemplate || string.IsNullOrWhiteSpace(household.UIFReferenceNumber)
            ? lineFill
            : household.UIFReferenceNumber!.Trim();
        var employerComp = blankTemplate || string.IsNullOrWhiteSpace(household.CoidaRegistrationNumber)
            ? lineFill
            : household.CoidaRegistrationNumber!.Trim();

        // With empty first and last names the interpolation gives " ", which trims to "", and the
        // next check swaps in lineFill.
        var workerName = blankTemplate ? lineFill : $"{worker.FirstName} {worker.LastName}".Trim();
        if (string.IsNullOrWhiteSpace(workerName))
            workerName = lineFill;
        // Unlike the household fields, ID and worker UIF numbers are printed as stored, without
        // trimming.
        var idNumber = blankTemplate || string.IsNullOrWhiteSpace(worker.IdNumber) ? lineFill : worker.IdNumber!;
        var workerUif = blankTemplate || string.IsNullOrWhiteSpace(worker.UifNumber) ? lineFill : worker.UifNumber!;
        // The job title never becomes underscores: blank mode and an empty JobTitle both use the
        // kind label.
        var jobTitle = blankTemplate
            ? GetKindLabel(kind)
            : string.IsNullOrWhiteSpace(worker.JobTitle) ? GetKindLabel(kind) : worker.JobTitle;
        var placeOfWork = blankTemplate || string.IsNullOrWhiteSpace(workAddress) ? lineFill : workAddress!.Trim();

        // Filled only when HoursPerWeek is positive; HoursPerDay is printed even if zero. Format
        // "0.##" drops trailing zeros, e.g. 37.5 and 7.5 give "37.5 hrs/week (typical 7.5
        // hrs/day)".
        var hoursLine = !blankTemplate && worker.HoursPerWeek > 0m
            ? $"{worker.HoursPerWeek:0.##} hrs/week (typical {worker.HoursPerDay:0.##} hrs/day)"
            : "________ hrs/week / ________ hrs/day";
        // In completed mode FormatTimeWindow always returns text, so this line never shows
        // underscores there.
        var ordinaryRange = blankTemplate
            ? "________ to ________"
            : FormatTimeWindow(worker.OrdinaryStartTime, worker.OrdinaryEndTime);
        var workDays = blankTemplate ? lineFill : FormatWorkDays(worker);
        var scheduleNotes = blankTemplate || string.IsNullOrWhiteSpace(worker.ScheduleNotes)
            ? string.Empty
            : worker.ScheduleNotes!.Trim();

        // A zero or negative salary prints the fill-in wage even on a completed contract; N2
        // follows the current culture, e.g. 4500 monthly gives "R 4,500.00 per month" under an
        // English culture.
        var wageLine = !blankTemplate && worker.BasicSalary > 0m
            ? $"R {worker.BasicSalary:N2} per {DescribeFrequency(worker.PayFrequency)}"
            : "R ____________ per week / fortnight / month";
        // An unset start date, equal to its type's default value, prints the fill-in pattern; the
        // month name follows the current culture.
        var startDate = blankTemplate || worker.StartDate == default
            ? "____ / ____________ / 20____"
            : worker.StartDate.ToString("d MMMM yyyy");
        var mode = blankTemplate ? "BLANK FILL-IN FORM" : "COMPLETED FROM HOMEPAYROLL";

        // The prefixes in these lines are the markup read by Build and BuildPdfLines, so new lines
        // must use the same markers.
        return new List<string>
        {
            "# HOME PAYROLL - HOUSEHOLD EMPLOYMENT CONTRACT",
            $"## {GetKindLabel(kind)} | Private household | {mode}",
            "",
            "Practical template for written particulars of employment for a domestic",
            "worker in a private household (Sectoral Determination 7 / BCEA basics).",
            "This is NOT legal advice. Complete blanks, sign, and keep a copy.",
            "",
            "### 1. Parties",
            $"Employer (household name): {employerName}",
            $"Employer UIF registration no.: {employerUif}",
            $"Workmen's Comp. (COIDA) reg. no.: {employerComp}",
            $"Worker full name: {workerName}",
            $"Worker ID / passport number: {idNumber}",
            $"Worker UIF number: {workerUif}",
            $"Place of work (household address): {placeOfWork}",
            "",
            "### 2. Job and start date",
            $"Job / household role: {jobTitle}",
            $"Start date: {startDate}",
            JobDescription(kind),
            "",
            "### 3. Hours of work",
            $"Ordinary hours: {hoursLine}",
            $"Ordinary times (as determined by employer): {ordinaryRange}",
            $"Work days / hours: {workDays}",
            string.IsNullOrEmpty(scheduleNotes) ? "Schedule notes: (none)" : $"Schedule notes: {scheduleNotes}",
            "Ordinary hours will not exceed Sectoral Determination 7 maximums",
            "(commonly up to 45 ordinary hours per week). Overtime, meal intervals,",
            "rest days and public holidays will be dealt with as required by law.",
            "",
            "### 4. Wage and payment",
            $"Wage: {wageLine}",
            "Wage will not be less than the domestic worker National Minimum Wage",
            "(or any higher agreed amount). Pay by EFT or cash on the agreed pay day,",
            "with a payslip.",
            $"Pay day each period: {lineFill}",
            "",
            "### 5. Leave",
            "Annual leave, sick leave and family responsibility leave will be granted",
            "in line with the BCEA and Sectoral Determination 7 (as amended).",
            "Maternity / parental leave will follow applicable law.",
            "Leave may be tracked in HomePayroll.",
            "",
            "### 6. UIF, PAYE, COIDA and other statutory items",
            "Employer UIF, worker UIF and COIDA (workmen's compensation) numbers",
            "are recorded in section 1 above where issued.",
            "Where required, the employer registers and contributes for UIF.",
            "PAYE uses the normal SARS tax tables if remuneration is taxable.",
            "COIDA registration protects against personal liability for workplace",
            "injuries. SDL usually only applies if annual payroll exceeds R500,000.",
            "ETI does NOT apply to domestic workers in a private household.",
            "",
            "### 7. Accommodation / meals (if any)",
            "Live-in / meals arrangement (or write Not applicable):",
            lineFill,
            lineFill,
            "",
            "### 8. Notice and ending employment",
            "Either party may end this contract by written notice as required by the",
            "BCEA (often 1 week if employed 6 months or less, or 4 weeks if longer —",
            "confirm current rules). On termination, outstanding wages and leave pay",
            "due by law will be paid.",
            "",
            "### 9. General",
            "Both parties will treat each other with respect. The worker will perform",
            "duties diligently. The employer will provide a safe workplace and comply",
            "with applicable labour and tax law.",
            "",
            "### 10. Signatures",
            "Signed at ____________________ on this _____ day of __________ 20____",
            "",
            "____________________________    ____________________________",
            "Employer (household) signature     Worker signature",
            "",
            $"Employer name: {employerName}",
            $"Worker name: {workerName}",
            $"Employer UIF reg. no.: {employerUif}",
            $"COIDA reg. no.: {employerComp}",
            $"Worker UIF number: {workerUif}",
            "",
            "____________________________",
            "Witness (optional)",
            "",
            $"~~HomePayroll | {DateTime.Now:yyyy-MM-dd} | Template only - not legal advice"
        };
    }

    /// <summary>
    /// Null and empty values here trip the whitespace checks in BuildContentLines, so even with
    /// blankTemplate false these fields fall back to lineFill.
    /// </summary>
    private static CompanyPayrollSettings CreateBlankHousehold() => new()
    {
        CompanyName = string.Empty,
        UIFReferenceNumber = null,
        CoidaRegistrationNumber = null
    };

    /// <summary>
    /// Zero salary and hours send the wage and hours lines to their fill-in text whatever
    /// blankTemplate is.
    /// </summary>
    private static Employee CreateBlankWorker(DomesticContractKind kind) => new()
    {
        FirstName = string.Empty,
        LastName = string.Empty,
        JobTitle = GetKindLabel(kind),
        UifNumber = null,
        BasicSalary = 0m,
        HoursPerWeek = 0m,
        HoursPerDay = 0m
    };

    /// <summary>
    /// Values are trimmed and printed without parsing: "08:00" and "17:00" give "08:00 to 17:00",
    /// only an end gives "until 17:00", only a start gives "from 08:00", and neither gives the
    /// agreed text.
    /// </summary>
    private static string FormatTimeWindow(string? start, string? end)
    {
        var hasStart = !string.IsNullOrWhiteSpace(start);
        var hasEnd = !string.IsNullOrWhiteSpace(end);

        if (!hasStart && !hasEnd)
            return "as agreed / to be completed";

        if (hasStart && hasEnd)
            return $"{start!.Trim()} to {end!.Trim()}";

        if (!hasStart)
            return $"until {end!.Trim()}";

        return $"from {start!.Trim()}";
    }

    private static string FormatWorkDays(Employee worker)
    {
        // Lists only days with positive hours, Monday to Sunday, e.g. Mon 8 and Wed 4.5 give "Mon
        // 8h, Wed 4.5h"; with no such day it returns the agreed text.
        var parts = new List<string>();
        Add("Mon", worker.HoursMonday);
        Add("Tue", worker.HoursTuesday);
        Add("Wed", worker.HoursWednesday);
        Add("Thu", worker.HoursThursday);
        Add("Fri", worker.HoursFriday);
        Add("Sat", worker.HoursSaturday);
        Add("Sun", worker.HoursSunday);
        if (parts.Count == 0)
            return "as agreed / to be completed";

        return string.Join(", ", parts);

        // Local function declared after the return; it captures parts and is called by the Add
        // lines above.
        void Add(string day, decimal h)
        {
            if (h > 0m)
                parts.Add($"{day} {h:0.##}h");
        }
    }

    /// <summary>
    /// Any frequency other than weekly or fortnightly, including values not named here, is
    /// described as a month.
    /// </summary>
    private static string DescribeFrequency(PayFrequency frequency) => frequency switch
    {
        PayFrequency.Weekly => "week",
        PayFrequency.Fortnightly => "fortnight",
        _ => "month"
    };

    /// <summary>
    /// Each description is one long string, added as a single line in both the FlowDocument and the
    /// PDF lines.
    /// </summary>
    private static string JobDescription(DomesticContractKind kind) => kind switch
    {
        DomesticContractKind.Gardener =>
            "Main duties: garden and outdoor household maintenance as reasonably instructed (lawn, beds, watering, light outdoor cleaning), within ordinary hours.",
        DomesticContractKind.NannyOrCaregiver =>
            "Main duties: care and supervision of children and/or elderly / dependent persons in the household as reasonably instructed, within ordinary hours.",
        _ => "Main duties: general domestic work in the private household as reasonably instructed (cleaning, laundry, kitchen and related tasks), within ordinary hours."
    };

    /// <summary>
    /// Title, Sub, Heading, Para and Footer hold the only styling for the FlowDocument; the PDF
    /// path ignores them.
    /// </summary>
    private static Paragraph Title(string text) => new(new Bold(new Run(text)))
    {
        FontSize = 15,
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 0, 0, 4)
    };

    private static Paragraph Sub(string text) => new(new Run(text))
    {
        FontSize = 10,
        TextAlignment = TextAlignment.Center,
        Foreground = Brushes.DimGray,
        Margin = new Thickness(0, 0, 0, 10)
    };

    /// <summary>
    /// The top margin of 12 is what visually separates numbered sections.
    /// </summary>
    private static Paragraph Heading(string text) => new(new Bold(new Run(text)))
    {
        FontSize = 12,
        Margin = new Thickness(0, 12, 0, 4)
    };

    private static Paragraph Para(string text) => new(new Run(text))
    {
        TextAlignment = TextAlignment.Left,
        Margin = new Thickness(0, 0, 0, 2),
        LineHeight = 16
    };

    /// <summary>
    /// The top margin of 20 sets the "~~" footer apart from the signature block above it.
    /// </summary>
    private static Paragraph Footer(string text) => new(new Run(text))
    {
        FontSize = 9,
        Foreground = Brushes.Gray,
        Margin = new Thickness(0, 20, 0, 0)
    };
}
