/*
 * Backs a WPF window that loads a year's IRP5 certificate data from Irp5CertificateService and
 * shows one grid row per employee with column totals. It also exports single or bulk plain-text
 * PDFs and an e@syFile CSV. BtnLoad_Click must run first: it fills _loadedDtos, _certificates and
 * _loadedYear, which every export handler reads. The PDF paths work from the flattened Irp5Row
 * copies, while the CSV export passes the original DTOs to EasyFileIrp5ExportService. Missing tax
 * numbers and unmapped source codes are reported as warnings during load, but loading still goes
 * ahead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using PayrollSystem.Application.Dtos.Reports;
using PayrollSystem.Application.Services;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;
using PayrollSystem.Presentation.Services;

namespace PayrollSystem.Presentation.Views;

public partial class Irp5CertificatesWindow : Window
{
    /// <summary>
    /// Produces the per-employee certificate DTOs for a given year; it is called only from
    /// BtnLoad_Click.
    /// </summary>
    private readonly Irp5CertificateService _service;
    private readonly PayrollDbContext _db;
    /// <summary>
    /// Grid rows built by the most recent load; BtnView_Click and BtnExportAll_Click read from this
    /// list.
    /// </summary>
    private List<Irp5Row> _certificates = new();
    /// <summary>
    /// DTOs kept exactly as the service returned them, so the e@syFile CSV is built from the full
    /// data rather than the flattened rows.
    /// </summary>
    private List<Irp5CertificateDto> _loadedDtos = new();
    /// <summary>
    /// Year of the last successful load. It is used in PDF file names and in the CSV tax year code,
    /// even if the text box has been edited since.
    /// </summary>
    private int _loadedYear;

    public Irp5CertificatesWindow(
        Irp5CertificateService service,
        PayrollDbContext db)
    {
        // The dependencies are checked before InitializeComponent, so a null argument fails before
        // any UI is built.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        InitializeComponent();
        // From March onward the current calendar year is the default; in January and February the
        // previous year is suggested instead.
        txtTaxYear.Text = DateTime.Now.Month >= 3
            ? DateTime.Now.Year.ToString()
            : (DateTime.Now.Year - 1).ToString();
    }

    // ─── Load ────────────────────────────────────────────────────────

    private void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        // Any text that is not an integer stops the load, and the data from the previous load
        // stays in place.
        if (!int.TryParse(txtTaxYear.Text, out var year))
        {
            ShowWarn("Please enter a valid tax year (e.g. 2027).");
            return;
        }

        var dtos = _service.BuildCertificates(year);
        // The new results replace the previous load's state before the warnings are shown, so the
        // export handlers always see the latest year.
        _loadedDtos = dtos;
        _loadedYear = year;

        var missingTaxRows = dtos.Where(d => d.HasMissingTaxNumber).ToList();
        var missingTaxNames = missingTaxRows.Select(
            d => $"  {d.EmployeeNumber} — {d.EmployeeFullName}");

        // This is only a warning: employees without a tax number are still loaded and exported,
        // and their PDFs mark the field as missing.
        if (missingTaxRows.Count > 0)
        {
            var taxWarning = new StringBuilder();
            taxWarning.AppendLine("WARNING: The following employees have no SARS tax number.");
            taxWarning.AppendLine("SARS will reject eFiling submissions for these employees.");
            taxWarning.AppendLine("Please update their tax numbers before submitting.");
            taxWarning.AppendLine();
            foreach (var line in missingTaxNames)
                taxWarning.AppendLine(line);

            MessageBox.Show(
                taxWarning.ToString(),
                "Missing Tax Numbers",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // Flattens each DTO into a grid row. Null ID, tax and reference numbers become empty
        // strings, and earnings are summed per exact source code. An earning whose code is neither
        // "3601" nor "3605" still counts in GrossEarnings but appears in neither column.
        _certificates = dtos.Select(d => new Irp5Row
        {
            EmployeeNumber        = d.EmployeeNumber,
            EmployeeFullName      = d.EmployeeFullName,
            EmployeeIdNumber      = d.EmployeeIdNumber ?? string.Empty,
            EmployeeTaxNumber     = d.EmployeeTaxNumber ?? string.Empty,
            HasMissingTaxNumber   = d.HasMissingTaxNumber,
            HasUnmappedSourceCodes = d.HasUnmappedSourceCodes,
            Code3601              = d.Earnings.Where(x => x.SourceCode == "3601").Sum(x => x.Amount),
            Code3605              = d.Earnings.Where(x => x.SourceCode == "3605").Sum(x => x.Amount),
            GrossEarnings         = d.GrossEarnings,
            PayeTotal             = d.PayeTotal,
            UifEmployeeTotal      = d.UifEmployeeTotal,
            UifEmployerTotal      = d.UifEmployerTotal,
            SdlTotal              = d.SdlTotal,
            NetPayTotal           = d.NetPayTotal,
            CompanyName           = d.CompanyName,
            CompanyPayeRef        = d.CompanyPayeReferenceNumber ?? string.Empty,
            CompanyUifRef         = d.CompanyUifReferenceNumber ?? string.Empty,
            TaxYearLabel          = d.TaxYearLabel,
            TaxYearStartDate      = d.TaxYearStartDate,
            TaxYearEndDate        = d.TaxYearEndDate,
            EmployeeStartDate     = d.EmployeeStartDate,
            EmployeeEndDate       = d.EmployeeEndDate,
            EarningLines          = d.Earnings
                .Select(x => (x.SourceCode ?? "????", x.Description, x.Amount))
                .ToList(),
            DeductionLines        = d.Deductions
                .Select(x => (x.SourceCode ?? "????", x.Description, x.Amount))
                .ToList(),
        }).ToList();

        // Only DTOs flagged as unmapped are checked. Within them, an earning is listed when it has
        // a non-zero amount and a blank code. A deduction also has to pass
        // IsReportableEmployeeDeduction, so deductions it rejects are left out of the warning.
        var unmappedDtos = dtos.Where(d => d.HasUnmappedSourceCodes).ToList();
        var unmappedLines = unmappedDtos
            .SelectMany(d =>
                d.Earnings
                    .Where(x => x.Amount != 0 && string.IsNullOrWhiteSpace(x.SourceCode))
                    .Select(x => $"  {d.EmployeeNumber} — {x.Description} (earning)")
                    .Concat(
                        d.Deductions
                            .Where(
                                x => x.Amount != 0
                                     && string.IsNullOrWhiteSpace(x.SourceCode)
                                     && Irp5SourceCodeResolver.IsReportableEmployeeDeduction(
                                         x.Description))
                            .Select(x =>
                                $"  {d.EmployeeNumber} — {x.Description} (deduction)")))
            .Distinct()
            .Take(26)
            .ToList();

        // Take(26) fetches one line more than is shown. With 26 lines, 25 are printed along with
        // the omitted-lines note; with 25 or fewer, all of them print and no note appears.
        // Distinct drops repeated employee/description pairs first.
        if (unmappedLines.Count > 0)
        {
            var unmappedWarning = new StringBuilder();
            unmappedWarning.AppendLine("WARNING: The following lines still need IRP5 source codes");
            unmappedWarning.AppendLine("before eFiling / e@syFile submission.");
            unmappedWarning.AppendLine("(Loans, garnishees, and union fees are not listed — they are not on IRP5.)");
            unmappedWarning.AppendLine();
            foreach (var line in unmappedLines.Take(25))
                unmappedWarning.AppendLine(line);
            if (unmappedLines.Count > 25)
                unmappedWarning.AppendLine("  … additional lines omitted");

            MessageBox.Show(
                unmappedWarning.ToString(),
                "Unmapped IRP5 Source Codes",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // The grid is bound only after the warning boxes close, so the rows appear once the user
        // has acknowledged them.
        dgIrp5.ItemsSource = _certificates;

        txtTotal3601.Text   = $"R {_certificates.Sum(r => r.Code3601):N2}";
        txtTotal3605.Text   = $"R {_certificates.Sum(r => r.Code3605):N2}";
        txtTotalGross.Text  = $"R {_certificates.Sum(r => r.GrossEarnings):N2}";
        txtTotalPaye.Text   = $"R {_certificates.Sum(r => r.PayeTotal):N2}";
        // The UIF total shows only the employee contribution, which matches the figure printed on
        // each certificate.
        txtTotalUif.Text    = $"R {_certificates.Sum(r => r.UifEmployeeTotal):N2}";
        txtTotalSdl.Text    = $"R {_certificates.Sum(r => r.SdlTotal):N2}";
        txtTotalNet.Text    = $"R {_certificates.Sum(r => r.NetPayTotal):N2}";
        // The missing-count suffix is added only when at least one employee lacks a tax number,
        // for example "12 certificate(s) loaded. 2 missing tax number(s)."
        txtStatus.Text      = _certificates.Count > 0
            ? $"{_certificates.Count} certificate(s) loaded." +
              (missingTaxRows.Count > 0 ? $" {missingTaxRows.Count} missing tax number(s)." : string.Empty)
            : "No certificates found for this tax year.";
    }

    // ─── View Certificate ─────────────────────────────────────────────

    private void BtnView_Click(object sender, RoutedEventArgs e)
    {
        // Handles both the case of no selection and a selected item that is not an Irp5Row.
        if (dgIrp5.SelectedItem is not Irp5Row cert)
        {
            ShowWarn("Please select an employee first.");
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title    = "Export IRP5 Certificate PDF",
            Filter   = "PDF files (*.pdf)|*.pdf",
            FileName = $"IRP5_{cert.EmployeeNumber}_{_loadedYear}.pdf",
        };

        // A cancelled or closed dialog returns false or null; both simply end the handler.
        if (dlg.ShowDialog() != true)
            return;

        // Any exception from building or writing the PDF is shown to the user instead of escaping
        // the click handler.
        try
        {
            ExportCertificatePdf(dlg.FileName, cert);
            MessageBox.Show(
                "IRP5 certificate exported.",
                "IRP5",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Export failed.\n\n{ex.Message}",
                "IRP5",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnExportEasyFile_Click(object sender, RoutedEventArgs e)
    {
        // Checks the DTO list rather than _certificates, because the CSV is built from the DTOs.
        if (_loadedDtos.Count == 0)
        {
            ShowWarn("Load certificates first.");
            return;
        }

        // The parsed value is discarded; the export uses _loadedYear, so the text only has to be a
        // valid integer.
        if (!int.TryParse(txtTaxYear.Text, out _))
        {
            ShowWarn("Enter a valid tax year.");
            return;
        }

        var exportService = new EasyFileIrp5ExportService();
        // Year Y becomes the code "Y-1/Y", the previous year and the loaded year joined by a
        // slash.
        var taxYearCode = $"{_loadedYear - 1}/{_loadedYear}";
        var result = exportService.BuildCsv(_loadedDtos, taxYearCode);
        // A failed build shows the service's message and stops before any file dialog opens.
        if (!result.IsSuccess)
        {
            ShowWarn(result.Message);
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = result.SuggestedFileName,
            Filter   = "CSV files (*.csv)|*.csv",
        };

        // Passing this window as owner keeps the dialog modal to it.
        if (dlg.ShowDialog(this) != true)
            return;

        try
        {
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark at the start of the file.
            File.WriteAllText(dlg.FileName, result.FileContent, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Export failed.\n\n{ex.Message}",
                "e@syFile Export",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Returns so that the success message is not shown after a failed write.
            return;
        }

        var message = result.Message;
        // The warning text itself is not shown here; the user is only reminded that the result
        // reported warnings.
        if (result.Warnings.Count > 0)
            message += "\n\nReview warnings before uploading to SARS eFiling / e@syFile.";

        MessageBox.Show(
            message,
            "e@syFile Export",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    // ─── Export All ───────────────────────────────────────────────────

    private void BtnExportAll_Click(object sender, RoutedEventArgs e)
    {
        // Checks the grid rows, which are the source for the bulk PDF export.
        if (_certificates.Count == 0)
        {
            ShowWarn("Load certificates first.");
            return;
        }

        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title        = "Select folder to save IRP5 PDFs",
            Multiselect  = false,
        };

        if (dlg.ShowDialog(this) != true)
            return;

        // Running counts for the summary box; exported plus failed always equals the number of
        // rows.
        var folder    = dlg.FolderName;
        var exported  = 0;
        var failed    = 0;

        foreach (var cert in _certificates)
        {
            // Each row has its own try/catch, so one failed PDF is counted and the loop moves on
            // to the next employee. No error detail is kept.
            try
            {
                var safeName = cert.EmployeeNumber;
                // Replaces every character that is invalid in file names with an underscore; on
                // Windows an employee number "A/1" becomes "A_1".
                foreach (var ch in Path.GetInvalidFileNameChars())
                    safeName = safeName.Replace(ch, '_');

                var filePath = Path.Combine(folder, $"IRP5_{safeName}_{_loadedYear}.pdf");
                ExportCertificatePdf(filePath, cert);
                exported++;
            }
            catch
            {
                failed++;
            }
        }

        MessageBox.Show(
            $"Export complete.\n\n" +
            $"Exported : {exported}\n" +
            $"Failed   : {failed}\n\n" +
            $"Saved to : {folder}",
            "IRP5 Export",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    // ─── PDF Generator ────────────────────────────────────────────────

    private void ExportCertificatePdf(string path, Irp5Row cert)
    {
        // Builds the certificate as a list of text lines that SimplePdfWriter writes out. Labels
        // are padded to 38 characters so the amounts line up in one column.
        var lines = new List<string>
        {
            "IRP5 / IT3(a) TAX CERTIFICATE",
            "",
            $"Tax Year  : {cert.TaxYearLabel}",
            $"Period    : {cert.TaxYearStartDate:yyyy-MM-dd} to {cert.TaxYearEndDate:yyyy-MM-dd}",
            "",
            $"Employer  : {cert.CompanyName}",
            $"PAYE Ref  : {cert.CompanyPayeRef}",
            $"UIF Ref   : {cert.CompanyUifRef}",
            "",
            new string('-', 60),
            "EMPLOYEE DETAILS",
            new string('-', 60),
            $"Name      : {cert.EmployeeFullName}",
            $"Emp No    : {cert.EmployeeNumber}",
            $"ID Number : {cert.EmployeeIdNumber}",
            $"Tax No    : {(string.IsNullOrWhiteSpace(cert.EmployeeTaxNumber) ? "*** MISSING — SARS eFiling will be rejected ***" : cert.EmployeeTaxNumber)}",
            $"Start Date: {cert.EmployeeStartDate:yyyy-MM-dd}",
            $"End Date  : {(cert.EmployeeEndDate is null ? "Current" : $"{cert.EmployeeEndDate:yyyy-MM-dd}")}",
            "",
            new string('-', 60),
            "INCOME (SARS CODES)",
            new string('-', 60),
            $"3601 - Basic Salary / Regular Income  {PdfTextFormat.Money(cert.Code3601)}",
            $"3605 - Allowances / Other Income      {PdfTextFormat.Money(cert.Code3605)}",
            $"{"Gross Remuneration",-38}{PdfTextFormat.Money(cert.GrossEarnings)}",
            "",
            new string('-', 60),
            "DEDUCTIONS (SARS CODES)",
            new string('-', 60),
            $"4102 - PAYE                           {PdfTextFormat.Money(cert.PayeTotal)}",
            $"4141 - UIF Employee Contribution      {PdfTextFormat.Money(cert.UifEmployeeTotal)}",
            $"4142 - SDL (Employer Levy)            {PdfTextFormat.Money(cert.SdlTotal)}",
            "",
            new string('-', 60),
            "SUMMARY",
            new string('-', 60),
            $"{"Gross Earnings",-38}{PdfTextFormat.Money(cert.GrossEarnings)}",
            $"{"Total PAYE",-38}{PdfTextFormat.Money(cert.PayeTotal)}",
            $"{"Total UIF (Employee)",-38}{PdfTextFormat.Money(cert.UifEmployeeTotal)}",
            $"{"Net Pay (Total)",-38}{PdfTextFormat.Money(cert.NetPayTotal)}",
            "",
            new string('-', 60),
            "EARNINGS DETAIL",
            new string('-', 60),
        };

        // With a four-character code, the code, a space and the description padded to 33
        // characters take up 38 characters, the same width as the summary labels. The "????"
        // placeholder for a null code keeps that width.
        foreach (var (code, desc, amt) in cert.EarningLines)
            lines.Add($"{code} {TrimDesc(desc),-33}{PdfTextFormat.Money(amt)}");

        lines.Add("");
        lines.Add(new string('-', 60));
        lines.Add("DEDUCTIONS DETAIL");
        lines.Add(new string('-', 60));

        // Deduction lines use the same layout; a deduction with a null code shows "????", just as
        // in the grid rows.
        foreach (var (code, desc, amt) in cert.DeductionLines)
            lines.Add($"{code} {TrimDesc(desc),-33}{PdfTextFormat.Money(amt)}");

        lines.Add("");
        lines.Add(new string('-', 60));
        lines.Add("This certificate is computer generated and does not require a signature.");

        // Writing the file is left entirely to SimplePdfWriter; any exception it throws is caught
        // by the calling handler.
        SimplePdfWriter.Write(path, lines);
    }

    /// <summary>
    /// A null or whitespace description becomes empty, and anything longer than 33 characters is
    /// cut to its first 33 so the padded column cannot overflow.
    /// </summary>
    private static string TrimDesc(string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty
           : value.Length > 33 ? value[..33] : value;

    /// <summary>
    /// Shared warning box for validation messages in every handler; the caption is always "IRP5".
    /// </summary>
    private static void ShowWarn(string msg)
        => MessageBox.Show(msg, "IRP5", MessageBoxButton.OK, MessageBoxImage.Warning);
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ─── Row Model ────────────────────────────────────────────────────

    private sealed class Irp5Row
    {
        public string EmployeeNumber        { get; set; } = string.Empty;
        public string EmployeeFullName      { get; set; } = string.Empty;
        public string EmployeeIdNumber      { get; set; } = string.Empty;
        public string EmployeeTaxNumber     { get; set; } = string.Empty;
        public bool   HasMissingTaxNumber   { get; set; }
        public bool   HasUnmappedSourceCodes { get; set; }
        public decimal Code3601             { get; set; }
        public decimal Code3605             { get; set; }
        public decimal GrossEarnings        { get; set; }
        public decimal PayeTotal            { get; set; }
        public decimal UifEmployeeTotal     { get; set; }
        public decimal UifEmployerTotal     { get; set; }
        public decimal SdlTotal             { get; set; }
        public decimal NetPayTotal          { get; set; }
        public string  CompanyName          { get; set; } = string.Empty;
        public string  CompanyPayeRef       { get; set; } = string.Empty;
        public string  CompanyUifRef        { get; set; } = string.Empty;
        public string  TaxYearLabel         { get; set; } = string.Empty;
        public DateTime TaxYearStartDate    { get; set; }
        public DateTime TaxYearEndDate      { get; set; }
        public DateTime EmployeeStartDate   { get; set; }
        /// <summary>
        /// Null means the employee has no end date; the PDF prints "Current" instead.
        /// </summary>
        public DateTime? EmployeeEndDate    { get; set; }
        /// <summary>
        /// Each tuple holds the source code (already replaced with "????" if it was null), the
        /// description and the amount, kept in the order the DTO supplied them.
        /// </summary>
        public List<(string Code, string Description, decimal Amount)> EarningLines   { get; set; } = new();
        public List<(string Code, string Description, decimal Amount)> DeductionLines { get; set; } = new();
    }
}
