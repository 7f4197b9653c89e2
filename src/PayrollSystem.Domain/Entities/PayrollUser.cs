namespace PayrollSystem.Domain.Entities;

/// <summary>A person who may sign in to the payroll on this PC.</summary>
public sealed class PayrollUser
{
    public Guid Id { get; set; }
    /// <summary>
    /// The unique index uses SQLite's default binary collation, so names that differ only in letter
    /// case count as separate users.
    /// </summary>
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>Administrator | PayrollClerk | ViewOnly.</summary>
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public bool MustChangePassword { get; set; }
    public int LoginCount { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
