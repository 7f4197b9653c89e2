/*
 * Records a payroll run for one pay period, with its finalised flag and per-employee items.
 */
namespace PayrollSystem.Domain.Entities;

public sealed class PayrollRun
{
    public Guid Id { get; set; }
    public Guid PayPeriodId { get; set; }
    public DateTime RunDateUtc { get; set; } = DateTime.UtcNow;
    public bool IsFinalised { get; set; }

    public List<PayrollRunItem> Items { get; set; } = [];
}
