/*
 * Holds one audit-trail row: a UTC timestamp defaulting to creation time, a category and action,
 * the user or module responsible, and free-text detail.
 */
namespace PayrollSystem.Domain.Entities;

/// <summary>One entry of the audit trail.</summary>
public sealed class AuditLog
{
    public Guid Id { get; set; }
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public string Category { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string UserOrModule { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}
