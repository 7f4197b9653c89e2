namespace PayrollSystem.Domain.Entities;

/// <summary>
/// A SARS tax year configuration. Each record holds the full set of income
/// tax brackets and rebates for that tax year.
/// </summary>
public sealed class SarsTaxYear
{
    public Guid Id { get; set; }
    public int StartYear { get; set; }          // e.g. 2024 (for 2024/2025)
    public int EndYear { get; set; }            // e.g. 2025
    public DateTime EffectiveFrom { get; set; }
    public DateTime EffectiveTo { get; set; }
    public bool IsActive { get; set; }

    /// <summary>
    /// The rebates have no default, so they read 0 until set, unlike the medical tax credits below.
    /// </summary>
    public decimal PrimaryRebate { get; set; }
    public decimal SecondaryRebate { get; set; }
    public decimal TertiaryRebate { get; set; }

    /// <summary>Medical tax credit — main member (monthly, SARS 2025/26: R364).</summary>
    public decimal MtcMainMember { get; set; } = 364.00m;

    /// <summary>Medical tax credit — first dependant (monthly, SARS 2025/26: R246).</summary>
    public decimal MtcFirstDependant { get; set; } = 246.00m;

    /// <summary>Medical tax credit — each additional dependant (monthly, SARS 2025/26: R246).</summary>
    public decimal MtcAdditionalDependant { get; set; } = 246.00m;

    /// <summary>
    /// Starts empty, so a new tax year has no brackets until some are added.
    /// </summary>
    public List<SarsTaxBracket> Brackets { get; set; } = [];
}
