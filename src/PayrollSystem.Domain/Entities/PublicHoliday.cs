namespace PayrollSystem.Domain.Entities;

/// <summary>
/// A public holiday in South Africa for a given tax year.
/// </summary>
public sealed class PublicHoliday
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    /// <summary>
    /// Stored separately from Date; nothing here derives one from the other.
    /// </summary>
    public int TaxYear { get; set; }

    /// <summary>True for holidays that fall on the same date every year.</summary>
    public bool IsFixed { get; set; } = true;

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
