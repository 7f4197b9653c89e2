using PayrollSystem.Domain.Enums;

namespace PayrollSystem.Domain.Entities;

/// <summary>
/// Deleting an employee cascades to its earnings, deductions, loans, leave records, balances,
/// requests and leave transactions. The database refuses the delete while any PayrollRunItems row
/// still points at the employee.
/// </summary>
public sealed class Employee
{
    public Guid Id { get; set; }
    public string EmployeeNumber { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? JobTitle { get; set; }
    public string? IdNumber { get; set; }
    public string? TaxNumber { get; set; }
    
    /// <summary>UIF employee number (if applicable).</summary>
    public string? UifNumber { get; set; }

    public string? Email { get; set; }

    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankBranchCode { get; set; }
    public string? BankAccountType { get; set; }

    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// EmployeeType has no member with value 0, so this initialiser keeps a new employee from
    /// holding an undefined type.
    /// </summary>
    public EmployeeType EmployeeType { get; set; } = EmployeeType.Permanent;
    /// <summary>
    /// HourlyRate treats any value other than Weekly or Fortnightly as 4.33333 weeks, and that
    /// includes Monthly.
    /// </summary>
    public PayFrequency PayFrequency { get; set; } = PayFrequency.Monthly;
    public ShiftType ShiftType { get; set; } = ShiftType.Standard;

    /// <summary>Salary figure used for gross, deductions, and employer cost for the selected <see cref="PayFrequency"/>.</summary>
    public decimal BasicSalary { get; set; }

    public NmwSector NmwSector { get; set; } = NmwSector.General;
    public bool IsEtiEligible { get; set; }

    /// <summary>Number of dependants claiming medical aid tax credit. Main member + dependants = total beneficiaries for MTC.</summary>
    public int NumberOfMedicalAidDependants { get; set; }

    /// <summary>True if employee contributes to a registered medical scheme qualifying for MTC.</summary>
    public bool HasMedicalAid { get; set; }

    public decimal HoursPerDay { get; set; } = 8m;
    /// <summary>
    /// This is the divisor in HourlyRate, and zero or below gives a rate of 0. Example: monthly 26
    /// 000 at 40 hours is 26 000 / 173.3332 = 150.0001.
    /// </summary>
    public decimal HoursPerWeek { get; set; } = 40m;

    // Agreed hours per weekday and ordinary working time (employment contract schedule)
    public decimal HoursMonday { get; set; }
    public decimal HoursTuesday { get; set; }
    public decimal HoursWednesday { get; set; }
    public decimal HoursThursday { get; set; }
    public decimal HoursFriday { get; set; }
    public decimal HoursSaturday { get; set; }
    public decimal HoursSunday { get; set; }
    public string? OrdinaryStartTime { get; set; }
    public string? OrdinaryEndTime { get; set; }
    public string? ScheduleNotes { get; set; }

    /// <summary>Basic salary over the hours worked in one pay period (1, 2 or 4.33333 weeks).</summary>
    public decimal HourlyRate =>
        HoursPerWeek > 0
            ? Math.Round(BasicSalary / (HoursPerWeek * PayFrequency switch
                {
                    PayFrequency.Weekly => 1m,
                    PayFrequency.Fortnightly => 2m,
                    _ => 4.33333m
                }), 4, MidpointRounding.AwayFromZero)
            : 0m;

    public bool IsTaxable { get; set; } = true;   // false = excluded from PAYE
    public bool IsUifApplicable { get; set; } = true;
    public bool IsSdlApplicable { get; set; } = true;

    public bool IsActive { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
