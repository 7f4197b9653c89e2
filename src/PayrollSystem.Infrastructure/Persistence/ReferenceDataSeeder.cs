/*
 * Adds the built-in earning, deduction and leave types, plus a first administrator account, when
 * they are absent. SeedIfMissing calls each seeder in turn. The seeders only queue Adds on the
 * context, and one SaveChanges stores them all. Each type is matched by its Code against rows
 * already stored, so existing rows stay as they are and only missing codes are added. This lets it
 * run on every startup without duplicating rows.
 */
using PayrollSystem.Application.Security;
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Infrastructure.Persistence;

/// <summary>
/// Reference data the program looks up by code (earning, deduction and leave types) and the first
/// administrator. Seeded at startup; only what is missing is added.
/// </summary>
public static class ReferenceDataSeeder
{
    public static void SeedIfMissing(PayrollDbContext db)
    {
        SeedEarningTypes(db);
        SeedDeductionTypes(db);
        SeedLeaveTypes(db);
        SeedAdminUser(db);
        // Nothing is written before this call, so if saving fails none of the seeded rows are
        // stored.
        db.SaveChanges();
    }

    private static void SeedEarningTypes(PayrollDbContext db)
    {
        // Each tuple is code, description, IRP5 source code and overtime multiplier; a multiplier
        // of zero marks an earning that is not overtime.
        var types = new[]
        {
            ("BASIC", "Basic Salary", "3601", 0m),
            ("OT_1_3", "Overtime x1.3", "3607", 1.3m),
            ("OT_1_5", "Overtime x1.5", "3607", 1.5m),
            ("OT_2_0", "Overtime x2.0", "3607", 2.0m),
            ("SHIFT", "Shift Allowance", "3713", 0m),
            ("COMMISSION", "Commission", "3606", 0m),
            ("BONUS", "Bonus", "3605", 0m)
        };

        foreach (var (code, description, sourceCode, multiplier) in types)
        {
            // The check queries the database and does not see pending Adds; this works because the
            // codes within this array are distinct.
            if (db.EarningTypes.Any(t => t.Code == code))
                continue;

            // Every seeded earning is taxable and counts for UIF and SDL. IsOvertime follows the
            // multiplier, so OT_1_5 (1.5) is overtime and BASIC (0) is not. Only SHIFT is flagged
            // as the shift allowance.
            db.EarningTypes.Add(new EarningType
            {
                Id = Guid.NewGuid(),
                Code = code,
                Description = description,
                IsTaxable = true,
                Irp5SourceCode = sourceCode,
                IsUifApplicable = true,
                IsSdlApplicable = true,
                IsSystem = true,
                IsOvertime = multiplier > 0m,
                OvertimeMultiplier = multiplier,
                IsShiftAllowance = code == "SHIFT"
            });
        }
    }

    private static void SeedDeductionTypes(PayrollDbContext db)
    {
        // Tuples are code, description, IRP5 source code, statutory flag and employer-only flag.
        // The cast on the LOAN entry types the third element as a nullable string, so the later
        // nulls fit. UIF_ER and SDL are the only employer-only entries.
        var types = new[]
        {
            ("PAYE", "PAYE", "4102", true, false),
            ("UIF_EMP", "UIF - Employee", "4141", true, false),
            ("UIF_ER", "UIF - Employer", "4141", true, true),
            ("SDL", "SDL - Employer", "4142", true, true),
            ("LOAN", "Staff Loan Repayment", (string?)null, false, false),
            ("PENSION", "Pension Fund - Employee", "4001", false, false),
            ("PROVIDENT", "Provident Fund - Employee", "4003", false, false),
            ("RA", "Retirement Annuity", "4006", false, false),
            ("IT88", "SARS IT88 Tax Appointment", null, false, false),
            ("GARNISHEE", "Garnishee Order", null, false, false)
        };

        foreach (var (code, description, sourceCode, isStatutory, isEmployerOnly) in types)
        {
            if (db.DeductionTypes.Any(t => t.Code == code))
                continue;

            db.DeductionTypes.Add(new DeductionType
            {
                Id = Guid.NewGuid(),
                Code = code,
                Description = description,
                IsStatutory = isStatutory,
                IsSystem = true,
                IsEmployerOnly = isEmployerOnly,
                Irp5SourceCode = sourceCode
            });
        }
    }

    private static void SeedLeaveTypes(PayrollDbContext db)
    {
        // Properties not set here keep their LeaveType defaults; only UNPAID sets IsPaid and
        // IsBcea, both to false.
        var types = new[]
        {
            new LeaveType { Code = "ANNUAL", Description = "Annual Leave", AnnualEntitlementDays = 15m, AccruedMonthly = true },
            new LeaveType { Code = "SICK", Description = "Sick Leave", AnnualEntitlementDays = 30m, AccruedMonthly = false, CycleYears = 3 },
            new LeaveType { Code = "FAMILY", Description = "Family Responsibility Leave", AnnualEntitlementDays = 3m, AccruedMonthly = false },
            new LeaveType { Code = "UNPAID", Description = "Unpaid Leave", AnnualEntitlementDays = 0m, IsPaid = false, AccruedMonthly = false, IsBcea = false }
        };

        foreach (var type in types)
        {
            if (db.LeaveTypes.Any(t => t.Code == type.Code))
                continue;

            // Id and CreatedUtc are assigned only to the types that are actually added.
            type.Id = Guid.NewGuid();
            type.CreatedUtc = DateTime.UtcNow;
            db.LeaveTypes.Add(type);
        }
    }

    private static void SeedAdminUser(PayrollDbContext db)
    {
        // Any existing user, not only one named admin, stops this seeding.
        if (db.PayrollUsers.Any())
            return;

        // The default temporary password is stored only as a hash, and MustChangePassword marks
        // the account as needing a new password.
        db.PayrollUsers.Add(new PayrollUser
        {
            Id = Guid.NewGuid(),
            Username = "admin",
            PasswordHash = PayrollPasswordHasher.Hash(PayrollPasswordHasher.DefaultTemporaryPassword),
            FullName = "Administrator",
            Role = "Administrator",
            IsActive = true,
            MustChangePassword = true
        });
    }
}
