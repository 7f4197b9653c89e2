/*
 * Enumerates fixed choices for employee type, shift, minimum-wage sector, termination reason and
 * pay frequency.
 */
namespace PayrollSystem.Domain.Enums;

public enum EmployeeType
{
    Permanent = 1,
    Temporary = 2,
    Contractor = 3,
    Hourly = 4
}

public enum ShiftType
{
    Standard = 0,
    Retail = 1,
    Continental = 2,
    ThreeShiftRotating = 3,
    NightShift = 4
}

public enum NmwSector
{
    General = 0,
    DomesticWorker = 1,
    FarmWorker = 2,
    ExpandedPublicWorks = 3
}

public enum TerminationReason
{
    Resignation,
    Retrenchment,
    Misconduct,
    Incapacity,
    Retirement,
    ContractExpiry,
    Deceased
}

/// <summary>
/// Employee.HourlyRate divides by 1 or 2 weeks for Weekly and Fortnightly, and by 4.33333
/// otherwise.
/// </summary>
public enum PayFrequency
{
    Monthly = 0,
    Weekly = 1,
    Fortnightly = 2
}
