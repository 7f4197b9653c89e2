/*
 * Stores one employee's gross, deduction and net totals for a run; Lines holds the payslip lines,
 * which are not summed here.
 */
namespace PayrollSystem.Domain.Entities;

public sealed class PayrollRunItem
{
    public Guid Id { get; set; }
    public Guid PayrollRunId { get; set; }
    public Guid EmployeeId { get; set; }
    public decimal GrossPay { get; set; }
    public decimal TotalDeductions { get; set; }
    public decimal NetPay { get; set; }

    public List<PayslipLine> Lines { get; set; } = [];
}
