namespace PayrollSystem.Domain.Entities;

/// <summary>Year-based leave balance per employee per leave type.</summary>
public sealed class EmployeeLeaveBalance
{
    public Guid Id { get; set; }
    public Guid EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public Guid LeaveTypeId { get; set; }
    public LeaveType? LeaveType { get; set; }
    public int LeaveYear { get; set; }
    /// <summary>Start of the leave-year cycle (e.g. employment anniversary).</summary>
    public DateTime CycleStartDate { get; set; }
    /// <summary>Inclusive end of the leave-year cycle.</summary>
    public DateTime CycleEndDate { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal AccruedDays { get; set; }
    public decimal TakenDays { get; set; }
    public decimal PendingDays { get; set; }
    /// <summary>
    /// Pending days reduce the balance as well as taken days. Example: 5 opening + 10 accrued − 3
    /// taken − 2 pending = 10. Nothing stops it going negative.
    /// </summary>
    public decimal ClosingBalance =>
        OpeningBalance + AccruedDays - TakenDays - PendingDays;
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
