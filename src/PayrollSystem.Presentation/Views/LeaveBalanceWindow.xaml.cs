/*
 * Shows the leave balances of one active employee at a time. When the window loads, it fills the
 * employee list with active employees sorted by last name and then first name. It then selects the
 * first one and loads that employee's balances. After that, balances reload only when the load
 * button is clicked. Each balance from the leave service is matched to its leave type description
 * from the database and shown as a grid row, sorted by that name.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Infrastructure.Services;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class LeaveBalanceWindow : Window
{
    private readonly PayrollDbContext _db;
    private readonly LeaveService _leaveService;

    public LeaveBalanceWindow(PayrollDbContext db, LeaveService leaveService)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _leaveService = leaveService ?? throw new ArgumentNullException(nameof(leaveService));

        InitializeComponent();
        BtnLoad.Click += (_, _) => LoadBalances();
        BtnClose.Click += (_, _) => Close();
        Loaded += (_, _) => LoadEmployees();
    }

    private void LoadEmployees()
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
        // Selecting the first entry before calling LoadBalances lets the grid show a result
        // straight after loading, without a click.
        CmbEmployee.SelectedIndex = 0;
        LoadBalances();
    }

    private void LoadBalances()
    {
        var selected = CmbEmployee.SelectedItem as EmployeeItem;
        // A null item means nothing is selected, so the grid is cleared rather than left showing
        // an earlier employee's rows.
        if (selected is null)
        {
            DgBalances.ItemsSource = null;
            TxtStatus.Text = "Please select an employee.";
            return;
        }

        var balances = _leaveService.GetBalancesForEmployee(selected.Id);
        var leaveTypeIds = balances.Select(b => b.LeaveTypeId).ToList();

        // Only the types that appear in the balances are fetched, filtered with Contains on the
        // collected ids, then keyed by id for lookup.
        var leaveTypes = _db.LeaveTypes.AsNoTracking()
            .Where(lt => leaveTypeIds.Contains(lt.Id))
            .ToDictionary(lt => lt.Id, lt => lt.Description);

        var rows = balances
            .Select(b => new BalanceRow
            {
                LeaveTypeName = leaveTypes.TryGetValue(b.LeaveTypeId, out var name) ? name : "Unknown",
                CycleStart = b.CycleStartDate,
                CycleEnd = b.CycleEndDate,
                Opening = b.OpeningBalance,
                Accrued = b.AccruedDays,
                Taken = b.TakenDays,
                Pending = b.PendingDays,
                Available = b.ClosingBalance
            })
            .OrderBy(r => r.LeaveTypeName)
            .ToList();

        DgBalances.ItemsSource = rows;
        TxtStatus.Text = $"{rows.Count} leave type(s) for {selected.FullName}.";
    }

    private sealed class EmployeeItem
    {
        public Guid Id { get; init; }
        public string FullName { get; init; } = string.Empty;
    }

    private sealed class BalanceRow
    {
        public string LeaveTypeName { get; init; } = string.Empty;
        public DateTime CycleStart { get; init; }
        public DateTime CycleEnd { get; init; }
        public decimal Opening { get; init; }
        public decimal Accrued { get; init; }
        public decimal Taken { get; init; }
        public decimal Pending { get; init; }
        public decimal Available { get; init; }
    }
}
