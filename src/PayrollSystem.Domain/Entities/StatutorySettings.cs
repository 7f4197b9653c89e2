namespace PayrollSystem.Domain.Entities;

public sealed class StatutorySettings
{
    public Guid Id { get; set; }
    /// <summary>
    /// Stored on a percent scale (1.00 means 1%), unlike RetirementFundTaxCapPercentage, which
    /// holds a fraction (0.275 for 27.5%).
    /// </summary>
    public decimal UifEmployeePercentage { get; set; } = 1.00m;
    public decimal UifEmployerPercentage { get; set; } = 1.00m;
    /// <summary>
    /// Example: at the default 1%, a monthly ceiling of 17,712 limits each of the employee and
    /// employer contributions to 177.12.
    /// </summary>
    public decimal UifMonthlyCeiling { get; set; } = 17_712m;

    public decimal SdlPercentage { get; set; } = 1.00m;
    public decimal SdlAnnualPayrollThreshold { get; set; } = 500_000m;

    public bool EnablePaye { get; set; } = true;
    public bool EtiEnabled { get; set; }

    // NMW rates (R per hour)
    /// <summary>General National Minimum Wage — R28.79/hour.</summary>
    public decimal NationalMinimumWage { get; set; } = 28.79m;
    /// <summary>Domestic Worker NMW — R27.58/hour.</summary>
    public decimal NmwDomesticWorker { get; set; } = 27.58m;
    /// <summary>Farm Worker NMW — R28.79/hour.</summary>
    public decimal NmwFarmWorker { get; set; } = 28.79m;
    /// <summary>Expanded Public Works NMW — R15.16/hour.</summary>
    public decimal NmwExpandedPublicWorks { get; set; } = 15.16m;

    /// <summary>BCEA excessive earnings threshold (inflation-indexed). R261,748.45/year for the 2025/26 tax year.</summary>
    public decimal BceaEarningsThreshold { get; set; } = 261_748.45m;

    /// <summary>Retirement-fund tax deduction cap as a percentage of taxable income (default: 27.5%).</summary>
    public decimal RetirementFundTaxCapPercentage { get; set; } = 0.275m;
    /// <summary>Absolute ceiling on the retirement-fund tax deduction (default: R350,000/year).</summary>
    public decimal RetirementFundTaxCapRands { get; set; } = 350_000m;

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime EffectiveFrom { get; set; }
    public bool IsActive { get; set; }
}
