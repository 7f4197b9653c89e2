namespace PayrollSystem.Domain.Entities;

/// <summary>A monthly pay period. Closed periods cannot be run again until re-opened.</summary>
public sealed class PayPeriod
{
    public Guid Id { get; set; }
    /// <summary>
    /// No unique index covers Year and Month, so the database accepts two periods for the same
    /// month.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsClosed { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
