namespace PayrollSystem.Domain.Entities;

public sealed class LeaveType
{
    public Guid Id { get; set; }
    /// <summary>Short unique code (e.g. ANN, SICK).</summary>
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// With AccruedMonthly set, the entitlement is spread over 12 months, e.g. 15 days a year gives
    /// 1.25 days a month.
    /// </summary>
    public decimal AnnualEntitlementDays { get; set; }
    public bool IsPaid { get; set; } = true;
    public bool IsUifBenefit { get; set; }
    /// <summary>True to accrue AnnualEntitlementDays spread across 12 months (good for mid-year joiners).</summary>
    public bool AccruedMonthly { get; set; } = true;
    /// <summary>Indicates whether the leave type is a BCEA statutory leave type.</summary>
    public bool IsBcea { get; set; } = true;
    /// <summary>Length of the entitlement cycle in years.</summary>
    public int CycleYears { get; set; } = 1;
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// No default is set, so an unassigned value is DateTime.MinValue.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
}
