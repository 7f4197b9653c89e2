namespace PayrollSystem.Domain.Entities;

public sealed class EmployeeEarning
{
    public Guid Id { get; set; }
    public Guid EmployeeId { get; set; }
    /// <summary>
    /// The schema declares no foreign key on this column, so the database does not check that the
    /// earning type exists.
    /// </summary>
    public Guid EarningTypeId { get; set; }
    public decimal Amount { get; set; }

    /// <summary>
    /// Optional hours for this earning.
    /// For overtime earnings this is the number of overtime hours worked.
    /// For other earnings this is null.
    /// </summary>
    public decimal? Hours { get; set; }

    /// <summary>True if this earning recurs every pay period (e.g. monthly salary).</summary>
    public bool IsRecurring { get; set; }

    /// <summary>For a one-off earning: the pay period whose run paid it (it is not paid in any other period).</summary>
    public Guid? PayPeriodId { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
