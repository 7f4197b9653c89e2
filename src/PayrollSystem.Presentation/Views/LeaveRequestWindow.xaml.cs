/*
 * Shows leave requests in a grid, filtered by employee and status, and lets the user create,
 * approve, reject or cancel them. The constructor fills the status list and wires the handlers.
 * When the window loads, LoadData fills the employee list with active employees plus an "All"
 * entry and runs LoadRequests. Each filter change re-runs that query. A successful action calls
 * LeaveService, writes an audit entry through the same context, and then reloads the grid.
 * SetCurrentUser sets the name given to the dialog, the service and the audit log; until it is
 * called, that name stays at its initial value.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class LeaveRequestWindow : Window
{
    private readonly PayrollDbContext _db;
    private readonly LeaveService _leaveService;
    private string _currentUsername = "Admin";

    public LeaveRequestWindow(
        PayrollDbContext db,
        LeaveService leaveService)
    {
        // Both dependencies are required. A null argument fails construction at once rather than
        // failing later inside a click handler.
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _leaveService = leaveService ?? throw new ArgumentNullException(nameof(leaveService));

        InitializeComponent();

        // Setup status filter
        CmbStatus.Items.Add("All");
        // These strings are compared with == against LeaveRequest.Status in LoadRequests, so they
        // must match the stored values exactly. "All" is the only entry that skips the status
        // filter.
        CmbStatus.Items.Add("Pending");
        CmbStatus.Items.Add("Approved");
        CmbStatus.Items.Add("Rejected");
        CmbStatus.Items.Add("Cancelled");
        // This selection is made before the SelectionChanged handlers are attached below, so it
        // does not query the database while the window is still being built.
        CmbStatus.SelectedIndex = 0;

        // Wire buttons
        BtnNew.Click += BtnNew_Click;
        BtnApprove.Click += BtnApprove_Click;
        BtnReject.Click += BtnReject_Click;
        BtnCancel.Click += BtnCancel_Click;
        BtnClose.Click += (_, _) => Close();

        CmbEmployee.SelectionChanged += (_, _) => LoadRequests();
        CmbStatus.SelectionChanged += (_, _) => LoadRequests();

        // Loading waits for the Loaded event, so the combo boxes and grid exist before their
        // ItemsSource values are set.
        Loaded += (_, _) => LoadData();
    }

    public void SetCurrentUser(string username)
    {
        _currentUsername = username;
    }

    private void LoadData()
    {
        // Load employees into filter
        var employees = _db.Employees
            .AsNoTracking()
            .Where(e => e.IsActive)
            .OrderBy(e => e.LastName)
            .ThenBy(e => e.FirstName)
            .Select(e => new EmployeeItem
            {
                Id = e.Id,
                FullName = e.FirstName + " " + e.LastName
                         + " (" + e.EmployeeNumber + ")"
            })
            .ToList();

        // Guid.Empty marks the "All Employees" entry. LoadRequests treats that id as "no employee
        // filter", so no real employee id may be Guid.Empty.
        employees.Insert(0,
            new EmployeeItem
            {
                Id = Guid.Empty,
                FullName = "— All Employees —"
            });

        CmbEmployee.ItemsSource = employees;
        CmbEmployee.SelectedIndex = 0;

        LoadRequests();
    }

    /// <summary>
    /// Builds the query from whichever filters are set, runs it, and replaces the grid's rows and
    /// the status text.
    /// </summary>
    private void LoadRequests()
    {
        var selectedEmployee = CmbEmployee.SelectedItem
            as EmployeeItem;
        var selectedStatus = CmbStatus.SelectedItem
            as string;

        // AsNoTracking means the grid holds detached snapshots; actions work from the row's Id,
        // not from these entities. The Include calls load the employee and leave type so their
        // names can be shown.
        var query = _db.LeaveRequests
            .AsNoTracking()
            .Include(r => r.Employee)
            .Include(r => r.LeaveType)
            .AsQueryable();

        // A null selection (nothing picked yet) and the Guid.Empty entry both leave the query
        // unfiltered by employee.
        if (selectedEmployee != null
            && selectedEmployee.Id != Guid.Empty)
        {
            query = query.Where(
                r => r.EmployeeId == selectedEmployee.Id);
        }

        if (!string.IsNullOrWhiteSpace(selectedStatus)
            && selectedStatus != "All")
        {
            query = query.Where(
                r => r.Status == selectedStatus);
        }

        // ToList runs the query in the database, newest CreatedUtc first. The projection then runs
        // in memory, where a missing Employee or LeaveType becomes "Unknown" and null text becomes
        // empty.
        var rows = query
            .OrderByDescending(r => r.CreatedUtc)
            .ToList()
            .Select(r => new LeaveRequestRow
            {
                Id = r.Id,
                EmployeeName = r.Employee != null
                    ? r.Employee.FirstName + " "
                      + r.Employee.LastName
                    : "Unknown",
                LeaveTypeName = r.LeaveType?.Description
                    ?? "Unknown",
                FromDate = r.FromDate,
                ToDate = r.ToDate,
                WorkingDays = r.WorkingDays,
                Status = r.Status,
                Reason = r.Reason ?? string.Empty,
                ApprovedByUsername = r.ApprovedByUsername
                    ?? string.Empty,
                RequiresUifClaim = r.RequiresUifClaim
                    ? "Yes" : "No",
                IsPostedToPayroll = r.IsPostedToPayroll
            })
            .ToList();

        DgRequests.ItemsSource = rows;
        TxtStatus.Text = $"{rows.Count} request(s) loaded.";
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the same context, service and username. The grid reloads only if the
        // dialog closes with DialogResult true.
        var dlg = new LeaveRequestDialog(
            _db, _leaveService, _currentUsername)
        {
            Owner = this
        };

        if (dlg.ShowDialog() == true)
        {
            LoadRequests();
        }
    }

    private void BtnApprove_Click(
        object sender, RoutedEventArgs e)
    {
        if (DgRequests.SelectedItem
            is not LeaveRequestRow row)
        {
            MessageBox.Show(
                "Please select a request to approve.",
                "Leave",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The check uses the Status captured when the grid was last loaded.
        if (row.Status != "Pending")
        {
            MessageBox.Show(
                "Only pending requests can be approved.",
                "Leave",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            _leaveService.ApproveRequest(
                row.Id, _currentUsername);

            // The audit entry is written only if ApproveRequest returns without throwing. The
            // dates in its message are formatted dd/MM/yyyy.
            AuditTrailWindow.Log(
                _db, "Leave",
                "Approve Leave Request",
                _currentUsername,
                $"Approved leave request for "
                + $"{row.EmployeeName} — "
                + $"{row.LeaveTypeName} "
                + $"{row.FromDate:dd/MM/yyyy} to "
                + $"{row.ToDate:dd/MM/yyyy}");

            // The reload comes before the success text because LoadRequests overwrites TxtStatus
            // with the row count.
            LoadRequests();
            TxtStatus.Text =
                "Request approved successfully.";
        }
        catch (Exception ex)
        {
            // An exception from the service or the audit call is shown here, and the grid is not
            // reloaded.
            MessageBox.Show(ex.Message,
                "Approve Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnReject_Click(
        object sender, RoutedEventArgs e)
    {
        if (DgRequests.SelectedItem
            is not LeaveRequestRow row)
        {
            MessageBox.Show(
                "Please select a request to reject.",
                "Leave",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (row.Status != "Pending")
        {
            MessageBox.Show(
                "Only pending requests can be rejected.",
                "Leave",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The third argument is the fixed text "Rejected"; the user is not asked for a reason.
            _leaveService.RejectRequest(
                row.Id, _currentUsername, "Rejected");

            AuditTrailWindow.Log(
                _db, "Leave",
                "Reject Leave Request",
                _currentUsername,
                $"Rejected leave request for "
                + row.EmployeeName);

            LoadRequests();
            TxtStatus.Text = "Request rejected.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Reject Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(
        object sender, RoutedEventArgs e)
    {
        if (DgRequests.SelectedItem
            is not LeaveRequestRow row)
        {
            MessageBox.Show(
                "Please select a request to cancel.",
                "Leave",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Cancelling does not require Pending status; only IsPostedToPayroll blocks it. For
        // example, an Approved request that is not yet posted gets as far as the confirmation
        // prompt.
        if (row.IsPostedToPayroll)
        {
            MessageBox.Show(
                "Cannot cancel leave that has been "
                + "posted to payroll.",
                "Leave",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            $"Cancel this leave request for "
            + $"{row.EmployeeName}?",
            "Confirm Cancel",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the box, leaves the request unchanged.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            _leaveService.CancelRequest(
                row.Id, _currentUsername);

            AuditTrailWindow.Log(
                _db, "Leave",
                "Cancel Leave Request",
                _currentUsername,
                $"Cancelled leave request for "
                + row.EmployeeName);

            LoadRequests();
            TxtStatus.Text = "Request cancelled.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message,
                "Cancel Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// An item in the employee filter. Id is Guid.Empty only for the "All Employees" entry.
    /// </summary>
    private sealed class EmployeeItem
    {
        public Guid Id { get; init; }
        public string FullName { get; init; }
            = string.Empty;
    }

    /// <summary>
    /// A read-only grid row. Id drives the service calls, and Status and IsPostedToPayroll drive
    /// the button checks. RequiresUifClaim holds display text ("Yes" or "No"), not a bool.
    /// </summary>
    private sealed class LeaveRequestRow
    {
        public Guid Id { get; init; }
        public DateTime FromDate { get; init; }
        public DateTime ToDate { get; init; }
        public decimal WorkingDays { get; init; }
        public bool IsPostedToPayroll { get; init; }
        public string EmployeeName { get; init; }
            = string.Empty;
        public string LeaveTypeName { get; init; }
            = string.Empty;
        public string Status { get; init; }
            = string.Empty;
        public string Reason { get; init; }
            = string.Empty;
        public string ApprovedByUsername { get; init; }
            = string.Empty;
        public string RequiresUifClaim { get; init; }
            = string.Empty;
    }
}
