/*
 * Holds one employee's application for leave of a given type over a date range, with its status
 * string, who raised and who decided it, and whether it was posted to payroll and in which run.
 */
namespace PayrollSystem.Domain.Entities;

public sealed class LeaveRequest
{
    public Guid Id { get; set; }
    public Guid EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public Guid LeaveTypeId { get; set; }
    public LeaveType? LeaveType { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    /// <summary>
    /// Stored as its own figure, not computed here from FromDate and ToDate.
    /// </summary>
    public decimal WorkingDays { get; set; }
    public string? Reason { get; set; }
    /// <summary>Pending | Approved | Rejected.</summary>
    public string Status { get; set; } = "Pending";
    public string CreatedByUsername { get; set; } = string.Empty;
    public string? ApprovedByUsername { get; set; }
    public DateTime? ApprovedUtc { get; set; }
    public string? RejectionReason { get; set; }
    /// <summary>True after the request has been posted to payroll.</summary>
    public bool IsPostedToPayroll { get; set; }
    public Guid? PayrollRunId { get; set; }
    public bool RequiresUifClaim { get; set; }
    public DateTime CreatedUtc { get; set; }
}
