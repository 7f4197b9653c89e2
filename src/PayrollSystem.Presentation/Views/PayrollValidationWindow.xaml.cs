/*
 * Shows the payroll processor's validation report: the issues go in a grid, and the counts and two
 * yes/no flags go in the summary text. The report can also be saved as CSV. Validate is called
 * when the window loads and again on Refresh. The result is kept in _report, and the export writes
 * that stored report rather than a fresh one.
 */
using Microsoft.Win32;
using PayrollSystem.Application.Dtos.Reports;
using PayrollSystem.Application.Services;
using PayrollSystem.Infrastructure.Services;
using System.IO;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class PayrollValidationWindow : Window
{
    private readonly PayrollRunProcessor _processor;
    /// <summary>
    /// Null until the first load; until then the export button does nothing.
    /// </summary>
    private PayrollValidationReportDto? _report;

    public PayrollValidationWindow(PayrollRunProcessor processor)
    {
        _processor = processor ?? throw new ArgumentNullException(nameof(processor));
        InitializeComponent();
        Loaded += (_, _) => LoadReport();
    }

    private void LoadReport()
    {
        _report = _processor.Validate();
        DgIssues.ItemsSource = _report.Issues;
        TxtSummary.Text =
            $"Active employees: {_report.ActiveEmployeeCount}   Ready for EFT: {_report.ReadyForEftCount}   " +
            $"Errors: {_report.ErrorCount}   Warnings: {_report.WarningCount}\n" +
            $"Payroll can run: {(_report.CanRunPayroll ? "Yes" : "No")}   " +
            $"Bank file can be exported: {(_report.CanExportBankFile ? "Yes" : "No")}";
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export validation report",
            FileName = $"PayrollValidation_{DateTime.Today:yyyyMMdd}.csv",
            Filter = "CSV files (*.csv)|*.csv"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The success message appears only when the write does not throw, because the failure
            // branch returns first; a file already at the chosen path is overwritten.
            File.WriteAllText(dialog.FileName, PayrollValidationService.BuildCsv(_report));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed.\n\n" + ex.Message, "Payroll Validation", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show($"Validation report saved to:\n{dialog.FileName}", "Payroll Validation",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadReport();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
