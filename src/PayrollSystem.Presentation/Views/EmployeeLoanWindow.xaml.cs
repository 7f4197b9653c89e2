/*
 * Issues staff loans for one employee and lists that employee's loans, newest issue date first, in
 * a WPF window. The issue handler validates the typed values and builds an
 * EmployeeLoanIssueRequest. It passes that request to EmployeeLoanService along with two
 * callbacks: one reads the deduction type and the other saves the loan and its deduction through
 * the caller's PayrollDbContext. The grid loads once the window has loaded and again after each
 * successful issue.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Services;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Presentation.Views
{
    public partial class EmployeeLoanWindow : Window
    {
        /// <summary>
        /// Supplied by the caller and used for every read and write here; this window never
        /// disposes it.
        /// </summary>
        private readonly PayrollDbContext _db;
        private readonly Guid _employeeId;
        private readonly EmployeeLoanService _loanService = new EmployeeLoanService();

        public EmployeeLoanWindow(PayrollDbContext db, Guid employeeId, string employeeName)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _employeeId = employeeId;

            InitializeComponent();

            txtEmployeeName.Text = employeeName;
            dpIssueDate.SelectedDate = DateTime.Today;

            Loaded += (_, _) => LoadLoans();
        }

        private void LoadLoans()
        {
            // Rows are only displayed, so AsNoTracking keeps them out of the change tracker, and
            // ToList runs the query once so the grid binds to a materialized list.
            dgLoans.ItemsSource = _db.EmployeeLoans
                .AsNoTracking()
                .Where(l => l.EmployeeId == _employeeId)
                .OrderByDescending(l => l.IssueDate)
                .ToList();
        }

        /// <summary>
        /// Each failed check warns and returns before anything is saved, leaving the typed values
        /// in place; for example "0" or "-5" parses but fails the &lt;= 0 test, and parsing follows
        /// the current culture's separators.
        /// </summary>
        private void BtnIssue_Click(object sender, RoutedEventArgs e)
        {
            // Parse inputs
            if (!decimal.TryParse(txtPrincipal.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal principal) || principal <= 0m)
            {
                MessageBox.Show("Enter a valid loan principal.", "Staff Loan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!decimal.TryParse(txtInstalment.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal instalment) || instalment <= 0m)
            {
                MessageBox.Show("Enter a valid monthly instalment.", "Staff Loan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!dpIssueDate.SelectedDate.HasValue)
            {
                MessageBox.Show("Select the loan issue date.", "Staff Loan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var request = new EmployeeLoanIssueRequest
            {
                EmployeeId = _employeeId,
                PrincipalAmount = principal,
                MonthlyInstalment = instalment,
                IssueDate = dpIssueDate.SelectedDate.Value,
                Reference = txtReference.Text.Trim(),
                Notes = txtNotes.Text.Trim()
            };

            // The lookup ignores the employee id it receives and yields the first deduction type
            // coded LOAN, or null if none exists.
            var result = _loanService.IssueLoan(
                request,
                // Look up the LOAN deduction type from the database
                empId => _db.DeductionTypes.AsNoTracking().FirstOrDefault(d => d.Code == "LOAN"),
                // Persist loan + deduction
                (loan, deduction) =>
                {
                    // Both entities are added before one SaveChanges, so they go to the database
                    // in a single save.
                    _db.EmployeeLoans.Add(loan);
                    _db.EmployeeDeductions.Add(deduction);
                    _db.SaveChanges();
                });

            if (!result.IsSuccess)
            {
                MessageBox.Show(result.Message, "Staff Loan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show(result.Message, "Staff Loan", MessageBoxButton.OK, MessageBoxImage.Information);

            // Clear form fields
            txtPrincipal.Clear();
            txtInstalment.Clear();
            txtReference.Clear();
            txtNotes.Clear();

            // Runs only after success, so the new loan shows at the top when its issue date is the
            // latest; the issue date picker keeps its selection.
            LoadLoans();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
