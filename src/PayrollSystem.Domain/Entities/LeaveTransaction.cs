namespace PayrollSystem.Domain.Entities;

/// <summary>Audit ledger for leave accrual, taking, payroll payout, or adjustment.</summary>
public sealed class LeaveTransaction
{
    public Guid Id { get; set; }
    public Guid EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public Guid LeaveTypeId { get; set; }
    public LeaveType? LeaveType { get; set; }
    /// <summary>
    /// Optional link; a transaction may exist with no leave request.
    /// </summary>
    public Guid? LeaveRequestId { get; set; }
    public LeaveRequest? LeaveRequest { get; set; }
    /// <summary>Payroll run that generated this transaction (leave payout).</summary>
    public Guid? PayrollRunId { get; set; }
    public PayrollRun? PayrollRun { get; set; }
    /// <summary>Accrual | Taking | Payout | Adjustment.</summary>
    public string TransactionType { get; set; } = string.Empty;
    public decimal Days { get; set; }
    /// <summary>Gross payout value for Payout transactions.</summary>
    public decimal RandValue { get; set; }
    public string? Notes { get; set; }
    public string CreatedByUsername { get; set; } = string.Empty;
    /// <summary>
    /// No default is set, so an unassigned value is DateTime.MinValue, unlike the entities that
    /// default to UtcNow.
    /// </summary>
    public DateTime TransactionDateUtc { get; set; }
}
