/*
 * Builds a monthly EMP201 summary window from stored payroll runs and can save it to Excel or PDF
 * or print the grid. LoadReport runs once the window has loaded. It reads pay periods, runs with
 * their items and the matching payslip lines, then groups the runs by pay period. For each period
 * it totals PAYE, ETI, UIF and SDL by matching line descriptions, and stores the rows in
 * _loadedRows. The grid, the total text blocks and both exporters read from that shared list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PayrollSystem.Application.Services;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PayrollSystem.Presentation.Views
{
    public partial class Emp201ReportWindow : Window
    {
        private readonly PayrollDbContext _db;
        private readonly ExcelExportService _excel;
        /// <summary>
        /// Starts empty, so the Excel export refuses to run and the PDF lists no rows until
        /// LoadReport has filled it.
        /// </summary>
        private List<Emp201ReportRow> _loadedRows = new();

        /// <summary>
        /// Holds one row per pay period. UifTotal and Emp201Total are derived in LoadReport and are
        /// not read from the database.
        /// </summary>
        private sealed class Emp201ReportRow
        {
            public string Period { get; set; } = string.Empty;
            public int PeriodYear { get; set; }
            public int PeriodMonth { get; set; }
            public decimal PayeTotal { get; set; }
            public decimal UifEmployeeTotal { get; set; }
            public decimal UifEmployerTotal { get; set; }
            public decimal UifTotal { get; set; }
            public decimal SdlTotal { get; set; }
            public decimal EtiTotal { get; set; }
            public decimal Emp201Total { get; set; }
        }

        public Emp201ReportWindow(PayrollDbContext db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _excel = new ExcelExportService();

            // Must run before LoadReport, because LoadReport writes to the named controls that
            // this call creates.
            InitializeComponent();

            Loaded += (_, _) => LoadReport();
        }

        private void LoadReport()
        {
            var periods = _db.PayPeriods.AsNoTracking().ToDictionary(p => p.Id);
            var runs = _db.PayrollRuns
                .AsNoTracking()
                .Include(r => r.Items)
                .OrderByDescending(r => r.RunDateUtc)
                .ToList();
            // Collects the item ids of every run, so that one query can fetch the payslip lines
            // for all periods.
            var allItemIds = runs.SelectMany(r => r.Items).Select(i => i.Id).ToList();
            // With no items, an empty list stands in and the payslip line table is not queried.
            var allLines = allItemIds.Count == 0
                ? new List<Domain.Entities.PayslipLine>()
                : _db.PayslipLines.AsNoTracking().Where(l => allItemIds.Contains(l.PayrollRunItemId)).ToList();

            // Several runs in the same pay period merge into a single row, because their items are
            // pooled before summing.
            _loadedRows = runs
                .GroupBy(r => r.PayPeriodId)
                .Select(g =>
                {
                    var periodLabel = "Unknown";
                    var year = 0;
                    var month = 0;
                    // If a period id has no matching period, the row keeps "Unknown" with year and
                    // month 0. It then sorts after all real periods under the descending order
                    // below.
                    if (periods.TryGetValue(g.Key, out var period))
                    {
                        // The month is zero-padded, so "2024-03" comes before "2024-11" in string
                        // order too. The Excel range label relies on that order.
                        periodLabel = $"{period.Year}-{period.Month:00}";
                        year = period.Year;
                        month = period.Month;
                    }

                    // Restricts the shared line list to this period's items. A HashSet keeps each
                    // lookup cheap.
                    var itemIds = g.SelectMany(r => r.Items).Select(i => i.Id).ToHashSet();
                    var lines = allLines.Where(l => itemIds.Contains(l.PayrollRunItemId)).ToList();

                    var paye = Sum(lines, PayrollCalculator.DESC_PAYE);
                    var eti = Sum(lines, PayrollCalculator.DESC_ETI);
                    var uifEmp = Sum(lines, PayrollCalculator.DESC_UIF_EMPLOYEE);
                    var uifEr = Sum(lines, PayrollCalculator.DESC_UIF_EMPLOYER);
                    var sdl = Sum(lines, PayrollCalculator.DESC_SDL_EMPLOYER);
                    // ETI only offsets PAYE, and that part floors at zero. For example, with PAYE
                    // 10,000, ETI 1,500, UIF 300 + 300 and SDL 200, the total is 8,500 + 800 =
                    // 9,300. If ETI were 12,000, only the 800 would remain.
                    var emp201Total = Math.Max(0, paye - eti) + uifEmp + uifEr + sdl;
                    // Also floors the whole total at zero, which covers negative UIF or SDL
                    // amounts.
                    if (emp201Total < 0) emp201Total = 0;

                    return new Emp201ReportRow
                    {
                        Period = periodLabel,
                        PeriodYear = year,
                        PeriodMonth = month,
                        PayeTotal = paye,
                        UifEmployeeTotal = uifEmp,
                        UifEmployerTotal = uifEr,
                        UifTotal = uifEmp + uifEr,
                        SdlTotal = sdl,
                        EtiTotal = eti,
                        Emp201Total = emp201Total
                    };
                })
                .OrderByDescending(r => r.PeriodYear)
                .ThenByDescending(r => r.PeriodMonth)
                .ToList();

            dgEmp201.ItemsSource = _loadedRows;

            // The footer totals add up the per-period rows, so they match the grid and the PDF
            // summary.
            txtTotalPaye.Text = $"R {_loadedRows.Sum(r => r.PayeTotal):N2}";
            txtTotalUifEmp.Text = $"R {_loadedRows.Sum(r => r.UifEmployeeTotal):N2}";
            txtTotalUifEr.Text = $"R {_loadedRows.Sum(r => r.UifEmployerTotal):N2}";
            txtTotalUif.Text = $"R {_loadedRows.Sum(r => r.UifTotal):N2}";
            txtTotalSdl.Text = $"R {_loadedRows.Sum(r => r.SdlTotal):N2}";
            txtTotalEti.Text = $"R {_loadedRows.Sum(r => r.EtiTotal):N2}";
            txtTotalEmp201.Text = $"R {_loadedRows.Sum(r => r.Emp201Total):N2}";
            txtStatus.Text = _loadedRows.Count > 0
                ? $"{_loadedRows.Count} monthly record(s) loaded."
                : "No EMP201 records found.";
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Guards only the Excel path. The PDF export still writes a file with just headers and
            // zero totals when no rows are loaded.
            if (_loadedRows.Count == 0)
            {
                MessageBox.Show(
                    "No data to export.",
                    "Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export EMP201 to Excel",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                FileName = $"EMP201_{DateTime.Today:yyyyMMdd}.xlsx",
                DefaultExt = "xlsx"
            };

            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                // Takes the most recently created company settings record. If none exists, the
                // product name stands in below.
                var settings = _db.CompanySettings
                    .AsNoTracking()
                    .OrderByDescending(c => c.CreatedUtc)
                    .FirstOrDefault();

                var companyName = settings?.CompanyName ?? AppInfo.ProductName;

                // One row gives its own label. Otherwise the label spans the smallest to the
                // largest Period string, such as "2024-01 to 2024-06". An "Unknown" label is
                // compared like any other string.
                var periodLabel = _loadedRows.Count == 1
                    ? _loadedRows[0].Period
                    : $"{_loadedRows.Min(r => r.Period)} to {_loadedRows.Max(r => r.Period)}";

                // Build Emp201Row list from the totals for Excel export
                var excelRows = _loadedRows.Select(r => new Emp201Row
                {
                    EmployeeNumber = r.Period,
                    EmployeeName = string.Empty,
                    GrossPay = 0m,
                    Paye = r.PayeTotal,
                    UifEmployee = r.UifEmployeeTotal,
                    UifEmployer = r.UifEmployerTotal,
                    Sdl = r.SdlTotal
                }).ToList();

                // Each row passed here reuses the employee-shaped Emp201Row: the period goes in
                // the employee number, the name is empty and gross pay is 0. ETI and the
                // remittance total are not passed.
                _excel.ExportEmp201(dialog.FileName, companyName, periodLabel, excelRows);

                MessageBox.Show(
                    $"Excel export complete.\n\nSaved to:\n{dialog.FileName}",
                    "Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Export failed.\n\n{ex.Message}",
                    "Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export EMP201 PDF",
                Filter = "PDF files (*.pdf)|*.pdf",
                FileName = $"EMP201_Report_{DateTime.Today:yyyyMMdd}.pdf"
            };

            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                ExportPdf(dialog.FileName);
                MessageBox.Show("EMP201 PDF exported.", "EMP201 Report", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Export failed.\n\n{ex.Message}",
                    "EMP201 Report",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Turns the report into plain text lines first, then hands them to SimplePdfWriter with
        /// the arguments given here.
        /// </summary>
        private void ExportPdf(string path)
        {
            var lines = BuildPdfLines();
            SimplePdfWriter.Write(path, lines, true, 30, 570);
        }

        /// <summary>
        /// Lays out a fixed-width text table: a title block, a header, one line per loaded period,
        /// then labelled grand totals and a note. Padding in the format strings keeps the columns
        /// aligned.
        /// </summary>
        private IReadOnlyList<string> BuildPdfLines()
        {
            var lines = new List<string>
            {
                "EMP201 MONTHLY REPORT",
                "",
                $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}",
                ""
            };

            lines.Add($"{"Period",-10} {"PAYE",12} {"UIF Emp",12} {"UIF Er",12} {"UIF Total",12} {"SDL",12} {"ETI Credit",12} {"Remit to SARS",14}");
            lines.Add(new string('-', 102));

            // Rows appear in _loadedRows order, that is newest period first.
            foreach (var row in _loadedRows)
            {
                lines.Add(
                    $"{row.Period,-10} " +
                    $"{PdfTextFormat.Money(row.PayeTotal, 12)} " +
                    $"{PdfTextFormat.Money(row.UifEmployeeTotal, 12)} " +
                    $"{PdfTextFormat.Money(row.UifEmployerTotal, 12)} " +
                    $"{PdfTextFormat.Money(row.UifTotal, 12)} " +
                    $"{PdfTextFormat.Money(row.SdlTotal, 12)} " +
                    $"{PdfTextFormat.Money(row.EtiTotal, 12)} " +
                    $"{PdfTextFormat.Money(row.Emp201Total, 14)}");
            }

            lines.Add(new string('-', 102));
            lines.Add("");
            // Each grand total is summed again from the rows in the same way as the on-screen
            // footer, so the PDF and the window agree.
            lines.Add($"{"Total PAYE",-34}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.PayeTotal), 14)}");
            lines.Add($"{"Total ETI Credit (line 4118)",-34}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.EtiTotal), 14)}");
            lines.Add($"{"Total UIF Employee",-34}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.UifEmployeeTotal), 14)}");
            lines.Add($"{"Total UIF Employer",-34}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.UifEmployerTotal), 14)}");
            lines.Add($"{"Total SDL",-34}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.SdlTotal), 14)}");
            lines.Add(new string('-', 54));
            lines.Add($"{"TOTAL REMITTANCE TO SARS",-34}: R {PdfTextFormat.Money(_loadedRows.Sum(r => r.Emp201Total), 14)}");
            lines.Add("");
            lines.Add("Note: ETI credit reduces PAYE remitted. EMP201 line 4118.");

            return lines;
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrintDialog();
            // Prints only the grid as it is currently drawn; the footer totals are not part of
            // that visual.
            if (dialog.ShowDialog() == true)
            {
                dialog.PrintVisual(dgEmp201, "EMP201 Report");
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Matches on the line description ignoring case and adds up the amounts. When no line
        /// matches, the sum is 0.
        /// </summary>
        private static decimal Sum(IEnumerable<Domain.Entities.PayslipLine> lines, string description)
        {
            return lines
                .Where(l => string.Equals(l.Description, description, StringComparison.OrdinalIgnoreCase))
                .Sum(l => l.Amount);
        }
    }
}
