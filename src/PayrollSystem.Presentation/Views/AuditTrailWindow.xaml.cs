/*
 * Shows the audit log in a grid: it loads the 5000 newest entries from the database, converts
 * their timestamps to local time, and filters them in memory by date range, category and search
 * text. LoadAudit rebuilds _allRows on window load and on Refresh. ApplyFilter derives
 * _filteredRows from it whenever the filter button or search box fires. The grid and the Excel
 * export both read _filteredRows, so an export matches what is on screen. The static Log method
 * lets other windows add an entry and swallows any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Presentation.Services;

namespace PayrollSystem.Presentation.Views
{
    public partial class AuditTrailWindow : Window
    {
        private readonly PayrollDbContext _db;
        private readonly ExcelExportService _excel;

        /// <summary>
        /// Snapshot from the last load; filtering never queries the database again, so new entries
        /// appear only after Refresh.
        /// </summary>
        private List<AuditRow> _allRows = new List<AuditRow>();
        private List<AuditRow> _filteredRows = new List<AuditRow>();

        public AuditTrailWindow(PayrollDbContext db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _excel = new ExcelExportService();
            InitializeComponent();

            // The default range is the past month, the same fallback ApplyFilter uses when a date
            // picker is cleared.
            dpFrom.SelectedDate = DateTime.Today.AddMonths(-1);
            dpTo.SelectedDate = DateTime.Today;

            Loaded += (_, _) => LoadAudit();
        }

        // =====================================================================
        // Static helper — call this from other windows to write audit entries
        // =====================================================================
        public static void Log(PayrollDbContext db, string category, string action,
            string userOrModule, string detail)
        {
            // SaveChanges runs on the caller's context, so any other pending changes in that
            // context are saved along with the entry; every exception is discarded, so a failed
            // audit write shows nothing.
            try
            {
                db.AuditLogs.Add(new AuditLog
                {
                    Id = Guid.NewGuid(),
                    TimestampUtc = DateTime.UtcNow,
                    Category = category,
                    Action = action,
                    UserOrModule = userOrModule,
                    Detail = detail
                });
                db.SaveChanges();
            }
            catch { /* Never let audit logging crash the app */ }
        }

        // =====================================================================
        // Load
        // =====================================================================
        private void LoadAudit()
        {
            // Entries are sorted newest first and capped at 5000, so older entries never reach the
            // filter even when the date range covers them.
            var logs = _db.AuditLogs
                .OrderByDescending(a => a.TimestampUtc)
                .Take(5000)
                .ToList();

            // Timestamps are converted to local time here although the property keeps the name
            // TimestampUtc, so the date filter compares local times against local dates.
            _allRows = logs.Select(a => new AuditRow
            {
                Id = a.Id,
                TimestampUtc = a.TimestampUtc.ToLocalTime(),
                Category = a.Category,
                Action = a.Action,
                UserOrModule = a.UserOrModule,
                Detail = a.Detail
            }).ToList();

            ApplyFilter();
            // This replaces the "shown of total" text ApplyFilter just wrote, so right after a
            // load only the total count is visible.
            txtStatus.Text = $"{_allRows.Count} audit record(s) loaded.";
        }

        private void ApplyFilter()
        {
            var from = dpFrom.SelectedDate ?? DateTime.Today.AddMonths(-1);
            // One day is added to the end date and compared with <, so the whole To day is
            // included: To = 15 March keeps rows before 16 March 00:00.
            var to = (dpTo.SelectedDate ?? DateTime.Today).AddDays(1);
            // The category is the selected item's text; with no selection it becomes "All" and the
            // category filter is skipped.
            var category = (cmbCategory.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "All";
            // The search text is lowercased once and matched against lowercased fields, which
            // gives a case-insensitive substring search over Action, Detail and UserOrModule; an
            // empty search keeps every row.
            var search = txtSearch.Text.Trim().ToLowerInvariant();

            _filteredRows = _allRows
                .Where(r => r.TimestampUtc >= from && r.TimestampUtc < to)
                .Where(r => category == "All" || r.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
                .Where(r => string.IsNullOrEmpty(search) ||
                            r.Action.ToLowerInvariant().Contains(search) ||
                            r.Detail.ToLowerInvariant().Contains(search) ||
                            r.UserOrModule.ToLowerInvariant().Contains(search))
                .ToList();

            dgAudit.ItemsSource = _filteredRows;
            txtStatus.Text = $"{_filteredRows.Count} record(s) shown " +
                             $"(of {_allRows.Count} total).";
        }

        // =====================================================================
        // Button handlers
        // =====================================================================
        private void BtnFilter_Click(object sender, RoutedEventArgs e) => ApplyFilter();
        /// <summary>
        /// Filters on every keystroke, which stays cheap because it only scans the in-memory list.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadAudit();

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Only the rows that pass the current filter are exported.
            if (_filteredRows.Count == 0)
            {
                MessageBox.Show("No records to export.", "Export",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export Audit Trail to Excel",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                FileName = $"AuditTrail_{DateTime.Today:yyyyMMdd}.xlsx",
                DefaultExt = "xlsx"
            };

            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // stops here.
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                // Uses the name from the newest settings row by CreatedUtc, falling back to
                // AppInfo.ProductName when there is no row or the name is null.
                var company = _db.CompanySettings
                    .OrderByDescending(c => c.CreatedUtc)
                    .FirstOrDefault()?.CompanyName ?? AppInfo.ProductName;

                _excel.ExportAuditTrail(dialog.FileName, company, _filteredRows);
                MessageBox.Show($"Excel export complete.\n\nSaved to:\n{dialog.FileName}", "Export",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed.\n\n{ex.Message}", "Export",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // =====================================================================
        // View model
        // =====================================================================
        public sealed class AuditRow
        {
            public Guid Id { get; set; }
            /// <summary>
            /// After LoadAudit this holds local time, not UTC.
            /// </summary>
            public DateTime TimestampUtc { get; set; }
            public string Category { get; set; } = string.Empty;
            public string Action { get; set; } = string.Empty;
            public string UserOrModule { get; set; } = string.Empty;
            public string Detail { get; set; } = string.Empty;
        }
    }
}
