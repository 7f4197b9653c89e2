/*
 * Shows a preview of a domestic employment contract and lets the user print it or save it as PDF.
 * The contract is for the selected template kind and either a chosen active employee or a blank
 * form. Every template, worker, address or blank-mode change rebuilds the preview document through
 * DomesticContractBuilder. Company details come from the most recently created settings row. Print
 * and the single-PDF export use the same inputs as the preview. The bulk export writes one blank
 * PDF per template kind.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;

namespace PayrollSystem.Presentation.Views;

public partial class EmploymentContractWindow : Window
{
    private readonly PayrollDbContext _db;

    public EmploymentContractWindow(PayrollDbContext db)
    {
        _db = db;
        InitializeComponent();
        // Workers are loaded only once the window is loaded, so the combo boxes and viewer built
        // by InitializeComponent exist before they are filled.
        Loaded += (_, _) =>
        {
            LoadWorkers();
            RefreshPreview();
        };
    }

    private void LoadWorkers()
    {
        // AsEnumerable makes the filtering and sorting run in the query while the WorkerItem
        // projection runs in memory.
        var workers = _db.Employees
            .Where(e => e.IsActive)
            .OrderBy(e => e.LastName)
            .ThenBy(e => e.FirstName)
            .AsEnumerable()
            .Select(e => new WorkerItem(e))
            .ToList();

        CmbWorker.ItemsSource = workers;
        if (workers.Count > 0)
            CmbWorker.SelectedIndex = 0;
    }

    private DomesticContractKind SelectedKind()
    {
        // SelectedIndex is -1 when no template is chosen, and that falls back to DomesticWorker;
        // index 1 casts to the enum member whose value is 1.
        var kind = (DomesticContractKind)CmbTemplate.SelectedIndex;
        return kind >= 0 ? kind : DomesticContractKind.DomesticWorker;
    }

    private bool IsBlankMode() => ChkBlankOnly.IsChecked == true;

    private void BlankMode_Changed(object sender, RoutedEventArgs e)
    {
        // Handlers wired in XAML can fire while InitializeComponent is still building the tree,
        // before CmbWorker is assigned.
        if (CmbWorker != null)
            CmbWorker.IsEnabled = !IsBlankMode();
        RefreshPreview();
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e) => RefreshPreview();

    private void TxtAddress_TextChanged(object sender, TextChangedEventArgs e) => RefreshPreview();

    private void RefreshPreview()
    {
        // Returns early while the window is still being constructed and these controls are not yet
        // set.
        if (PreviewViewer == null || CmbTemplate == null)
            return;

        var kind = SelectedKind();
        if (IsBlankMode())
        {
            PreviewViewer.Document = DomesticContractBuilder.BuildBlank(kind);
            return;
        }

        // With no worker selected, for example when there are no active employees, the preview
        // falls back to the blank form.
        if (CmbWorker.SelectedItem is not WorkerItem item)
        {
            PreviewViewer.Document = DomesticContractBuilder.BuildBlank(kind);
            return;
        }

        // Without any settings row, an empty company name is used so the contract still builds.
        var company = _db.CompanySettings.OrderByDescending(c => c.CreatedUtc).FirstOrDefault()
            ?? new Domain.Entities.CompanyPayrollSettings { CompanyName = string.Empty };

        PreviewViewer.Document = DomesticContractBuilder.Build(
            kind, company, item.Employee, TxtAddress.Text, blankTemplate: false);
    }

    private void BtnDownloadPdf_Click(object sender, RoutedEventArgs e)
    {
        var kind = SelectedKind();
        var dialog = new SaveFileDialog
        {
            Title = "Download blank contract PDF",
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = DomesticContractBuilder.GetBlankPdfFileName(kind),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // A filled contract is written only when blank mode is off and a worker is selected;
            // otherwise the blank PDF for the kind is written.
            if (IsBlankMode() || CmbWorker.SelectedItem is not WorkerItem item)
            {
                DomesticContractBuilder.WriteBlankPdf(dialog.FileName, kind);
            }
            else
            {
                var company = _db.CompanySettings.OrderByDescending(c => c.CreatedUtc).FirstOrDefault()
                    ?? new Domain.Entities.CompanyPayrollSettings();
                var lines = DomesticContractBuilder.BuildPdfLines(
                    kind, company, item.Employee, TxtAddress.Text, blankTemplate: false);
                DomesticContractBuilder.WritePdf(dialog.FileName, lines);
            }

            MessageBox.Show($"PDF saved:\n{dialog.FileName}", "Contract PDF",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not save PDF.\n\n{ex.Message}", "Contract PDF",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnDownloadAll_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms folder picker is disposed by the using declaration when the method exits.
        using var folderDialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose folder for the 3 blank contract PDFs",
            UseDescriptionForTitle = true
        };

        if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        try
        {
            var folder = folderDialog.SelectedPath;
            // Each enum value produces one file. If a write throws, the files already written stay
            // and the remaining kinds are skipped.
            foreach (DomesticContractKind kind in Enum.GetValues(typeof(DomesticContractKind)))
            {
                var path = Path.Combine(folder, DomesticContractBuilder.GetBlankPdfFileName(kind));
                DomesticContractBuilder.WriteBlankPdf(path, kind);
            }

            MessageBox.Show($"Saved 3 blank contract PDFs to:\n{folder}", "Contract PDFs",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not save PDFs.\n\n{ex.Message}", "Contract PDFs",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // The preview is rebuilt first so the printout matches the current inputs.
        RefreshPreview();
        if (PreviewViewer.Document == null)
            return;

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;

        // Sizing the page to the printable area fits the content to the printer. Setting the
        // column width to the full width keeps the flow document to a single column.
        PreviewViewer.Document.PageHeight = dialog.PrintableAreaHeight;
        PreviewViewer.Document.PageWidth = dialog.PrintableAreaWidth;
        PreviewViewer.Document.ColumnWidth = dialog.PrintableAreaWidth;
        var paginator = ((IDocumentPaginatorSource)PreviewViewer.Document).DocumentPaginator;
        dialog.PrintDocument(paginator, "HomePayroll Employment Contract");
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private sealed class WorkerItem
    {
        public WorkerItem(Domain.Entities.Employee employee)
        {
            Employee = employee;
            var role = string.IsNullOrWhiteSpace(employee.JobTitle) ? "Domestic Worker" : employee.JobTitle;
            // For example, an employee with last name Smith, first name Ann and a blank job title
            // is shown as "Smith, Ann — Domestic Worker".
            Display = $"{employee.LastName}, {employee.FirstName} — {role}";
        }

        public Domain.Entities.Employee Employee { get; }

        public string Display { get; }
    }
}
