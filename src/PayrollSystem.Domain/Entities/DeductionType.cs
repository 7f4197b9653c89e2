namespace PayrollSystem.Domain.Entities;

/// <summary>
/// A type of deduction (e.g. PAYE, UIF, Pension Fund, Loan).
/// </summary>
public sealed class DeductionType
{
    public Guid Id { get; set; }
    /// <summary>
    /// Defaults to an empty string, so Code is never null on a new instance.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>True for statutory deductions (PAYE, UIF, SDL) calculated per SARS rules.</summary>
    public bool IsStatutory { get; set; }

    /// <summary>True for system deduction types seeded at startup (cannot be deleted).</summary>
    public bool IsSystem { get; set; }

    /// <summary>Employer-only contribution (UIF/SDL employer share). Not deducted from employee pay.</summary>
    public bool IsEmployerOnly { get; set; }

    /// <summary>SARS IRP5/IT3(a) source code.</summary>
    public string? Irp5SourceCode { get; set; }

    /// <summary>
    /// Set to UTC construction time unless assigned, unlike the leave entities, whose CreatedUtc
    /// has no default.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
