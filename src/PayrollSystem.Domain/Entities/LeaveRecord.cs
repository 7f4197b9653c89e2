namespace PayrollSystem.Domain.Entities;

/// <summary>Legacy leave record (free-text leave type), kept beside the leave request workflow.</summary>
public sealed class LeaveRecord
{
    public Guid Id { get; set; }
    public Guid EmployeeId { get; set; }
    /// <summary>
    /// LeaveType and Status are free text, and the database limits neither to a fixed set of
    /// values.
    /// </summary>
    public string LeaveType { get; set; } = string.Empty;
    public decimal Days { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Note { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
