using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class PayrollResultsWindow : Window
{
    private readonly PayrollDbContext _db;
    private readonly BatchEmailService _emailService;

    public PayrollResultsWindow(PayrollDbContext db, BatchEmailService emailService)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
        InitializeComponent();
        Loaded += (_, _) => LoadPayrollRuns();
    }

    /// <summary>
    /// Loads every period, every run with its items, and the lines for all those items in one
    /// query, instead of one query per run.
    /// </summary>
    private void LoadPayrollRuns()
    {
        var periods = _db.PayPeriods
            .AsNoTracking()
            .ToDictionary(p => p.Id);

        var runs = _db.PayrollRuns
            .AsNoTracking()
            .Include(r => r.Items)
            .OrderByDescending(r => r.RunDateUtc)
            .ToList();

        var allItemIds = runs
            .SelectMany(r => r.Items)
            .Select(i => i.Id)
            .ToList();

        // With no items the lines query is skipped and an empty list is used.
        var allLines = allItemIds.Count == 0
            ? new List<PayslipLine>()
            : _db.PayslipLines
                .AsNoTracking()
                .Where(l => allItemIds.Contains(l.PayrollRunItemId))
                .ToList();

        var rows = runs.Select(r =>
        {
            // Shown when the run's pay period no longer exists.
            var periodDisplay = "Unknown";
            if (periods.TryGetValue(r.PayPeriodId, out var period))
            {
                periodDisplay = $"{period.Year}-{period.Month:00}";
            }

            var runItemIds = r.Items.Select(i => i.Id).ToHashSet();
            // Each run scans the full line list, so the cost grows with runs × lines.
            var runLines = allLines.Where(l => runItemIds.Contains(l.PayrollRunItemId)).ToList();

            // Deductions here come from the stored item totals, while the per-employee view sums
            // payslip lines, so the two figures can differ if those sources disagree.
            var grossTotal = r.Items.Sum(i => i.GrossPay);
            var deductionsTotal = r.Items.Sum(i => i.TotalDeductions);
            // UIF lines are found only by a description containing "UIF", in any case; renaming
            // that line drops it from this total.
            var uifTotal = runLines
                .Where(l => l.IsDeduction && l.Description.Contains("UIF", StringComparison.OrdinalIgnoreCase))
                .Sum(l => l.Amount);

            return new PayrollRunRow
            {
                Id = r.Id,
                RunDateUtc = r.RunDateUtc,
                PeriodDisplay = periodDisplay,
                EmployeeCount = r.Items.Count,
                GrossTotal = grossTotal,
                UifTotal = uifTotal,
                DeductionsTotal = deductionsTotal,
                NetTotal = grossTotal - deductionsTotal,
                IsFinalised = r.IsFinalised
            };
        }).ToList();

        dgPayrollRuns.ItemsSource = rows;
        // The run list was rebuilt and its selection is gone, so the detail grids are cleared to
        // match.
        dgPayrollItems.ItemsSource = null;
        dgPayslipLines.ItemsSource = null;

        txtStatus.Text = rows.Count == 0 ? "No payroll runs found." : $"{rows.Count} payroll run(s) loaded.";
    }

    private void DgPayrollRuns_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (dgPayrollRuns.SelectedItem is not PayrollRunRow row)
        {
            dgPayrollItems.ItemsSource = null;
            dgPayslipLines.ItemsSource = null;
            return;
        }

        LoadPayrollItems(row.Id);
    }

    private void LoadPayrollItems(Guid payrollRunId)
    {
        var employees = _db.Employees
            .AsNoTracking()
            .ToDictionary(e => e.Id);

        var items = _db.PayrollRunItems
            .AsNoTracking()
            .Where(i => i.PayrollRunId == payrollRunId)
            .OrderBy(i => i.EmployeeId)
            .ToList();

        var itemIds = items.Select(i => i.Id).ToList();

        var linesByItem = _db.PayslipLines
            .AsNoTracking()
            .Where(l => itemIds.Contains(l.PayrollRunItemId))
            .ToList()
            .GroupBy(l => l.PayrollRunItemId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var rows = items.Select(i =>
        {
            var employeeNumber = string.Empty;
            var employeeName = "Unknown";

            if (employees.TryGetValue(i.EmployeeId, out var employee))
            {
                employeeNumber = employee.EmployeeNumber;
                employeeName = $"{employee.FirstName} {employee.LastName}";
            }

            // An item with no lines gets an empty list, which gives zero deductions and net equal
            // to gross.
            var lines = linesByItem.TryGetValue(i.Id, out var found) ? found : new List<PayslipLine>();

            var uifDeduction = lines
                .Where(x => x.IsDeduction && x.Description.Contains("UIF", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.Amount);

            var totalDeductions = lines
                .Where(x => x.IsDeduction)
                .Sum(x => x.Amount);

            return new PayrollItemRow
            {
                Id = i.Id,
                EmployeeId = i.EmployeeId,
                EmployeeNumber = employeeNumber,
                EmployeeName = employeeName,
                GrossPay = i.GrossPay,
                UifDeduction = uifDeduction,
                TotalDeductions = totalDeductions,
                NetPay = i.GrossPay - totalDeductions
            };
        }).OrderBy(i => i.EmployeeNumber).ToList();

        dgPayrollItems.ItemsSource = rows;
        dgPayslipLines.ItemsSource = null;
        txtStatus.Text = $"{rows.Count} employee result(s) loaded.";
    }

    private void DgPayrollItems_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (dgPayrollItems.SelectedItem is not PayrollItemRow row)
        {
            dgPayslipLines.ItemsSource = null;
            return;
        }

        LoadPayslipLines(row.Id);
    }

    private void LoadPayslipLines(Guid payrollRunItemId)
    {
        // Earnings first (true sorts ahead when descending), then non-deductions before
        // deductions, then by description.
        var lines = _db.PayslipLines
            .AsNoTracking()
            .Where(l => l.PayrollRunItemId == payrollRunItemId)
            .OrderByDescending(l => l.IsEarning)
            .ThenBy(l => l.IsDeduction)
            .ThenBy(l => l.Description)
            .ToList();

        dgPayslipLines.ItemsSource = lines;
        txtStatus.Text = $"{lines.Count} payslip line(s) loaded.";
    }

    private void BtnViewPayslip_Click(object sender, RoutedEventArgs e)
    {
        if (dgPayrollItems.SelectedItem is not PayrollItemRow row)
        {
            MessageBox.Show("Select an employee first.", "Payslip", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new PayslipWindow(_db, row.Id)
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void BtnBulkExport_Click(object sender, RoutedEventArgs e)
    {
        if (dgPayrollRuns.SelectedItem is not PayrollRunRow selectedRun)
        {
            MessageBox.Show("Please select a payroll run first.", "Bulk Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Select folder to save payslip PDFs",
            Multiselect = false
        };

        // Cancelling the folder picker exports nothing.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var folder = dialog.FolderName;

        ExportPayslipPdfs(selectedRun, folder, out var exported, out var failed);

        txtStatus.Text = $"Exported {exported} payslip(s)." + (failed > 0 ? $" {failed} failed." : "");

        MessageBox.Show(
            $"Bulk export complete.\n\nExported : {exported}\n" +
            $"Failed   : {failed}\n\nSaved to : {folder}",
            "Bulk Export", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void BtnBatchEmail_Click(object sender, RoutedEventArgs e)
    {
        if (!_emailService.IsConfigured)
        {
            MessageBox.Show(
                _emailService.ConfigurationHint,
                "Batch Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (dgPayrollRuns.SelectedItem is not PayrollRunRow selectedRun)
        {
            MessageBox.Show("Please select a payroll run first.", "Batch Email", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            $"Send payslip emails for payroll run {selectedRun.PeriodDisplay}?\n\n" +
            "Payslip PDFs will be generated and emailed to each employee.\n" +
            "Employees without an email address will be skipped.",
            "Batch Email Payslips",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Export payslips to a temp folder first, then email from those files
        var tempFolder = Path.Combine(Path.GetTempPath(), $"PayslipEmail_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempFolder);

        try
        {
            // Export failures are not reported here. Those employees have no file and are skipped
            // by the File.Exists check below.
            ExportPayslipPdfs(selectedRun, tempFolder, out var exported, out _);

            if (exported == 0)
            {
                MessageBox.Show("No payslips could be generated.", "Batch Email", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var settings = _db.CompanySettings.AsNoTracking()
                .OrderByDescending(c => c.CreatedUtc).FirstOrDefault();
            // The fallback name here is the product name; the PDF export uses its own fallback
            // text.
            var companyName = settings?.CompanyName ?? AppInfo.ProductName;

            var employees = _db.Employees.AsNoTracking().ToDictionary(d => d.Id);

            var run = _db.PayrollRuns
                .AsNoTracking()
                .Include(r => r.Items)
                .FirstOrDefault(r => r.Id == selectedRun.Id);

            if (run is null)
            {
                return;
            }

            var emailItems = new List<PayslipEmailItem>();

            foreach (var item in run.Items)
            {
                if (!employees.TryGetValue(item.EmployeeId, out var employee))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(employee.Email))
                {
                    continue;
                }

                var safeNumber = SanitiseFileName(employee.EmployeeNumber);
                // Must build the same name as ExportPayslipPdfs. Any difference makes File.Exists
                // fail, and the employee is skipped without a message.
                var pdfPath = Path.Combine(tempFolder, $"Payslip_{safeNumber}_{selectedRun.PeriodDisplay.Replace("-", "")}.pdf");

                if (!File.Exists(pdfPath))
                {
                    continue;
                }

                emailItems.Add(new PayslipEmailItem
                {
                    EmployeeNumber = employee.EmployeeNumber,
                    EmployeeName = $"{employee.FirstName} {employee.LastName}",
                    Email = employee.Email,
                    PdfFilePath = pdfPath
                });
            }

            if (emailItems.Count == 0)
            {
                MessageBox.Show("No employees have email addresses set.\n\nPlease add email addresses in the Employee setup.",
                    "Batch Email", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            txtStatus.Text = $"Sending {emailItems.Count} email(s)...";

            // The temp files must still exist while the batch sends, which holds because the
            // cleanup runs only after this await completes.
            var result = await _emailService.SendBatchAsync(emailItems, companyName, selectedRun.PeriodDisplay);

            txtStatus.Text = $"Email batch complete — " +
                             $"Sent: {result.Sent}  Failed: {result.Failed}";

            MessageBox.Show(
                $"Batch email complete.\n\n{result.Summary}",
                "Batch Email",
                MessageBoxButton.OK,
                result.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        finally
        {
            try
            {
                // Recursive delete. Errors such as a file still being open are ignored and leave
                // the folder behind in the temp path.
                Directory.Delete(tempFolder, true);
            }
            catch
            {
                // Ignore temp cleanup errors
            }
        }
    }

    /// <summary>
    /// Writes one PDF per run item into outputFolder. A failing item is counted in failed and does
    /// not stop the rest. The run is read again from the database, and a missing run gives 0 and 0.
    /// </summary>
    private void ExportPayslipPdfs(PayrollRunRow selectedRun, string outputFolder, out int exported, out int failed)
    {
        exported = 0;
        failed = 0;

        var employees = _db.Employees
            .AsNoTracking()
            .ToDictionary(e => e.Id);

        var settings = _db.CompanySettings.AsNoTracking()
            .OrderByDescending(c => c.CreatedUtc).FirstOrDefault();

        var run = _db.PayrollRuns
            .AsNoTracking()
            .Include(r => r.Items)
            .FirstOrDefault(r => r.Id == selectedRun.Id);

        if (run is null)
        {
            return;
        }

        var companyName = settings?.CompanyName ?? "Your Company";
        // The line is always added, empty when there is no reference, so the layout below keeps
        // the same position. An empty reference still gives "PAYE Ref: ".
        var payeReferenceLine = settings?.PAYEReferenceNumber != null
            ? "PAYE Ref: " + settings.PAYEReferenceNumber
            : string.Empty;

        var itemIds = run.Items.Select(i => i.Id).ToList();

        var linesByItem = _db.PayslipLines
            .AsNoTracking()
            .Where(l => itemIds.Contains(l.PayrollRunItemId))
            .ToList()
            .GroupBy(l => l.PayrollRunItemId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var item in run.Items)
        {
            try
            {
                // Items whose employee is missing all get the number "Unknown" and the same file
                // name, so each later one replaces the earlier file. The same happens when two
                // numbers sanitise to the same text.
                employees.TryGetValue(item.EmployeeId, out var employee);

                var employeeName = employee is not null
                    ? $"{employee.FirstName} {employee.LastName}"
                    : "Unknown";

                var empNumber = employee?.EmployeeNumber ?? "Unknown";

                var lines = linesByItem.TryGetValue(item.Id, out var foundLines)
                    ? foundLines
                    : new List<PayslipLine>();

                var safeEmpNumber = SanitiseFileName(empNumber);
                var filePath = Path.Combine(
                    outputFolder,
                    $"Payslip_{safeEmpNumber}_{selectedRun.PeriodDisplay.Replace("-", "")}.pdf");

                // Fixed-width layout for Courier: an 18-character label plus a 15-wide amount is
                // 33 characters, and detail rows are 38 + 15 = 53, both within the 60-character
                // rules.
                var pdfLines = new List<string>
                {
                    companyName,
                    payeReferenceLine,
                    "",
                    "PAYSLIP",
                    "",
                    $"Employee Name : {employeeName}",
                    $"Employee No   : {empNumber}",
                    $"Period        : {selectedRun.PeriodDisplay}",
                    $"Generated     : {DateTime.Now:yyyy-MM-dd HH:mm}",
                    "",
                    "SUMMARY",
                    new string('-', 60),
                    "Gross Pay         " + PdfTextFormat.Money(item.GrossPay, 15),
                    "Total Deductions  " + PdfTextFormat.Money(item.TotalDeductions, 15),
                    "Net Pay           " + PdfTextFormat.Money(item.NetPay, 15),
                    "",
                    "EARNINGS / ALLOWANCES",
                    new string('-', 60)
                };

                // Employer lines go only in their own section, whatever their earning or deduction
                // flags say.
                foreach (var line in lines.Where(l => l.IsEarning && !IsEmployerLine(l)))
                {
                    pdfLines.Add($"{TrimDesc(line.Description),-38}{PdfTextFormat.Money(line.Amount, 15)}");
                }

                pdfLines.Add("");
                pdfLines.Add("EMPLOYEE DEDUCTIONS");
                pdfLines.Add(new string('-', 60));

                foreach (var line in lines.Where(l => l.IsDeduction && !IsEmployerLine(l)))
                {
                    pdfLines.Add($"{TrimDesc(line.Description),-38}{PdfTextFormat.Money(line.Amount, 15)}");
                }

                pdfLines.Add("");
                pdfLines.Add("EMPLOYER CONTRIBUTIONS");
                pdfLines.Add(new string('-', 60));

                foreach (var line in lines.Where(IsEmployerLine))
                {
                    pdfLines.Add($"{TrimDesc(line.Description),-38}{PdfTextFormat.Money(line.Amount, 15)}");
                }

                pdfLines.Add("");
                pdfLines.Add(new string('-', 60));

                WriteSimplePdf(filePath, pdfLines);

                exported++;
            }
            catch
            {
                failed++;
            }
        }
    }

    /// <summary>
    /// Classified only by description: it starts with "Company Contribution" or contains
    /// "Employer", in any case.
    /// </summary>
    private static bool IsEmployerLine(PayslipLine line)
    {
        return line.Description.StartsWith("Company Contribution", StringComparison.OrdinalIgnoreCase)
            || line.Description.Contains("Employer", StringComparison.OrdinalIgnoreCase);
    }

    private static string TrimDesc(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Cut to 36 so at least two spaces remain before the amount in the 38-wide column.
        return value.Length > 36 ? value[..36] : value;
    }

    /// <summary>
    /// Every character that is invalid in a file name becomes '_'.
    /// </summary>
    private static string SanitiseFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return value;
    }

    /// <summary>
    /// Minimal single-page PDF. Objects 1 to 5 are the catalog, page tree, one A4 page (595 × 842
    /// points), the Courier font and the content stream. Object number = list index + 1, so the "n
    /// 0 R" references depend on this order.
    /// </summary>
    private static void WriteSimplePdf(string filePath, IReadOnlyList<string> lines)
    {
        var content = BuildPdfContent(lines);
        // /Length must be the byte count of the stream. The count uses the same ASCII encoding as
        // the writer, one byte per character.
        var contentBytes = Encoding.ASCII.GetBytes(content);

        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>",
            $"<< /Length {contentBytes.Length} >>\nstream\n{content}\nendstream"
        };

        // FileMode.Create replaces an existing file of the same name.
        using var stream = new FileStream(filePath, FileMode.Create);
        using var writer = new StreamWriter(stream, Encoding.ASCII);

        writer.WriteLine("%PDF-1.4");

        // Slot 0 stands for the free object 0, so offsets[i] is the byte position of object i.
        var offsets = new List<long> { 0 };

        for (var i = 0; i < objects.Count; i++)
        {
            // StreamWriter buffers text, so it is flushed before reading Position. Without the
            // flush, the recorded offsets would lag behind the real bytes.
            writer.Flush();
            offsets.Add(stream.Position);
            writer.WriteLine($"{i + 1} 0 obj");
            writer.WriteLine(objects[i]);
            writer.WriteLine("endobj");
        }

        writer.Flush();
        // The xref start is recorded for startxref below.
        var xrefPosition = stream.Position;
        writer.WriteLine("xref");
        writer.WriteLine($"0 {objects.Count + 1}");
        // Object 0 heads the free list with generation 65535.
        writer.WriteLine("0000000000 65535 f ");

        for (var i = 1; i < offsets.Count; i++)
        {
            // Offsets are zero-padded to the 10 digits the xref table uses.
            writer.WriteLine($"{offsets[i]:0000000000} 00000 n ");
        }

        writer.WriteLine("trailer");
        writer.WriteLine($"<< /Size {objects.Count + 1} /Root 1 0 R >>");
        writer.WriteLine("startxref");
        writer.WriteLine(xrefPosition.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine("%%EOF");
    }

    private static string BuildPdfContent(IReadOnlyList<string> lines)
    {
        var sb = new StringBuilder();
        sb.AppendLine("BT");
        sb.AppendLine("/F1 11 Tf");
        sb.AppendLine("50 790 Td");

        for (var i = 0; i < lines.Count; i++)
        {
            // The backslash is escaped before the parentheses. Reversing the order would double
            // the backslashes just added for "(" and ")".
            var safe = PdfTextFormat.SanitizeLine(lines[i]).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

            if (i == 0)
            {
                sb.AppendLine("/F1 16 Tf");
                sb.AppendLine($"({safe}) Tj");
                sb.AppendLine("/F1 11 Tf");
            }
            else
            {
                sb.AppendLine("0 -16 Td");
                sb.AppendLine($"({safe}) Tj");
            }
        }

        sb.AppendLine("ET");
        return sb.ToString();
    }

    private void BtnExportBank_Click(object sender, RoutedEventArgs e) => ExportBankFile(Application.Services.BankExportFormat.GenericCsv);

    private void BtnExportAcb_Click(object sender, RoutedEventArgs e) => ExportBankFile(Application.Services.BankExportFormat.AcbCsv);

    private void ExportBankFile(Application.Services.BankExportFormat format)
    {
        if (!TryLoadSelectedRun("Bank Export", out var run, out var period, out var company, out var periodLabel))
        {
            return;
        }

        var employees = _db.Employees.AsNoTracking().ToDictionary(x => x.Id);
        var lines = Application.Services.BankPaymentExportService.BuildLinesFromPayroll(run.Items, employees, company, periodLabel);
        // The pay day is clamped to the month length: a default pay day of 31 in a 30-day month
        // gives the 30th.
        var paymentDate = new DateTime(period.Year, period.Month,
            Math.Min(company.DefaultPayDay, DateTime.DaysInMonth(period.Year, period.Month)));
        var result = new Application.Services.BankPaymentExportService()
            .BuildExport(format, company, lines, paymentDate, periodLabel);

        if (!result.IsSuccess)
        {
            MessageBox.Show(result.Message, "Bank Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save bank payment file",
            FileName = result.SuggestedFileName,
            Filter = "CSV files (*.csv)|*.csv"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The leave accrual after this block runs only when the write succeeds; a cancelled dialog
        // or a failed write returns first.
        try
        {
            File.WriteAllText(dialog.FileName, result.FileContent);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed.\n\n" + ex.Message, "Bank Export", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Monthly leave accrual runs when the EFT file is generated (months already accrued are skipped).
        new Infrastructure.Services.LeaveService(_db).AccrueLeaveForMonth(period.Year, period.Month);

        txtStatus.Text = result.Message;
        MessageBox.Show(
            result.Message + (result.Warnings.Count > 0 ? "\n\nWarnings:\n" + string.Join("\n", result.Warnings) : string.Empty),
            "Bank Export",
            MessageBoxButton.OK,
            result.Warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private void BtnExportJournal_Click(object sender, RoutedEventArgs e)
    {
        if (!TryLoadSelectedRun("Export Journal", out var run, out var period, out var company, out var periodLabel))
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save payroll journal",
            FileName = $"Journal_{periodLabel}.csv",
            Filter = "Generic journal (*.csv)|*.csv|Sage journal (*.csv)|*.csv|Xero journal (*.csv)|*.csv"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // FilterIndex is 1-based and follows the Filter order: 2 is Sage, 3 is Xero, and 1 or
        // anything else is Generic.
        var format = dialog.FilterIndex switch
        {
            2 => Application.Services.JournalExportFormat.Sage,
            3 => Application.Services.JournalExportFormat.Xero,
            _ => Application.Services.JournalExportFormat.Generic
        };

        var itemIds = run.Items.Select(i => i.Id).ToList();
        // The journal totals come from every payslip line of the run, employer lines included.
        var lines = _db.PayslipLines.AsNoTracking().Where(l => itemIds.Contains(l.PayrollRunItemId)).ToList();
        var totals = Application.Services.JournalExportService.SummariseRun(run.Items, lines);
        var result = new Application.Services.JournalExportService().BuildPayrollJournal(
            format, company, period.EndDate, periodLabel,
            totals.Gross, totals.Paye, totals.UifEmp, totals.UifEr, totals.Sdl, totals.Net);

        if (!result.IsSuccess)
        {
            MessageBox.Show(result.Message, "Export Journal", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            File.WriteAllText(dialog.FileName, result.FileContent);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed.\n\n" + ex.Message, "Export Journal", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        txtStatus.Text = result.Message;
        MessageBox.Show(result.Message, "Export Journal", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// On false, the out values are placeholders and must not be used. A run or period that
    /// vanished returns false without a message.
    /// </summary>
    private bool TryLoadSelectedRun(string caption, out PayrollRun run, out PayPeriod period,
        out CompanyPayrollSettings company, out string periodLabel)
    {
        run = null!;
        period = null!;
        company = null!;
        periodLabel = string.Empty;

        if (dgPayrollRuns.SelectedItem is not PayrollRunRow selectedRun)
        {
            MessageBox.Show("Please select a payroll run first.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The most recently created settings row is used, the same choice made by the other
        // exports.
        var settings = _db.CompanySettings.AsNoTracking().OrderByDescending(c => c.CreatedUtc).FirstOrDefault();
        if (settings is null)
        {
            MessageBox.Show("Company setup has not been completed.", caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var found = _db.PayrollRuns.AsNoTracking().Include(r => r.Items).FirstOrDefault(r => r.Id == selectedRun.Id);
        var foundPeriod = found is null ? null : _db.PayPeriods.AsNoTracking().FirstOrDefault(p => p.Id == found.PayPeriodId);
        if (found is null || foundPeriod is null)
        {
            return false;
        }

        run = found;
        period = foundPeriod;
        company = settings;
        // The period was found above, so the label here is always in year-month form, never
        // "Unknown".
        periodLabel = selectedRun.PeriodDisplay;
        return true;
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadPayrollRuns();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Grid row for one run. Properties are settable for data binding.
    /// </summary>
    private sealed class PayrollRunRow
    {
        public Guid Id { get; set; }
        public DateTime RunDateUtc { get; set; }
        public string PeriodDisplay { get; set; } = string.Empty;
        public int EmployeeCount { get; set; }
        public decimal GrossTotal { get; set; }
        public decimal UifTotal { get; set; }
        public decimal DeductionsTotal { get; set; }
        public decimal NetTotal { get; set; }
        public bool IsFinalised { get; set; }
    }

    private sealed class PayrollItemRow
    {
        public Guid Id { get; set; }
        public Guid EmployeeId { get; set; }
        public string EmployeeNumber { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        public decimal GrossPay { get; set; }
        public decimal UifDeduction { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal NetPay { get; set; }
    }
}
