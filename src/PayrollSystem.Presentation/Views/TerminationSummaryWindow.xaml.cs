/*
 * Lets the user pick an active employee, works out what they are owed on termination, and prints
 * the result on a summary page. On load, the window fills the employee picker from the database.
 * Calculate checks the inputs. It then gets leave pay from LeaveService and the severance and
 * notice figures from SeveranceCalculator. It stores these in fields and writes them to the
 * on-screen text blocks. Print builds an A4 FlowDocument from those fields and some of the
 * displayed text, then shows it in a modal preview. It therefore prints whatever the last
 * successful calculation produced.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Enums;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PayrollSystem.Presentation.Views;

public partial class TerminationSummaryWindow : Window
{
    /// <summary>
    /// Both the employee queries and LeaveService read from this context, which the caller supplies
    /// and owns.
    /// </summary>
    private readonly PayrollDbContext _db;
    private readonly LeaveService _leaveService;
    private readonly SeveranceCalculator _severance = new();

    /// <summary>
    /// These hold the results of the last calculation so BuildDocument can print them without
    /// recalculating.
    /// </summary>
    private string _employeeName = string.Empty;
    private string _reasonText    = string.Empty;
    private decimal _leavePayOwing;
    private decimal _outstandingDays;
    private decimal _severancePay;
    private decimal _noticePay;
    private decimal _weeklyRate;
    private int     _completedYears;
    private int     _noticePeriodWeeks;
    private bool    _qualifiesSeverance;
    private string  _taxNote = string.Empty;
    private DateTime _terminationDate;

    public TerminationSummaryWindow(PayrollDbContext db, LeaveService leaveService)
    {
        // The null checks run before InitializeComponent, so a window missing either dependency is
        // never built.
        _db           = db           ?? throw new ArgumentNullException(nameof(db));
        _leaveService = leaveService ?? throw new ArgumentNullException(nameof(leaveService));
        InitializeComponent();

        BtnCalculate.Click += BtnCalculate_Click;
        BtnPrint.Click     += BtnPrint_Click;
        BtnClose.Click     += (_, _) => Close();
        // The employee list is queried each time Loaded fires, not in the constructor.
        Loaded             += (_, _) => LoadEmployees();
    }

    // ── Load ──────────────────────────────────────────────────────────────────
    private void LoadEmployees()
    {
        // Only active employees are listed, sorted by last name and then first name. Each row is
        // projected into an EmployeeItem, so only four columns come back. FullName reads like
        // "First Last (Number)".
        var items = _db.Employees.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.LastName).ThenBy(e => e.FirstName)
            .Select(e => new EmployeeItem
            {
                Id           = e.Id,
                FullName     = e.FirstName + " " + e.LastName + " (" + e.EmployeeNumber + ")",
                StartDate    = e.StartDate,
                BasicSalary  = e.BasicSalary
            }).ToList();

        CmbEmployee.ItemsSource    = items;
        // Preselecting the first employee and today's date lets Calculate run straight away.
        CmbEmployee.SelectedIndex  = 0;
        CmbReason.SelectedIndex    = 1; // Resignation default
        DpTerminationDate.SelectedDate = DateTime.Today;
    }

    // ── Calculate ─────────────────────────────────────────────────────────────
    private void BtnCalculate_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: employee, then date, then date against start date. Only a date
        // strictly before the start is refused, so termination on the start day itself is allowed.
        if (CmbEmployee.SelectedItem is not EmployeeItem emp) { ShowWarn("Please select an employee."); return; }
        if (DpTerminationDate.SelectedDate is not DateTime termDate) { ShowWarn("Please select a termination date."); return; }
        if (termDate < emp.StartDate) { ShowWarn("Termination date cannot be before the employee's start date."); return; }

        try
        {
            // The reason's Tag must be a numeric string, which is cast straight to
            // TerminationReason. A missing or non-numeric Tag falls back to Resignation.
            var reasonItem = CmbReason.SelectedItem as ComboBoxItem;
            var reasonEnum = reasonItem?.Tag is string tag && int.TryParse(tag, out int ri)
                ? (TerminationReason)ri : TerminationReason.Resignation;
            // The label shown and printed is the item's own text. The enum name is used only when
            // there is no selected item or no content.
            _reasonText = reasonItem?.Content?.ToString() ?? reasonEnum.ToString();

            // BCEA s.40 — termination leave pay
            var daysRate = emp.BasicSalary / 21.67m;
            // LeaveService supplies the rand amount, and the days figure below is worked backwards
            // from it.
            _leavePayOwing    = _leaveService.CalculateTerminationLeavePay(emp.Id, emp.BasicSalary);
            // The daily rate is monthly salary divided by 21.67. For example, a salary of 21,670
            // gives 1,000 a day, so leave pay of 5,000 shows as 5.00 days. A zero salary gives 0
            // days instead of dividing by zero.
            _outstandingDays  = daysRate > 0 ? Math.Round(_leavePayOwing / daysRate, 2) : 0m;

            // BCEA s.41 + s.37
            var dbEmp = _db.Employees.AsNoTracking().FirstOrDefault(x => x.Id == emp.Id);
            // The full employee row is re-read untracked for the calculator. If the row is gone, a
            // minimal Employee is built from the picker's id, start date and salary.
            var result = dbEmp != null
                ? _severance.Calculate(dbEmp, termDate, reasonEnum)
                : _severance.Calculate(new Domain.Entities.Employee { Id = emp.Id, StartDate = emp.StartDate, BasicSalary = emp.BasicSalary },
                    termDate, reasonEnum);

            // These fields are assigned only after the calculator returns. If it throws, they keep
            // the previous run's values, although reason text and leave figures set above may
            // already be updated.
            _employeeName           = emp.FullName;
            _terminationDate        = termDate;
            _weeklyRate             = result.WeeklyRate;
            _completedYears         = result.CompletedYears;
            _qualifiesSeverance     = result.QualifiesForSeverance;
            _severancePay           = result.SeverancePay;
            _noticePeriodWeeks      = result.NoticePeriodWeeks;
            _noticePay              = result.NoticePay;
            _taxNote                = result.TaxNote;

            // The total is the sum of the three components. BuildDocument adds up the same fields
            // again for the printout.
            decimal totalFinal = _leavePayOwing + _severancePay + _noticePay;

            // Display
            TxtEmployeeName.Text      = emp.FullName;
            TxtStartDate.Text         = emp.StartDate.ToString("dd MMM yyyy");
            // The year count is pluralised unless it is exactly 1, so 0 reads "0 completed years".
            TxtYearsOfService.Text    = $"{result.CompletedYears} completed year{(result.CompletedYears != 1 ? "s" : string.Empty)} (started {emp.StartDate:dd MMM yyyy})";
            TxtBasicSalary.Text       = $"R {emp.BasicSalary:N2} per month";
            TxtWeeklyRate.Text        = $"R {result.WeeklyRate:N2} per week " +
                                        "(monthly salary × 12 ÷ 52)";
            TxtOutstandingDays.Text   = $"{_outstandingDays:N1} days";
            TxtLeavePayOwing.Text     = $"R {_leavePayOwing:N2}";

            // The YES wording applies only when the calculator reports qualification. The NO
            // wording names the chosen reason.
            TxtSeveranceQualifies.Text = result.QualifiesForSeverance
                ? "YES — Retrenchment qualifies for severance pay"
                : $"NO — {_reasonText} does not qualify for severance pay";
            // The verdict is shown in green for yes and red for no.
            TxtSeveranceQualifies.Foreground = new SolidColorBrush(
                result.QualifiesForSeverance
                    ? Color.FromRgb(22, 101, 52)
                    : Color.FromRgb(153, 27, 27));
            TxtCompletedYears.Text    = $"{result.CompletedYears} year{(result.CompletedYears != 1 ? "s" : string.Empty)}";
            TxtSeverancePay.Text      = $"R {result.SeverancePay:N2}";
            TxtNoticePeriod.Text      = $"{result.NoticePeriodWeeks} week{(result.NoticePeriodWeeks != 1 ? "s" : string.Empty)} (BCEA minimum)";
            TxtNoticePay.Text         = $"R {result.NoticePay:N2}";
            TxtTotalFinal.Text        = $"R {totalFinal:N2}";

            // The note panel is collapsed when there is no tax note, so a note from an earlier
            // calculation does not linger.
            if (!string.IsNullOrEmpty(result.TaxNote))
            {
                TxtSeveranceNote.Text     = result.TaxNote;
                BorderSeveranceNote.Visibility = Visibility.Visible;
            }
            else
                BorderSeveranceNote.Visibility = Visibility.Collapsed;

            // Printing is turned on only after every figure has been displayed.
            BtnPrint.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Any failure in the calculation or display is reported here. Print stays as it was,
            // so it may still print an earlier result.
            MessageBox.Show(ex.Message, "Calculation Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Print ─────────────────────────────────────────────────────────────────
    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // The document is rebuilt on every click from the current fields.
        var doc = BuildDocument();
        // Setting Owner keeps the preview over this window. ShowDialog blocks until the preview
        // closes.
        var preview = new TerminationPrintPreview(doc) { Owner = this };
        preview.ShowDialog();
    }

    private FlowDocument BuildDocument()
    {
        // Setting ColumnWidth to the full page width keeps the FlowDocument in a single column
        // instead of splitting text into newspaper-style columns.
        var doc = new FlowDocument
        {
            PageWidth     = 793,   // A4 width at 96 dpi
            PageHeight    = 1122,  // A4 height at 96 dpi
            PagePadding   = new Thickness(60, 50, 60, 50),
            ColumnWidth   = 793,
            FontFamily    = new FontFamily("Segoe UI"),
            FontSize      = 11
        };

        var navyColor  = new SolidColorBrush(Color.FromRgb(30, 58, 95));
        var greenColor = new SolidColorBrush(Color.FromRgb(0, 107, 60));

        // ── Title ─────────────────────────────────────────────────────────────
        doc.Blocks.Add(new Paragraph(new Run("TERMINATION SUMMARY")
        {
            FontSize   = 18,
            FontWeight = FontWeights.Bold,
            Foreground = navyColor
        })
        { TextAlignment = TextAlignment.Center });

        // This stamp records when the page was printed, not the termination date.
        doc.Blocks.Add(new Paragraph(new Run($"Printed: {DateTime.Now:dd MMM yyyy HH:mm}")
        {
            Foreground = Brushes.Gray,
            FontSize   = 10
        })
        { TextAlignment = TextAlignment.Center });

        doc.Blocks.Add(Spacer());

        // ── Employee details ─────────────────────────────────────────────────
        doc.Blocks.Add(SectionHeader("Employee Details", navyColor));
        // Every table uses a 240-unit label column so the values line up across sections.
        var empTable = NewTable(240);
        AddRow(empTable, "Employee",           _employeeName);
        // These rows reuse the on-screen text blocks, so the printout matches what the last
        // calculation displayed.
        AddRow(empTable, "Basic salary",       TxtBasicSalary.Text);
        AddRow(empTable, "Years of service",   TxtYearsOfService.Text);
        AddRow(empTable, "Weekly rate",        TxtWeeklyRate.Text);
        AddRow(empTable, "Termination date",   _terminationDate.ToString("dd MMM yyyy"));
        AddRow(empTable, "Reason",             _reasonText);
        doc.Blocks.Add(empTable);
        doc.Blocks.Add(Spacer());

        // ── Leave Pay ─────────────────────────────────────────────────────────
        doc.Blocks.Add(SectionHeader("Leave Pay on Termination — BCEA s.40", navyColor));
        var leaveTable = NewTable(240);
        AddRow(leaveTable, "Outstanding annual leave",  $"{_outstandingDays:N1} days");
        AddRow(leaveTable, "LEAVE PAY OWING",           $"R {_leavePayOwing:N2}", bold: true, valueColor: greenColor);
        AddRow(leaveTable, "Tax treatment",             "Taxable as normal remuneration");
        doc.Blocks.Add(leaveTable);
        doc.Blocks.Add(Spacer());

        // ── Severance Pay ─────────────────────────────────────────────────────
        doc.Blocks.Add(SectionHeader("Severance Pay — BCEA s.41", navyColor));
        var sevTable = NewTable(240);
        // This prints only YES or NO, not the reason text shown on screen.
        AddRow(sevTable, "Qualifies for severance",  _qualifiesSeverance ? "YES" : "NO — reason does not qualify");
        AddRow(sevTable, "Completed years",          $"{_completedYears} year{(_completedYears != 1 ? "s" : string.Empty)} (fractions not counted)");
        AddRow(sevTable, "SEVERANCE PAY",            $"R {_severancePay:N2}", bold: true, valueColor: greenColor);
        AddRow(sevTable, "Formula",                  "1 week × completed years of service");
        // A tax-note row is added only when the calculator returned a note.
        if (!string.IsNullOrEmpty(_taxNote))
            AddRow(sevTable, "Tax note",             _taxNote);
        doc.Blocks.Add(sevTable);
        doc.Blocks.Add(Spacer());

        // ── Notice Pay ────────────────────────────────────────────────────────
        doc.Blocks.Add(SectionHeader("Notice Pay — BCEA s.37", navyColor));
        var noticeTable = NewTable(240);
        AddRow(noticeTable, "Notice period (BCEA minimum)", $"{_noticePeriodWeeks} week{(_noticePeriodWeeks != 1 ? "s" : string.Empty)}");
        AddRow(noticeTable, "NOTICE PAY",                   $"R {_noticePay:N2}", bold: true, valueColor: greenColor);
        AddRow(noticeTable, "Applies when",                 "Employee does not work the notice period");
        doc.Blocks.Add(noticeTable);
        doc.Blocks.Add(Spacer());

        // ── Total ─────────────────────────────────────────────────────────────
        decimal total = _leavePayOwing + _severancePay + _noticePay;
        doc.Blocks.Add(SectionHeader("Total Final Payment", navyColor));
        var totalTable = NewTable(240);
        AddRow(totalTable, "Leave pay",      $"R {_leavePayOwing:N2}");
        AddRow(totalTable, "Severance pay",  $"R {_severancePay:N2}");
        AddRow(totalTable, "Notice pay",     $"R {_noticePay:N2}");
        AddRow(totalTable, "TOTAL",          $"R {total:N2}", bold: true, valueColor: greenColor);
        doc.Blocks.Add(totalTable);
        doc.Blocks.Add(Spacer());

        // The closing note is printed on every summary, whether or not severance applies.
        doc.Blocks.Add(new Paragraph(new Run("This summary must be processed through the final payroll run. " +
            "If severance pay applies, the employee should apply for a SARS tax directive before the final pay run is executed.")
        {
            FontSize   = 10,
            Foreground = Brushes.Gray
        }));

        return doc;
    }

    /// <summary>
    /// Section headings are bold, size 12, coloured, and spaced 8 above and 4 below.
    /// </summary>
    private static Paragraph SectionHeader(string text, SolidColorBrush color) =>
        new Paragraph(new Run(text) { FontWeight = FontWeights.Bold, Foreground = color, FontSize = 12 })
        { Margin = new Thickness(0, 8, 0, 4) };

    /// <summary>
    /// An empty paragraph adds 6 units of vertical gap between sections.
    /// </summary>
    private static Paragraph Spacer() =>
        new Paragraph { Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>
    /// Builds a two-column table with a fixed label width and a star-sized value column that takes
    /// the rest. It includes one empty row group because AddRow always appends to RowGroups[0].
    /// </summary>
    private static Table NewTable(double labelWidth)
    {
        var t = new Table { CellSpacing = 0 };
        t.Columns.Add(new TableColumn { Width = new GridLength(labelWidth) });
        t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        t.RowGroups.Add(new TableRowGroup());
        return t;
    }

    /// <summary>
    /// Appends one label/value row. When bold is set, both sides are wrapped in Bold. The colour
    /// applies only to the value. The label's right margin of 8 keeps long labels apart from their
    /// values.
    /// </summary>
    private static void AddRow(Table table, string label, string value,
        bool bold = false, SolidColorBrush? valueColor = null)
    {
        var row      = new TableRow();
        table.RowGroups[0].Rows.Add(row);
        var labelRun = new Run(label);
        Inline labelInline = bold ? new Bold(labelRun) : labelRun;
        var valueRun = new Run(value);
        if (valueColor != null) valueRun.Foreground = valueColor;
        Inline valueInline = bold ? new Bold(valueRun) : valueRun;
        row.Cells.Add(new TableCell(new Paragraph(labelInline) { Margin = new Thickness(0, 3, 8, 3) }));
        row.Cells.Add(new TableCell(new Paragraph(valueInline) { Margin = new Thickness(0, 3, 0, 3) }));
    }

    /// <summary>
    /// Validation messages use a warning icon and this window's title, while calculation errors use
    /// an error icon.
    /// </summary>
    private static void ShowWarn(string msg) =>
        MessageBox.Show(msg, "Termination Summary", MessageBoxButton.OK, MessageBoxImage.Warning);

    // ── Inner classes ─────────────────────────────────────────────────────────
    private sealed class EmployeeItem
    {
        /// <summary>
        /// Id is the key used to re-read the full employee row during calculation.
        /// </summary>
        public Guid     Id          { get; init; }
        public string   FullName    { get; init; } = string.Empty;
        public DateTime StartDate   { get; init; }
        public decimal  BasicSalary { get; init; }
    }
}
