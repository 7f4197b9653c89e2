/*
 * Dialog for entering one leave request. When it loads, it fills the employee list with active
 * employees and the leave type list with active types, and selects the first of each. Both date
 * pickers start at today, and changing either date recalculates the working-day count through
 * LeaveService.CalculateWorkingDays. Saving checks the selections and the date order, asks the
 * leave service to create the request, writes an audit entry and closes with DialogResult true. If
 * any of this throws, the dialog stays open and shows the exception's message.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class LeaveRequestDialog : Window
{
    private readonly PayrollDbContext _db;
    private readonly LeaveService _leaveService;
    private readonly string _currentUsername;

    public LeaveRequestDialog(PayrollDbContext db, LeaveService leaveService, string currentUsername)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _leaveService = leaveService ?? throw new ArgumentNullException(nameof(leaveService));
        _currentUsername = currentUsername;

        InitializeComponent();

        DpFrom.SelectedDateChanged += (_, _) => UpdateWorkingDays();
        DpTo.SelectedDateChanged += (_, _) => UpdateWorkingDays();
        BtnSave.Click += BtnSave_Click;
        BtnCancel.Click += (_, _) => Close();

        // These lines run after the date handlers are attached, so setting the dates triggers
        // UpdateWorkingDays and the count shows today's value before the user changes anything.
        DpFrom.SelectedDate = DateTime.Today;
        DpTo.SelectedDate = DateTime.Today;

        Loaded += (_, _) => LoadData();
    }

    private void LoadData()
    {
        var employees = _db.Employees.AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.LastName)
            .ThenBy(e => e.FirstName)
            .Select(e => new EmployeeItem
            {
                Id = e.Id,
                FullName = e.FirstName + " " + e.LastName + " (" + e.EmployeeNumber + ")"
            })
            .ToList();

        CmbEmployee.ItemsSource = employees;
        CmbEmployee.SelectedIndex = 0;

        var leaveTypes = _db.LeaveTypes.AsNoTracking()
            .Where(lt => lt.IsActive)
            .OrderBy(lt => lt.Description)
            .ToList();

        CmbLeaveType.ItemsSource = leaveTypes;
        CmbLeaveType.SelectedIndex = 0;
    }

    private void UpdateWorkingDays()
    {
        // The user can clear either picker, so a missing date shows 0 instead of calling the
        // calculation.
        if (!DpFrom.SelectedDate.HasValue || !DpTo.SelectedDate.HasValue)
        {
            TxtWorkingDays.Text = "0";
            return;
        }

        var days = LeaveService.CalculateWorkingDays(DpFrom.SelectedDate.Value, DpTo.SelectedDate.Value);
        // N1 formats to one decimal place; for example, a result of 1 displays as "1.0" in
        // cultures that use a point as the separator.
        TxtWorkingDays.Text = days.ToString("N1");
    }

    /// <summary>
    /// The checks run in order and stop at the first failure, showing its message in the status
    /// text; a To date equal to the From date passes.
    /// </summary>
    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var selectedEmployee = CmbEmployee.SelectedItem as EmployeeItem;
        if (selectedEmployee is null)
        {
            TxtStatus.Text = "Please select an employee.";
            return;
        }

        var selectedLeaveType = CmbLeaveType.SelectedItem as Domain.Entities.LeaveType;
        if (selectedLeaveType is null)
        {
            TxtStatus.Text = "Please select a leave type.";
            return;
        }

        if (!DpFrom.SelectedDate.HasValue)
        {
            TxtStatus.Text = "Please select a from date.";
            return;
        }

        if (!DpTo.SelectedDate.HasValue)
        {
            TxtStatus.Text = "Please select a to date.";
            return;
        }

        if (DpTo.SelectedDate.Value < DpFrom.SelectedDate.Value)
        {
            TxtStatus.Text = "To date cannot be before from date.";
            return;
        }

        // The button stays disabled while the request is created, so a second click cannot submit
        // the same request again; it is enabled again only when an exception is caught.
        BtnSave.IsEnabled = false;

        try
        {
            var request = _leaveService.CreateRequest(
                selectedEmployee.Id,
                selectedLeaveType.Id,
                DpFrom.SelectedDate.Value,
                DpTo.SelectedDate.Value,
                TxtReason.Text.Trim(),
                _currentUsername);

            // The audit entry is written only after CreateRequest returns, and its day count comes
            // from the created request rather than from the dialog's display.
            AuditTrailWindow.Log(_db, "Leave", "Create Leave Request",
                _currentUsername,
                $"Created leave request for {selectedEmployee.FullName} — {selectedLeaveType.Description} " +
                $"{DpFrom.SelectedDate.Value:dd/MM/yyyy} to {DpTo.SelectedDate.Value:dd/MM/yyyy} " +
                $"({request.WorkingDays:N1} days)");

            // Setting DialogResult to true tells the code that opened this dialog with ShowDialog
            // that a request was saved.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            TxtStatus.Text = ex.Message;
            BtnSave.IsEnabled = true;
        }
    }

    private sealed class EmployeeItem
    {
        public Guid Id { get; init; }
        public string FullName { get; init; } = string.Empty;
    }
}
