/*
 * Seeds a fresh database with a demo household payroll: household settings, four workers, two
 * monthly pay periods, one year's public holidays and leave balances for each worker. SeedIfEmpty
 * is the entry point. It returns early unless seeding is enabled and no company settings exist,
 * then calls the private seeders in order and saves once at the end. SeedWorkers returns the
 * worker array that SeedLeaveBalances uses, and one date drives both the pay periods and the leave
 * cycles. Pay periods, holidays and leave balances each check for existing rows before adding.
 */
using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;

namespace PayrollSystem.Infrastructure.Persistence;

/// <summary>
/// Optional demo household data, seeded only into an empty database.
/// </summary>
public static class DemoDataSeeder
{
    /// <summary>
    /// Public so other code can find or show the seeded household by its name.
    /// </summary>
    public const string DemoHouseholdName = "Van der Berg Household (Demo)";

    /// <summary>
    /// The optional today lets a caller pin the date used for pay periods and leave cycles. When it
    /// is null, the local current date is used.
    /// </summary>
    public static void SeedIfEmpty(PayrollDbContext db, bool enabled, DateTime? today = null)
    {
        if (!enabled)
            return;

        // A company settings row is the marker for an initialised database. Once any row exists,
        // for example from this seeder on an earlier run, nothing is seeded again.
        if (db.CompanySettings.Any())
            return;

        // Every entity gets a client-side Guid, so the leave balances can reference worker Ids
        // before anything is saved.
        SeedHousehold(db);
        var workers = SeedWorkers(db);
        SeedPayPeriods(db, today ?? DateTime.Today);
        SeedPublicHolidays2026(db);
        // Leave balances need the workers returned above. They also need leave types that already
        // exist in the database, because this seeder does not create them.
        SeedLeaveBalances(db, workers, today ?? DateTime.Today);
        // A single SaveChanges writes everything added above together. Until this line, nothing
        // from this run is in the database.
        db.SaveChanges();
    }

    /// <summary>
    /// Adds the one household settings row. Employee and employer UIF are both 1%, and SDL has a 1%
    /// rate but is marked as not registered.
    /// </summary>
    private static void SeedHousehold(PayrollDbContext db)
    {
        db.CompanySettings.Add(new CompanyPayrollSettings
        {
            Id = Guid.NewGuid(),
            CompanyName = DemoHouseholdName,
            PAYEReferenceNumber = "7123456789",
            UIFReferenceNumber = "U123456789",
            CoidaRegistrationNumber = "9900123456",
            SDLReferenceNumber = null,
            IsSarsRegistered = true,
            IsUifRegistered = true,
            IsCoidaRegistered = true,
            IsSdlRegistered = false,
            UifEmployeePercentage = 1m,
            UifEmployerPercentage = 1m,
            SdlPercentage = 1m,
            DefaultPayDay = 25,
            BankName = "FNB",
            BankAccountNumber = "62012345678",
            BankBranchCode = "250655",
            BankAccountType = "Cheque",
            PaymentReferencePrefix = "SAL",
            JournalSalariesAccount = "6100",
            JournalPayeAccount = "2201",
            JournalUifAccount = "2202",
            JournalSdlAccount = "2203",
            JournalBankAccount = "1100",
            JournalEmployerUifAccount = "6101",
            JournalEmployerSdlAccount = "6102",
            CreatedUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Builds four hourly workers, adds them all to the context and returns them in the same order.
    /// Each HoursPerWeek equals the sum of the daily hours: DW001 works 5 × 9 = 45, DW002 works 3 ×
    /// 5 = 15, DW003 works 5 × 8 + 4 = 44, and DW004 works 5 × 6 = 30.
    /// </summary>
    private static Employee[] SeedWorkers(PayrollDbContext db)
    {
        var thandi = new Employee
        {
            Id = Guid.NewGuid(),
            EmployeeNumber = "DW001",
            FirstName = "Thandi",
            LastName = "Nkosi",
            JobTitle = "Domestic Worker",
            IdNumber = "8503155800083",
            TaxNumber = "1234567890",
            UifNumber = "UI-THANDI-001",
            Email = "thandi.demo@example.com",
            BankName = "Capitec",
            BankAccountNumber = "1500123456",
            BankBranchCode = "470010",
            BankAccountType = "Savings",
            StartDate = new DateTime(2024, 3, 1),
            EmployeeType = EmployeeType.Hourly,
            PayFrequency = PayFrequency.Monthly,
            ShiftType = ShiftType.Standard,
            HoursMonday = 9,
            HoursTuesday = 9,
            HoursWednesday = 9,
            HoursThursday = 9,
            HoursFriday = 9,
            HoursSaturday = 0,
            HoursSunday = 0,
            HoursPerDay = 9,
            HoursPerWeek = 45,
            OrdinaryStartTime = "07:00",
            OrdinaryEndTime = "16:00",
            ScheduleNotes = "30-minute unpaid lunch. Full-time Mon–Fri.",
            BasicSalary = 5500m,
            NmwSector = NmwSector.DomesticWorker,
            IsTaxable = true,
            IsUifApplicable = true,
            IsSdlApplicable = false,
            IsEtiEligible = false,
            IsActive = true,
            CreatedUtc = DateTime.UtcNow
        };

        var sipho = new Employee
        {
            Id = Guid.NewGuid(),
            EmployeeNumber = "DW002",
            FirstName = "Sipho",
            LastName = "Dlamini",
            JobTitle = "Gardener",
            IdNumber = "7809225100089",
            TaxNumber = null,
            UifNumber = "UI-SIPHO-002",
            Email = null,
            BankName = "ABSA",
            BankAccountNumber = "4050123456",
            BankBranchCode = "632005",
            BankAccountType = "Cheque",
            StartDate = new DateTime(2025, 6, 15),
            EmployeeType = EmployeeType.Hourly,
            PayFrequency = PayFrequency.Monthly,
            ShiftType = ShiftType.Standard,
            HoursMonday = 5,
            HoursTuesday = 0,
            HoursWednesday = 5,
            HoursThursday = 0,
            HoursFriday = 5,
            HoursSaturday = 0,
            HoursSunday = 0,
            HoursPerDay = 5,
            HoursPerWeek = 15,
            OrdinaryStartTime = "08:00",
            OrdinaryEndTime = "13:00",
            ScheduleNotes = "Part-time gardener — Mon, Wed, Fri mornings.",
            BasicSalary = 2200m,
            NmwSector = NmwSector.DomesticWorker,
            IsTaxable = true,
            IsUifApplicable = true,
            IsSdlApplicable = false,
            IsEtiEligible = false,
            IsActive = true,
            CreatedUtc = DateTime.UtcNow
        };

        var nomsa = new Employee
        {
            Id = Guid.NewGuid(),
            EmployeeNumber = "DW003",
            FirstName = "Nomsa",
            LastName = "Mokoena",
            JobTitle = "Nanny",
            IdNumber = "9205084800081",
            TaxNumber = "0987654321",
            UifNumber = "UI-NOMSA-003",
            Email = "nomsa.demo@example.com",
            BankName = "Standard Bank",
            BankAccountNumber = "021234567",
            BankBranchCode = "051001",
            BankAccountType = "Savings",
            StartDate = new DateTime(2023, 1, 10),
            EmployeeType = EmployeeType.Hourly,
            PayFrequency = PayFrequency.Monthly,
            ShiftType = ShiftType.Standard,
            HoursMonday = 8,
            HoursTuesday = 8,
            HoursWednesday = 8,
            HoursThursday = 8,
            HoursFriday = 8,
            HoursSaturday = 4,
            HoursSunday = 0,
            HoursPerDay = 8,
            HoursPerWeek = 44,
            OrdinaryStartTime = "07:30",
            OrdinaryEndTime = "16:30",
            ScheduleNotes = "Childcare Mon–Fri; Saturday morning half-day by agreement.",
            BasicSalary = 6200m,
            NmwSector = NmwSector.DomesticWorker,
            IsTaxable = true,
            IsUifApplicable = true,
            IsSdlApplicable = false,
            IsEtiEligible = false,
            IsActive = true,
            CreatedUtc = DateTime.UtcNow
        };

        // DW004 is the only weekly-paid worker and the only one without a UIF number. The other
        // three are paid monthly.
        var leo = new Employee
        {
            Id = Guid.NewGuid(),
            EmployeeNumber = "DW004",
            FirstName = "Leo",
            LastName = "Petersen",
            JobTitle = "Caregiver",
            IdNumber = "6501125000087",
            TaxNumber = null,
            UifNumber = null,
            Email = null,
            BankName = "Nedbank",
            BankAccountNumber = "1234567890",
            BankBranchCode = "198765",
            BankAccountType = "Cheque",
            StartDate = new DateTime(2025, 11, 1),
            EmployeeType = EmployeeType.Hourly,
            PayFrequency = PayFrequency.Weekly,
            ShiftType = ShiftType.Standard,
            HoursMonday = 6,
            HoursTuesday = 6,
            HoursWednesday = 6,
            HoursThursday = 6,
            HoursFriday = 6,
            HoursSaturday = 0,
            HoursSunday = 0,
            HoursPerDay = 6,
            HoursPerWeek = 30,
            OrdinaryStartTime = "09:00",
            OrdinaryEndTime = "15:00",
            ScheduleNotes = "Elder care support — weekday afternoons; paid weekly.",
            BasicSalary = 1800m,
            NmwSector = NmwSector.DomesticWorker,
            IsTaxable = true,
            IsUifApplicable = true,
            IsSdlApplicable = false,
            IsEtiEligible = false,
            IsActive = true,
            CreatedUtc = DateTime.UtcNow
        };

        // The returned array holds the same instances that were just tracked, so their Ids and
        // start dates feed the leave balance seeding.
        db.Employees.AddRange(thandi, sipho, nomsa, leo);
        return new[] { thandi, sipho, nomsa, leo };
    }

    /// <summary>
    /// Creates two calendar-month periods: the month before today, marked closed, and today's
    /// month, left open.
    /// </summary>
    private static void SeedPayPeriods(PayrollDbContext db, DateTime today)
    {
        if (db.PayPeriods.Any())
            return;

        // i = -1 gives the previous month and i = 0 gives the current month. If today is in month
        // 1, the previous period falls in month 12 of the prior year.
        for (var i = -1; i <= 0; i++)
        {
            var anchor = today.AddMonths(i);
            var year = anchor.Year;
            var month = anchor.Month;
            var start = new DateTime(year, month, 1);
            // The last day is the first of the next month minus one day, so a month-2 period in a
            // non-leap year ends on the 28th.
            var end = start.AddMonths(1).AddDays(-1);
            db.PayPeriods.Add(new PayPeriod
            {
                Id = Guid.NewGuid(),
                Year = year,
                Month = month,
                StartDate = start,
                EndDate = end,
                IsClosed = i < 0,
                CreatedUtc = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// Adds a fixed list of holidays for one calendar year. The third tuple value is stored as
    /// IsFixed.
    /// </summary>
    private static void SeedPublicHolidays2026(PayrollDbContext db)
    {
        var holidays = new[]
        {
            (new DateTime(2026, 1, 1), "New Year's Day", true),
            (new DateTime(2026, 3, 21), "Human Rights Day", true),
            (new DateTime(2026, 4, 3), "Good Friday", false),
            (new DateTime(2026, 4, 6), "Family Day", false),
            (new DateTime(2026, 4, 27), "Freedom Day", true),
            (new DateTime(2026, 5, 1), "Workers' Day", true),
            (new DateTime(2026, 6, 16), "Youth Day", true),
            (new DateTime(2026, 8, 9), "National Women's Day", true),
            (new DateTime(2026, 8, 10), "Public holiday", true),
            (new DateTime(2026, 9, 24), "Heritage Day", true),
            (new DateTime(2026, 12, 16), "Day of Reconciliation", true),
            (new DateTime(2026, 12, 25), "Christmas Day", true),
            (new DateTime(2026, 12, 26), "Day of Goodwill", true)
        };

        foreach (var (date, name, isFixed) in holidays)
        {
            // Skip a date already stored (e.g. 1 January 2026 with the 2025 tax year's holidays)
            if (db.PublicHolidays.Any(h => h.Date == date))
                continue;

            // The tax year starts in March. A holiday in month 3 or later gets its own calendar
            // year, and a January or February holiday gets the year before.
            db.PublicHolidays.Add(new PublicHoliday
            {
                Id = Guid.NewGuid(),
                Date = date,
                Name = name,
                IsFixed = isFixed,
                TaxYear = date.Month >= 3 ? date.Year : date.Year - 1,
                CreatedUtc = DateTime.UtcNow
            });
        }
    }

    /// <summary>
    /// Gives each worker three balances: annual, sick and family leave. It does nothing if any
    /// balance already exists.
    /// </summary>
    private static void SeedLeaveBalances(PayrollDbContext db, Employee[] workers, DateTime today)
    {
        if (db.EmployeeLeaveBalances.Any())
            return;

        var annual = db.LeaveTypes.FirstOrDefault(t => t.Code == "ANNUAL");
        var sick = db.LeaveTypes.FirstOrDefault(t => t.Code == "SICK");
        var family = db.LeaveTypes.FirstOrDefault(t => t.Code == "FAMILY");
        // If any of the three leave type codes is missing, no balances are added for any worker.
        if (annual is null || sick is null || family is null)
            return;

        var now = DateTime.UtcNow;
        foreach (var w in workers)
        {
            // Moves forward in whole years from the start date to the latest anniversary on or
            // before today. A start date after today stays unchanged.
            var cycleStart = w.StartDate.Date;
            while (cycleStart.AddYears(1) <= today)
                cycleStart = cycleStart.AddYears(1);

            // The annual and family cycles end the day before the next anniversary.
            var cycleEnd = cycleStart.AddYears(1).AddDays(-1);
            // Sick leave runs in three-year cycles from the start date (BCEA s.22)
            var sickCycleStart = w.StartDate.Date;
            // The sick leave cycle moves the same way in three-year steps. A worker in year 4 of
            // service gets a sick cycle starting at the third anniversary. LeaveYear is the count
            // of annual cycles, clamped to at least 1: a cycle starting two years after the start
            // year gives 3.
            while (sickCycleStart.AddYears(3) <= today)
                sickCycleStart = sickCycleStart.AddYears(3);
            // Same key as LeaveService: the cycle that began at the last work anniversary
            var leaveYear = Math.Max(1, cycleStart.Year - w.StartDate.Year + 1);

            // Counts calendar months between the cycle start and today, ignoring the day of the
            // month. A cycle starting in month 6 with today in month 3 of the next year gives 12 +
            // 3 − 6 = 9. A future start date is clamped to 0.
            var monthsWorked = Math.Max(0, (today.Year - cycleStart.Year) * 12 + today.Month - cycleStart.Month);
            // Accrues 1.25 days per month, capped at 15. For example, 9 months gives 11.25 days,
            // and 13 months would give 16.25, which is capped to 15.
            var annualAccrued = Math.Min(15m, Math.Round(monthsWorked * (15m / 12m), 2));

            // Only DW001 is seeded with leave already taken: 2 annual days.
            db.EmployeeLeaveBalances.Add(new EmployeeLeaveBalance
            {
                Id = Guid.NewGuid(),
                EmployeeId = w.Id,
                LeaveTypeId = annual.Id,
                LeaveYear = leaveYear,
                CycleStartDate = cycleStart,
                CycleEndDate = cycleEnd,
                OpeningBalance = 0m,
                AccruedDays = annualAccrued,
                TakenDays = w.EmployeeNumber == "DW001" ? 2m : 0m,
                PendingDays = 0m,
                CreatedUtc = now,
                UpdatedUtc = now
            });

            // Sick leave opens with 30 days for the whole three-year cycle and accrues nothing
            // further.
            db.EmployeeLeaveBalances.Add(new EmployeeLeaveBalance
            {
                Id = Guid.NewGuid(),
                EmployeeId = w.Id,
                LeaveTypeId = sick.Id,
                LeaveYear = leaveYear,
                CycleStartDate = sickCycleStart,
                CycleEndDate = sickCycleStart.AddYears(3).AddDays(-1),
                OpeningBalance = 30m,
                AccruedDays = 0m,
                TakenDays = 0m,
                PendingDays = 0m,
                CreatedUtc = now,
                UpdatedUtc = now
            });

            // Family leave opens with 3 days on the same yearly cycle as annual leave.
            db.EmployeeLeaveBalances.Add(new EmployeeLeaveBalance
            {
                Id = Guid.NewGuid(),
                EmployeeId = w.Id,
                LeaveTypeId = family.Id,
                LeaveYear = leaveYear,
                CycleStartDate = cycleStart,
                CycleEndDate = cycleEnd,
                OpeningBalance = 3m,
                AccruedDays = 0m,
                TakenDays = 0m,
                PendingDays = 0m,
                CreatedUtc = now,
                UpdatedUtc = now
            });
        }
    }
}
