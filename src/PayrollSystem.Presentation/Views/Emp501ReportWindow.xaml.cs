/*
 * Lets the user pick a tax year ending, builds the EMP501 reconciliation through
 * Emp501ReportService, shows the monthly lines in a grid with rand totals, and exports the same
 * rows as a text-layout PDF. BtnLoad_Click copies the report lines into private Emp501Row objects
 * and records the year they belong to. BtnExportPdf_Click and BuildPdfLines read only those two
 * fields, so a load must succeed before an export.
 */
using System.Windows;
using Microsoft.Win32;
using PayrollSystem.Application.Services;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;
using PayrollSystem.Presentation.Services;

namespace PayrollSystem.Presentation.Views;

public partial class Emp501ReportWindow : Window
{
    private readonly Emp501ReportService _service;
    private readonly PayrollDbContext _db;
    /// <summary>
    /// Rows from the last successful load. It starts empty, so the export guard refuses to export
    /// until a load returns at least one month.
    /// </summary>
    private List<Emp501Row> _loadedRows = [];
    /// <summary>
    /// Year the loaded rows belong to, kept apart from the text box so that editing the box after
    /// loading does not change the export file name or the PDF heading.
    /// </summary>
    private int _loadedTaxYearEnding;

    public Emp501ReportWindow(Emp501ReportService service, PayrollDbContext db)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        InitializeComponent();

        // Default to the most recently completed tax year (March 01 → February 28/29)
        txtTaxYearEnding.Text = DateTime.Now.Month >= 3
            ? DateTime.Now.Year.ToString()
            : (DateTime.Now.Year - 1).ToString();
    }

    private void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        // Trim lets ' 2025 ' pass. Non-numbers and any year before 2020 get a warning, and nothing
        // already loaded changes.
        if (!int.TryParse(txtTaxYearEnding.Text.Trim(), out var taxYearEnding) || taxYearEnding < 2020)
        {
            MessageBox.Show("Please enter a valid tax year ending (e.g. 2027).", "EMP501",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The service call is inside the try, so an exception here leaves the grid, totals and
            // loaded year from the previous load in place.
            var report = _service.BuildReport(taxYearEnding);
            _loadedRows = report.Lines.Select(l => new Emp501Row
            {
                Period = l.Period,
                PeriodYear = l.Year,
                PeriodMonth = l.Month,
                PayeTotal = l.PayeTotal,
                UifEmployeeTotal = l.UifEmployeeTotal,
                UifEmployerTotal = l.UifEmployerTotal,
                UifTotal = l.UifTotal,
                SdlTotal = l.SdlTotal,
                Emp201Total = l.Emp201Total
            }).ToList();

            dgEmp501.ItemsSource = _loadedRows;
            // Set only after the rows are bound, so the year and the rows come from the same load.
            _loadedTaxYearEnding = taxYearEnding;

            // Totals are summed from the copied rows, the same values BuildPdfLines adds up. N2
            // gives two decimals with the current culture's digit grouping.
            txtTotalPaye.Text        = $"R {_loadedRows.Sum(r => r.PayeTotal):N2}";
            txtTotalUifEmp.Text      = $"R {_loadedRows.Sum(r => r.UifEmployeeTotal):N2}";
            txtTotalUifEr.Text       = $"R {_loadedRows.Sum(r => r.UifEmployerTotal):N2}";
            txtTotalUif.Text         = $"R {_loadedRows.Sum(r => r.UifTotal):N2}";
            txtTotalSdl.Text         = $"R {_loadedRows.Sum(r => r.SdlTotal):N2}";
            txtTotalEmp501.Text      = $"R {_loadedRows.Sum(r => r.Emp201Total):N2}";
            // Shows the span as start/end years, so 2025 gives 'Tax Year 2024/2025'. An empty
            // result still replaces the grid with an empty list.
            txtStatus.Text           = _loadedRows.Count > 0
                ? $"{_loadedRows.Count} month(s) loaded — Tax Year {taxYearEnding - 1}/{taxYearEnding}."
                : $"No data found for tax year ending {taxYearEnding}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to load EMP501 report.\n\n" + ex.Message, "EMP501",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // A load that returned no months also blocks export here.
        if (_loadedRows.Count == 0)
        {
            MessageBox.Show("Load the report first.", "EMP501", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export EMP501 PDF",
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = $"EMP501_{_loadedTaxYearEnding}_{DateTime.Today:yyyyMMdd}.pdf"
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both cancel and null
        // as no export.
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            SimplePdfWriter.Write(dialog.FileName, BuildPdfLines());
            MessageBox.Show("EMP501 PDF exported successfully.", "EMP501",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed.\n\n" + ex.Message, "EMP501", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private IReadOnlyList<string> BuildPdfLines()
    {
        // Header widths are 10 for the period, 12 for each of five amounts and 14 for the EMP201
        // total. Adding the six separating spaces gives 10 + 60 + 14 + 6 = 90, the length of the
        // dashed rules.
        var lines = new List<string>
        {
            "EMP501 ANNUAL RECONCILIATION",
            "",
            "Tax Year Ending : " + _loadedTaxYearEnding,
            $"Generated       : {DateTime.Now:yyyy-MM-dd HH:mm}",
            "",
            $"{"Period",-10} {"PAYE",12} {"UIF Emp",12} {"UIF Er",12} {"UIF Total",12} {"SDL",12} {"EMP201 Total",14}",
            new string('-', 90)
        };
        // Each data line passes the header's column widths to PdfTextFormat.Money.
        foreach (var r in _loadedRows)
            lines.Add($"{r.Period,-10} {PdfTextFormat.Money(r.PayeTotal, 12)} {PdfTextFormat.Money(r.UifEmployeeTotal, 12)} {PdfTextFormat.Money(r.UifEmployerTotal, 12)} {PdfTextFormat.Money(r.UifTotal, 12)} {PdfTextFormat.Money(r.SdlTotal, 12)} {PdfTextFormat.Money(r.Emp201Total, 14)}");
        lines.Add(new string('-', 90));
        lines.Add("");
        lines.Add($"{"Total PAYE",-30}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.PayeTotal), 14)}");
        lines.Add($"{"Total UIF Employee",-30}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.UifEmployeeTotal), 14)}");
        lines.Add($"{"Total UIF Employer",-30}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.UifEmployerTotal), 14)}");
        lines.Add($"{"Total UIF",-30}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.UifTotal), 14)}");
        lines.Add($"{"Total SDL",-30}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.SdlTotal), 14)}");
        lines.Add(new string('-', 50));
        // The grand total labelled EMP501 is the sum of the monthly EMP201 totals.
        lines.Add($"{"TOTAL EMP501",-30}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.Emp201Total), 14)}");
        lines.Add("");
        lines.Add("This report is computer generated.");
        return lines;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Grid row copied from each report line, so the DataGrid binds to settable properties owned by
    /// this window.
    /// </summary>
    private sealed class Emp501Row
    {
        public string Period { get; set; } = string.Empty;
        public int PeriodYear  { get; set; }
        public int PeriodMonth { get; set; }
        public decimal PayeTotal { get; set; }
        public decimal UifEmployeeTotal { get; set; }
        public decimal UifEmployerTotal { get; set; }
        public decimal UifTotal { get; set; }
        public decimal SdlTotal { get; set; }
        public decimal Emp201Total { get; set; }
    }
}
