namespace PayrollSystem.Domain.Entities;

/// <summary>
/// A specific deduction assigned to an employee (e.g. a staff loan instalment or maintenance order).
/// Stores per-employee amounts, recurrence flags, and settlement tracking fields.
/// </summary>
public sealed class EmployeeDeduction
{
    public Guid Id { get; set; }
    public Guid EmployeeId { get; set; }
    public Guid DeductionTypeId { get; set; }

    /// <summary>The deduction amount per pay period (monetary value).</summary>
    public decimal Amount { get; set; }

    /// <summary>True = deduction recurs every pay period.</summary>
    public bool IsRecurring { get; set; }

    /// <summary>Optional end date for the deduction.</summary>
    public DateTime? EndDate { get; set; }

    /// <summary>Court case number.</summary>
    public string? CourtCaseNumber { get; set; }

    /// <summary>Total amount owing. When set, the deduction is settled once the amount paid to date reaches it.</summary>
    public decimal? TotalAmountOwing { get; set; }

    /// <summary>Cumulative amount paid to date.</summary>
    public decimal AmountPaidToDate { get; set; }

    /// <summary>True when the amount paid to date has reached the total amount owing.</summary>
    public bool IsFullySettled => TotalAmountOwing.HasValue && TotalAmountOwing.Value > 0
        && AmountPaidToDate >= TotalAmountOwing.Value;

    /// <summary>True when the End Date has passed.</summary>
    public bool IsExpired => IsExpiredOn(DateTime.Today);

    /// <summary>True when the End Date lies before the given date.</summary>
    public bool IsExpiredOn(DateTime asAtDate) =>
        EndDate.HasValue && EndDate.Value.Date < asAtDate.Date;

    /// <summary>True when the deduction is still active (not fully settled and has not expired).</summary>
    public bool IsActive => IsActiveOn(DateTime.Today);

    /// <summary>True when the deduction is active on the given date (not fully settled and not expired).</summary>
    public bool IsActiveOn(DateTime asAtDate) => !IsExpiredOn(asAtDate) && !IsFullySettled;

    /// <summary>Remaining balance owed (TotalAmountOwing − AmountPaidToDate). Null when not applicable.</summary>
    public decimal? BalanceRemaining =>
        TotalAmountOwing.HasValue ? Math.Max(0, TotalAmountOwing.Value - AmountPaidToDate) : null;

    /// <summary>
    /// Returns the actual deduction for a pay period, capping at the remaining balance
    /// when a total amount owing is set.
    /// </summary>
    public decimal GetEffectiveInstalmentAmount(decimal instalmentAmount)
    {
        // A zero or negative instalment yields no deduction, even while a balance is still owing.
        if (instalmentAmount <= 0) return 0;
        // With no positive total owing there is no cap, so a zero TotalAmountOwing behaves like an
        // open-ended deduction; IsFullySettled uses the same > 0 test.
        if (!TotalAmountOwing.HasValue || TotalAmountOwing.Value <= 0) return instalmentAmount;
        // Example: owing 1,000, paid 900, instalment 250 gives remaining 100, so 100 is deducted;
        // once AmountPaidToDate reaches 1,000, later calls return 0.
        var remaining = TotalAmountOwing.Value - AmountPaidToDate;
        // Paid beyond the amount owing makes remaining negative; returning 0 keeps the deduction
        // from going below zero.
        if (remaining <= 0) return 0;
        return Math.Min(instalmentAmount, remaining);
    }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
