namespace PayrollSystem.Domain.Entities;

/// <summary>
/// A type of earning (e.g. Basic Salary, Overtime, Sales Commission, Fringe Benefit).
/// System earning types (e.g. Basic Salary, Overtime 1.5×) are seeded at startup
/// and cannot be deleted.
/// </summary>
public sealed class EarningType
{
    public Guid Id { get; set; }
    /// <summary>
    /// Code and Description start as empty strings rather than null on a new instance.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>True for earning types that form part of taxable income (e.g. salary, allowances).</summary>
    public bool IsTaxable { get; set; }

    /// <summary>IRP5 source code for annual reporting.</summary>
    public string? Irp5SourceCode { get; set; }

    /// <summary>Percentage of this earning that is taxable (0–100). Most earnings = 100%.</summary>
    public decimal TaxablePercentage { get; set; } = 100.00m;

    /// <summary>True if this earning type is liable to UIF contributions.</summary>
    public bool IsUifApplicable { get; set; }

    /// <summary>True if this earning type is liable to SDL contributions.</summary>
    public bool IsSdlApplicable { get; set; }

    /// <summary>True for system earning types seeded at startup (cannot be deleted).</summary>
    public bool IsSystem { get; set; }

    /// <summary>True for overtime rate entries (uses a multiplier – e.g. 1.5, 2.0).</summary>
    public bool IsOvertime { get; set; }

    /// <summary>Multiplier for overtime rates (1.0 = base, 1.5 = time-and-a-half, 2.0 = double time).</summary>
    public decimal OvertimeMultiplier { get; set; }

    /// <summary>True if this earning type belongs to the shift allowance group.</summary>
    public bool IsShiftAllowance { get; set; }

    /// <summary>
    /// Set to UTC construction time unless assigned; TaxablePercentage likewise starts at 100 while
    /// OvertimeMultiplier starts at 0.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
