using Microsoft.EntityFrameworkCore;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Infrastructure.Services;

/// <summary>
/// Handles all leave business logic:
///   - Monthly accrual run (called by EFT processor)
///   - Leave request submission and approval
///   - Posting approved leave into payroll run
///   - Termination leave payout calculation
///   - Balance queries
///
///   Payroll Integration:
///     - TakenPaid: days are recorded as taken against the balance
///     - TakenUnpaid: days are deducted from gross pay pro-rata
///     - Pro-rata: daily rate = basic / 21.67 working days per month
/// </summary>
public sealed class LeaveService
{
    private readonly PayrollDbContext _db;

    public LeaveService(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    // ─────────────────────────────────────────────────────────────────
    // LEAVE ACCRUAL — called monthly by EFT processor
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Runs monthly leave accrual for all active employees.
    /// Called automatically when an EFT file is generated.
    /// </summary>
    public void AccrueLeaveForMonth(int year, int month)
    {
        // The note is the key for one month's accrual per employee and type. A rerun for the same
        // month adds nothing, and reversal finds rows by this text, so changing its format strands
        // earlier accruals.
        string accrualNote = BuildAccrualNote(year, month);
        // Only active employees and active, monthly-accrued types are accrued.
        List<Employee> employees = [.. _db.Employees.Where(e => e.IsActive)];
        List<LeaveType> activeLeaveTypes =
            [.. _db.LeaveTypes.Where(lt => lt.IsActive && lt.AccruedMonthly)];

        foreach (Employee employee in employees)
        {
            foreach (LeaveType leaveType in activeLeaveTypes)
            {
                if (HasAccrualForMonth(employee.Id, leaveType.Id, accrualNote))
                {
                    continue;
                }

                // Each employee and type pair is visited once, so the check above does not need to
                // see rows added in this loop.
                AccrueForEmployee(employee, leaveType, year, month, accrualNote);
            }
        }

        _db.SaveChanges();
    }

    /// <summary>
    /// Called when an EFT file is deleted — reverses leave accrual for that period.
    /// Removes the accrual transaction and reduces AccruedDays balance.
    /// </summary>
    public void ReverseAccrualForMonth(int year, int month)
    {
        // Matched on the note alone, so this reverses the month for every employee, active or not.
        string accrualNote = BuildAccrualNote(year, month);

        List<LeaveTransaction> transactions = [.. _db.LeaveTransactions
            .Where(t => t.TransactionType == "Accrual" && t.Notes == accrualNote)];

        if (transactions.Count == 0)
        {
            return;
        }

        foreach (LeaveTransaction transaction in transactions)
        {
            Employee? employee = _db.Employees
                .FirstOrDefault(e => e.Id == transaction.EmployeeId);

            // A transaction whose employee no longer exists is skipped and left in place.
            if (employee is null)
            {
                continue;
            }

            (int cycleYear, _, _) = GetLeaveCycle(employee.StartDate, new DateTime(year, month, 1));
            // The cycle is worked out from the first of the month, the same date AccrueForEmployee
            // uses, so the same balance row is found.
            EmployeeLeaveBalance? balance = _db.EmployeeLeaveBalances
                .FirstOrDefault(b => b.EmployeeId == transaction.EmployeeId
                    && b.LeaveTypeId == transaction.LeaveTypeId
                    && b.LeaveYear == cycleYear);

            if (balance is not null)
            {
                // Floors at zero, so a balance already reduced below this accrual is not made
                // negative.
                balance.AccruedDays = Math.Max(0, balance.AccruedDays - transaction.Days);
                balance.UpdatedUtc = DateTime.UtcNow;
            }

            _ = _db.LeaveTransactions.Remove(transaction);
        }

        _ = _db.SaveChanges();
    }

    private static string BuildAccrualNote(int year, int month) =>
        $"Monthly accrual for {year}-{month:00}";

    private bool HasAccrualForMonth(Guid employeeId, Guid leaveTypeId, string accrualNote) =>
        _db.LeaveTransactions.Any(t =>
            t.EmployeeId == employeeId
            && t.LeaveTypeId == leaveTypeId
            && t.TransactionType == "Accrual"
            && t.Notes == accrualNote);

    /// <summary>
    /// The first accrual in a cycle creates that cycle's balance row. Its opening balance is
    /// carried forward from the previous cycle.
    /// </summary>
    private void AccrueForEmployee(
        Employee employee,
        LeaveType leaveType,
        int year,
        int month,
        string accrualNote)
    {
        (int cycleYear, DateTime cycleStart, DateTime cycleEnd) = GetLeaveCycle(employee.StartDate, new DateTime(year, month, 1));
        EmployeeLeaveBalance? balance = _db.EmployeeLeaveBalances
            .FirstOrDefault(b => b.EmployeeId == employee.Id
                && b.LeaveTypeId == leaveType.Id
                && b.LeaveYear == cycleYear);

        // Only accrual creates balance rows. Approval, cancellation and posting update a row only
        // if one already exists.
        if (balance is null)
        {
            balance = new EmployeeLeaveBalance
            {
                Id = Guid.NewGuid(),
                EmployeeId = employee.Id,
                LeaveTypeId = leaveType.Id,
                LeaveYear = cycleYear,
                CycleStartDate = cycleStart,
                CycleEndDate = cycleEnd,
                OpeningBalance = GetCarryForward(employee.Id, leaveType.Id, cycleYear - 1),
                AccruedDays = 0,
                TakenDays = 0,
                PendingDays = 0,
                CreatedUtc = DateTime.UtcNow,
                UpdatedUtc = DateTime.UtcNow,
            };
            _ = _db.EmployeeLeaveBalances.Add(balance);
        }

        // Example: 15 days a year gives 1.25 a month. 10 days would give 0.8333 after rounding to
        // four places.
        decimal monthlyAccrual = Math.Round(
            leaveType.AnnualEntitlementDays / 12m,
            4,
            MidpointRounding.AwayFromZero);

        balance.AccruedDays += monthlyAccrual;
        balance.UpdatedUtc = DateTime.UtcNow;

        _ = _db.LeaveTransactions.Add(new LeaveTransaction
        {
            Id = Guid.NewGuid(),
            EmployeeId = employee.Id,
            LeaveTypeId = leaveType.Id,
            TransactionType = "Accrual",
            Days = monthlyAccrual,
            RandValue = 0,
            Notes = accrualNote,
            TransactionDateUtc = DateTime.UtcNow,
            CreatedByUsername = "System",
        });
    }

    // ─────────────────────────────────────────────────────────────────
    // LEAVE REQUEST WORKFLOW
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Creates a leave request for an employee.
    /// Validates sufficient balance for paid leave types.
    /// </summary>
    public LeaveRequest CreateRequest(
        Guid employeeId,
        Guid leaveTypeId,
        DateTime fromDate,
        DateTime toDate,
        string reason,
        string createdByUsername)
    {
        // Weekdays from fromDate to toDate, both ends included. Public holidays count as working
        // days.
        decimal workingDays = CalculateWorkingDays(fromDate, toDate);
        if (workingDays <= 0)
        {
            throw new InvalidOperationException("The selected date range contains no working days.");
        }

        LeaveType leaveType = _db.LeaveTypes.FirstOrDefault(lt => lt.Id == leaveTypeId)
            ?? throw new InvalidOperationException("Leave type not found.");

        // Only paid, monthly-accrued types are checked against a balance. Other types are never
        // limited here.
        if (leaveType.IsPaid && leaveType.AccruedMonthly)
        {
            // The balance is read for the cycle containing fromDate, even when the request runs
            // into the next cycle.
            decimal available = GetAvailableBalance(employeeId, leaveTypeId, fromDate);
            if (workingDays > available)
            {
                throw new InvalidOperationException(
                    $"Insufficient leave balance. " +
                    $"Available: {available:N1} days, Requested: {workingDays:N1} days.");
            }
        }

        LeaveRequest request = new()
        {
            Id = Guid.NewGuid(),
            EmployeeId = employeeId,
            LeaveTypeId = leaveTypeId,
            FromDate = fromDate,
            ToDate = toDate,
            WorkingDays = workingDays,
            Reason = reason,
            Status = "Pending",
            RequiresUifClaim = leaveType.IsUifBenefit,
            CreatedUtc = DateTime.UtcNow,
            CreatedByUsername = createdByUsername,
        };

        _ = _db.LeaveRequests.Add(request);
        _ = _db.SaveChanges();
        return request;
    }

    /// <summary>
    /// Approves a pending leave request.
    /// Adds the requested days to PendingDays on the balance.
    /// </summary>
    public void ApproveRequest(Guid requestId, string approvedByUsername)
    {
        LeaveRequest request = _db.LeaveRequests.FirstOrDefault(r => r.Id == requestId)
            ?? throw new InvalidOperationException("Leave request not found.");

        // Only Pending requests can be approved.
        if (request.Status != "Pending")
        {
            throw new InvalidOperationException(
                $"Cannot approve a request with status '{request.Status}'.");
        }

        // Other requests approved since this one was made may have used the balance
        LeaveType leaveType = _db.LeaveTypes.First(lt => lt.Id == request.LeaveTypeId);
        // The same balance rule as in CreateRequest, checked again at approval.
        if (leaveType.IsPaid && leaveType.AccruedMonthly)
        {
            decimal available = GetAvailableBalance(request.EmployeeId, request.LeaveTypeId, request.FromDate);
            if (request.WorkingDays > available)
            {
                throw new InvalidOperationException(
                    $"Insufficient leave balance. " +
                    $"Available: {available:N1} days, Requested: {request.WorkingDays:N1} days.");
            }
        }

        request.Status = "Approved";
        request.ApprovedByUsername = approvedByUsername;
        request.ApprovedUtc = DateTime.UtcNow;

        // Add days to pending
        Employee employee = _db.Employees.First(e => e.Id == request.EmployeeId);
        (int cycleYear, _, _) = GetLeaveCycle(employee.StartDate, request.FromDate);
        // Pending days go to the cycle of FromDate. With no balance row yet, nothing is added.
        EmployeeLeaveBalance? balance = _db.EmployeeLeaveBalances
            .FirstOrDefault(b => b.EmployeeId == request.EmployeeId
                && b.LeaveTypeId == request.LeaveTypeId
                && b.LeaveYear == cycleYear);

        if (balance is not null)
        {
            balance.PendingDays += request.WorkingDays;
            balance.UpdatedUtc = DateTime.UtcNow;
        }

        _ = _db.SaveChanges();
    }

    /// <summary>
    /// Rejects a pending leave request.
    /// </summary>
    public void RejectRequest(Guid requestId, string rejectedByUsername, string rejectionReason)
    {
        LeaveRequest request = _db.LeaveRequests.FirstOrDefault(r => r.Id == requestId)
            ?? throw new InvalidOperationException("Leave request not found.");

        if (request.Status != "Pending")
        {
            throw new InvalidOperationException(
                $"Cannot reject a request with status '{request.Status}'.");
        }

        request.Status = "Rejected";
        // The rejecter and time are stored in the approval fields, as cancellation does.
        request.ApprovedByUsername = rejectedByUsername;
        request.ApprovedUtc = DateTime.UtcNow;
        request.RejectionReason = rejectionReason;

        _ = _db.SaveChanges();
    }

    /// <summary>
    /// Cancels a leave request that has not yet been posted to payroll.
    /// For approved requests, removes the days from PendingDays.
    /// </summary>
    public void CancelRequest(Guid requestId, string cancelledByUsername)
    {
        LeaveRequest request = _db.LeaveRequests.FirstOrDefault(r => r.Id == requestId)
            ?? throw new InvalidOperationException("Leave request not found.");

        // Pending, Approved and Rejected requests can all be cancelled. Only Approved ones change
        // the balance.
        if (request.Status == "Cancelled")
        {
            throw new InvalidOperationException("Request is already cancelled.");
        }

        // A request that runs past a period end has its first days posted (PayrollRunId) before it is fully posted
        if (request.IsPostedToPayroll || request.PayrollRunId != null)
        {
            throw new InvalidOperationException(
                "Cannot cancel leave that has already been posted to payroll.");
        }

        if (request.Status == "Approved")
        {
            Employee employee = _db.Employees.First(e => e.Id == request.EmployeeId);
            (int cycleYear, _, _) = GetLeaveCycle(employee.StartDate, request.FromDate);
            EmployeeLeaveBalance? balance = _db.EmployeeLeaveBalances
                .FirstOrDefault(b => b.EmployeeId == request.EmployeeId
                    && b.LeaveTypeId == request.LeaveTypeId
                    && b.LeaveYear == cycleYear);

            if (balance is not null)
            {
                // Floors at zero.
                balance.PendingDays = Math.Max(0, balance.PendingDays - request.WorkingDays);
                balance.UpdatedUtc = DateTime.UtcNow;
            }
        }

        request.Status = "Cancelled";
        request.ApprovedByUsername = cancelledByUsername;
        request.ApprovedUtc = DateTime.UtcNow;

        _ = _db.SaveChanges();
    }

    // ─────────────────────────────────────────────────────────────────
    // POST LEAVE TO PAYROLL — called when employee is included in run
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Posts approved leave requests overlapping the period to a payroll run.
    /// A request that runs past the period end is posted up to the period end;
    /// its remaining days are posted with the next period.
    /// For unpaid leave: deducts proportional basic pay from the run.
    /// For all leave: records taken days against balance.
    /// Returns the total unpaid deduction amount in ZAR.
    /// </summary>
    public decimal PostLeaveToPayroll(
        Guid employeeId,
        Guid payrollRunId,
        DateTime periodStart,
        DateTime periodEnd,
        decimal basicSalary,
        string postedByUsername)
    {
        // A request that is only partly posted stays unposted and is picked up again for the next
        // period it overlaps.
        List<LeaveRequest> approvedRequests = [.. _db.LeaveRequests
            .Where(r =>
                r.EmployeeId == employeeId &&
                r.Status == "Approved" &&
                !r.IsPostedToPayroll &&
                r.FromDate <= periodEnd &&
                r.ToDate >= periodStart)];

        decimal totalUnpaidDeduction = 0;

        // Monthly salary divider — 21.67 working days per month (SA standard)
        decimal dailyRate = Math.Round(
            basicSalary / WorkingDaysPerMonth,
            2,
            MidpointRounding.AwayFromZero);

        foreach (LeaveRequest request in approvedRequests)
        {
            // The employee is the same for every request here; the lookup is repeated for each
            // one.
            LeaveType leaveType = _db.LeaveTypes.First(lt => lt.Id == request.LeaveTypeId);
            Employee employee = _db.Employees.First(e => e.Id == employeeId);
            (int cycleYear, _, _) = GetLeaveCycle(employee.StartDate, request.FromDate);

            EmployeeLeaveBalance? balance = _db.EmployeeLeaveBalances
                .FirstOrDefault(b => b.EmployeeId == employeeId
                    && b.LeaveTypeId == request.LeaveTypeId
                    && b.LeaveYear == cycleYear);

            // Working days in this period, and the days before it not yet posted (approved after that run)
            decimal postedDays = -_db.LeaveTransactions.Where(t => t.LeaveRequestId == request.Id).AsEnumerable().Sum(t => t.Days);
            // Example: an 8-day request with 3 days before periodStart. If those 3 were posted
            // earlier, postedDays is 3 and the catch-up is max(0, 3 − 3) = 0, so days is 5. If the
            // request was approved after that run, the catch-up is 3 and days is 8.
            decimal days = CalculateWorkingDays(
                    request.FromDate < periodStart ? periodStart : request.FromDate,
                    request.ToDate > periodEnd ? periodEnd : request.ToDate)
                + Math.Max(0, CalculateWorkingDays(request.FromDate, periodStart.AddDays(-1)) - postedDays);

            decimal unpaidDeduction = 0;

            // Example: basic 15 000 gives 15 000 / 21.67 = 692.20 a day, rounded before
            // multiplying. 3 unpaid days deduct 2 076.60.
            if (!leaveType.IsPaid)
            {
                // Unpaid leave — deduct daily rate × working days from pay
                unpaidDeduction = Math.Round(
                    days * dailyRate,
                    2,
                    MidpointRounding.AwayFromZero);

                totalUnpaidDeduction += unpaidDeduction;
            }

            if (balance is not null)
            {
                // Move from pending to taken
                balance.TakenDays += days;
                // Floors at zero, so days never added to pending (no balance row at approval) do
                // not make it negative.
                balance.PendingDays = Math.Max(0, balance.PendingDays - days);
                balance.UpdatedUtc = DateTime.UtcNow;
            }

            _ = _db.LeaveTransactions.Add(new LeaveTransaction
            {
                Id = Guid.NewGuid(),
                EmployeeId = employeeId,
                LeaveTypeId = request.LeaveTypeId,
                LeaveRequestId = request.Id,
                PayrollRunId = payrollRunId,
                TransactionType = leaveType.IsPaid ? "TakenPaid" : "TakenUnpaid",
                Days = -days, // negative = taken
                RandValue = unpaidDeduction,
                Notes = $"{leaveType.Description} — {request.FromDate:dd MMM yyyy} to {request.ToDate:dd MMM yyyy}",
                TransactionDateUtc = DateTime.UtcNow,
                CreatedByUsername = postedByUsername,
            });

            // Fully posted once posted days reach WorkingDays. Setting PayrollRunId on partial
            // posting already blocks CancelRequest.
            request.IsPostedToPayroll = postedDays + days >= request.WorkingDays;
            request.PayrollRunId = payrollRunId;
        }

        _ = _db.SaveChanges();
        return totalUnpaidDeduction;
    }

    /// <summary>
    /// Called when a payroll run is replaced — undoes PostLeaveToPayroll for that run.
    /// Moves the days back from taken to pending and marks the requests as not posted.
    /// </summary>
    public void ReverseLeaveForPayrollRun(Guid payrollRunId)
    {
        // Only transactions tied to a request. Accrual transactions have no LeaveRequestId and are
        // left alone.
        List<LeaveTransaction> transactions = [.. _db.LeaveTransactions
            .Where(t => t.PayrollRunId == payrollRunId && t.LeaveRequestId != null)];

        foreach (LeaveTransaction transaction in transactions)
        {
            LeaveRequest? request = _db.LeaveRequests.FirstOrDefault(r => r.Id == transaction.LeaveRequestId);
            Employee? employee = _db.Employees.FirstOrDefault(e => e.Id == transaction.EmployeeId);
            if (request is not null && employee is not null)
            {
                (int cycleYear, _, _) = GetLeaveCycle(employee.StartDate, request.FromDate);
                EmployeeLeaveBalance? balance = _db.EmployeeLeaveBalances
                    .FirstOrDefault(b => b.EmployeeId == request.EmployeeId
                        && b.LeaveTypeId == request.LeaveTypeId
                        && b.LeaveYear == cycleYear);

                if (balance is not null)
                {
                    // Days is negative. Example: −3 lowers TakenDays by 3 (not below 0) and raises
                    // PendingDays by 3, with no floor.
                    balance.TakenDays = Math.Max(0, balance.TakenDays + transaction.Days);
                    balance.PendingDays -= transaction.Days;
                    balance.UpdatedUtc = DateTime.UtcNow;
                }

                // The request is marked unposted and unlinked from any run, even if other runs
                // posted part of it. Their transactions still count toward postedDays when it is
                // posted again.
                request.IsPostedToPayroll = false;
                request.PayrollRunId = null;
            }

            // Removed even when its request or employee no longer exists.
            _ = _db.LeaveTransactions.Remove(transaction);
        }

        _ = _db.SaveChanges();
    }

    // ─────────────────────────────────────────────────────────────────
    // TERMINATION LEAVE PAYOUT
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Calculates the value of unused leave on termination.
    /// Only annual leave qualifies.
    /// Returns the amount in Rand.
    /// </summary>
    public decimal CalculateTerminationLeavePay(Guid employeeId, decimal basicSalary)
    {
        Employee employee = _db.Employees.FirstOrDefault(e => e.Id == employeeId)
            ?? throw new InvalidOperationException("Employee not found.");

        // Found by the ANNUAL code, so that seeded code must stay.
        LeaveType? annualLeaveType = _db.LeaveTypes
            .FirstOrDefault(lt => lt.Code == "ANNUAL")
            ?? throw new InvalidOperationException("Annual leave type not found.");

        // Use current leave cycle year
        (int cycleYear, _, _) = GetLeaveCycle(employee.StartDate, DateTime.Today);
        // Uses the cycle containing today, not an end date. With no balance row for that cycle the
        // payout is 0.
        EmployeeLeaveBalance? balance = _db.EmployeeLeaveBalances
            .FirstOrDefault(b => b.EmployeeId == employeeId
                && b.LeaveTypeId == annualLeaveType.Id
                && b.LeaveYear == cycleYear);

        if (balance is null)
        {
            return 0;
        }

        decimal closingBalance = balance.ClosingBalance;
        if (closingBalance <= 0)
        {
            return 0;
        }

        // Value per day = basic ÷ 21.67 working days
        decimal dailyRate = Math.Round(
            basicSalary / WorkingDaysPerMonth,
            2,
            MidpointRounding.AwayFromZero);

        // Example: closing balance 7.5 days, basic 21 670 gives 1 000.00 a day, so the payout is 7
        // 500.00.
        return Math.Round(closingBalance * dailyRate, 2, MidpointRounding.AwayFromZero);
    }

    // ─────────────────────────────────────────────────────────────────
    // BALANCE QUERIES
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the available (closing) balance for a leave type as at a given date.
    /// </summary>
    public decimal GetAvailableBalance(Guid employeeId, Guid leaveTypeId, DateTime asAtDate)
    {
        // An unknown employee yields 0 rather than an error.
        Employee? employee = _db.Employees.FirstOrDefault(e => e.Id == employeeId);
        if (employee is null)
        {
            return 0;
        }

        (int cycleYear, _, _) = GetLeaveCycle(employee.StartDate, asAtDate);
        EmployeeLeaveBalance? balance = _db.EmployeeLeaveBalances
            .FirstOrDefault(b => b.EmployeeId == employeeId
                && b.LeaveTypeId == leaveTypeId
                && b.LeaveYear == cycleYear);

        return balance?.ClosingBalance ?? 0;
    }

    /// <summary>
    /// Returns all leave balances for an employee for the current leave year.
    /// </summary>
    public List<EmployeeLeaveBalance> GetBalancesForEmployee(Guid employeeId)
    {
        Employee? employee = _db.Employees.FirstOrDefault(e => e.Id == employeeId);
        if (employee is null)
        {
            return [];
        }

        (int cycleYear, _, _) = GetLeaveCycle(employee.StartDate, DateTime.Today);

        return [.. _db.EmployeeLeaveBalances
            .Where(b => b.EmployeeId == employeeId && b.LeaveYear == cycleYear)];
    }

    // ─────────────────────────────────────────────────────────────────
    // PRIVATE HELPERS
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Counts working days between two dates (Monday–Friday).
    /// SA public holidays are not excluded.
    /// </summary>
    public static decimal CalculateWorkingDays(DateTime from, DateTime to)
    {
        // Compared with time of day, so the same date with an earlier 'to' time returns 0.
        if (to < from)
        {
            return 0;
        }

        int count = 0;
        // Time of day is dropped and both ends count. Example: Friday to the following Monday
        // gives 2.
        for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            if (day.DayOfWeek != DayOfWeek.Saturday &&
                day.DayOfWeek != DayOfWeek.Sunday)
            {
                count++;
            }
        }

        return count;
    }

    // SA working days per month (standard — 21.67 days)
    private const decimal WorkingDaysPerMonth = 21.67m;

    // ─────────────────────────────────────────────────────────────
    // CYCLE HELPERS
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns cycle year number (for DB key), cycle start and cycle end
    /// for a given employee start date and the date being queried.
    /// Cycle runs from employee anniversary to anniversary minus one day.
    /// Example: start 1 Jan 2023, as at 15 June 2026 → cycle 4, 1 Jan 2026 to 31 Dec 2026
    /// </summary>
    private static (int CycleYear, DateTime CycleStart, DateTime CycleEnd) GetLeaveCycle(
        DateTime startDate,
        DateTime asAtDate)
    {
        // Cycle anchors on the employee's month and day each year
        int anchorDay = Math.Min(startDate.Day, DateTime.DaysInMonth(asAtDate.Year, startDate.Month));
        // anchorDay moves a 29 February start to 28 February in non-leap years.
        DateTime cycleAnchor = new(asAtDate.Year, startDate.Month, anchorDay);

        // If we have passed the anchor this calendar year, we are in the current cycle
        // Otherwise we are still in the cycle that started last year
        int cycleYear;
        DateTime cycleStart;
        DateTime cycleEnd;

        // Example: start 1 July of year Y, queried 15 March of Y+2. The anchor is not reached yet,
        // so this is cycle 2, from 1 July Y+1 to 30 June Y+2.
        if (asAtDate >= cycleAnchor)
        {
            cycleStart = cycleAnchor;
            cycleEnd = cycleAnchor.AddYears(1).AddDays(-1);
            // Cycles are numbered from 1 in the start year. A date before the first anchor gives
            // 0.
            cycleYear = asAtDate.Year - startDate.Year + 1;
        }
        else
        {
            cycleStart = cycleAnchor.AddYears(-1);
            cycleEnd = cycleAnchor.AddDays(-1);
            cycleYear = asAtDate.Year - startDate.Year;
        }

        return (cycleYear, cycleStart, cycleEnd);
    }

    private decimal GetCarryForward(Guid employeeId, Guid leaveTypeId, int previousCycleYear)
    {
        // Cycle 1 has nothing before it, and a cycle of 0 or less means a date before the start.
        if (previousCycleYear <= 0)
        {
            return 0;
        }

        // If the previous cycle has no balance row (no accrual in it), nothing is carried forward.
        EmployeeLeaveBalance? previous = _db.EmployeeLeaveBalances
            .FirstOrDefault(b => b.EmployeeId == employeeId
                && b.LeaveTypeId == leaveTypeId
                && b.LeaveYear == previousCycleYear);

        if (previous is null)
        {
            return 0;
        }

        // Carry forward the previous cycle's closing balance, capped at 15 days
        decimal closingBalance = previous.ClosingBalance;
        // Example: 18.5 carries 15 and 4 carries 4. Only the upper cap applies, so a negative
        // balance carries as it stands.
        return Math.Min(closingBalance, 15m);
    }
}
