/*
 * Creates the whole payroll schema in SQLite and removes it again. Up first creates the standalone
 * lookup, settings, employee, leave type, pay period, user, holiday and tax tables. It then
 * creates the dependent tables, each after the tables its foreign keys point at, and adds the
 * indexes last. Down drops every table, putting each dependent table before the tables it
 * references. The attributes bind this class to PayrollDbContext and give the identifier EF Core
 * writes to its history table after Up succeeds; a database already listing that identifier is
 * skipped by this class.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PayrollSystem.Infrastructure.Persistence;

#nullable disable

namespace PayrollSystem.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PayrollDbContext))]
    [Migration("20260714122546_InitialCreateSqlite")]
    public partial class InitialCreateSqlite : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Audit rows stand alone: no foreign key points in or out, so deleting an employee,
            // user or run leaves its audit entries untouched. All six columns are NOT NULL, so
            // every entry must supply each field.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TimestampUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    UserOrModule = table.Column<string>(type: "TEXT", nullable: false),
                    Detail = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keys throughout are Guid values stored as TEXT with no default or
                    // autoincrement annotation, so the inserting code supplies every Id and SQLite
                    // never generates one.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // Nothing restricts this table to a single row, so a second settings row can be
            // inserted and the reading code decides which one applies. The registration flags are
            // booleans stored as INTEGER 0 or 1 and are independent of whether the matching
            // reference number is filled. The UIF and SDL percentage names also appear in
            // StatutorySettings, and the schema does not link or synchronise the two tables.
            migrationBuilder.CreateTable(
                name: "CompanySettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyName = table.Column<string>(type: "TEXT", nullable: false),
                    PAYEReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    UIFReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    SDLReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    CoidaRegistrationNumber = table.Column<string>(type: "TEXT", nullable: true),
                    IsSarsRegistered = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsUifRegistered = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSdlRegistered = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCoidaRegistered = table.Column<bool>(type: "INTEGER", nullable: false),
                    BankName = table.Column<string>(type: "TEXT", nullable: true),
                    BankAccountNumber = table.Column<string>(type: "TEXT", nullable: true),
                    BankBranchCode = table.Column<string>(type: "TEXT", nullable: true),
                    BankAccountType = table.Column<string>(type: "TEXT", nullable: true),
                    BankUserCode = table.Column<string>(type: "TEXT", nullable: true),
                    PaymentReferencePrefix = table.Column<string>(type: "TEXT", nullable: true),
                    UifEmployeePercentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    UifEmployerPercentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    SdlPercentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    DefaultPayDay = table.Column<int>(type: "INTEGER", nullable: false),
                    JournalSalariesAccount = table.Column<string>(type: "TEXT", nullable: false),
                    JournalPayeAccount = table.Column<string>(type: "TEXT", nullable: false),
                    JournalUifAccount = table.Column<string>(type: "TEXT", nullable: false),
                    JournalSdlAccount = table.Column<string>(type: "TEXT", nullable: false),
                    JournalBankAccount = table.Column<string>(type: "TEXT", nullable: false),
                    JournalEmployerUifAccount = table.Column<string>(type: "TEXT", nullable: false),
                    JournalEmployerSdlAccount = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only a primary key is declared, with no check constraints. DefaultPayDay
                    // accepts any integer, such as 0 or 40. Decimal percentages are stored as
                    // TEXT, which keeps their exact digits, but SQLite compares TEXT as strings in
                    // raw SQL, so '10.5' sorts before '9.0'.
                    table.PrimaryKey("PK_CompanySettings", x => x.Id);
                });

            // Code has no unique index, so the database accepts two deduction types with the same
            // Code. IsStatutory, IsSystem and IsEmployerOnly are separate columns, so any
            // combination of them can be stored. EmployeeDeductions names a type through
            // DeductionTypeId without a foreign key, so deleting a type neither cascades to those
            // rows nor is blocked by them.
            migrationBuilder.CreateTable(
                name: "DeductionTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    IsStatutory = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsEmployerOnly = table.Column<bool>(type: "INTEGER", nullable: false),
                    Irp5SourceCode = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeductionTypes", x => x.Id);
                });

            // TaxablePercentage and OvertimeMultiplier are NOT NULL even on rows where IsTaxable
            // or IsOvertime is false, so every insert supplies both numbers and the schema does
            // not tie either one to its flag. Code is not unique here either. EmployeeEarnings
            // refers to this table through EarningTypeId with no foreign key.
            migrationBuilder.CreateTable(
                name: "EarningTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    IsTaxable = table.Column<bool>(type: "INTEGER", nullable: false),
                    Irp5SourceCode = table.Column<string>(type: "TEXT", nullable: true),
                    TaxablePercentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsUifApplicable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSdlApplicable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsOvertime = table.Column<bool>(type: "INTEGER", nullable: false),
                    OvertimeMultiplier = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsShiftAllowance = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EarningTypes", x => x.Id);
                });

            // Employees is the parent of eight tables. Seven of them cascade from it, and
            // PayrollRunItems restricts deletion. EmployeeType, PayFrequency, ShiftType and
            // NmwSector are plain INTEGER columns with no check, so any integer is stored. The
            // weekday hours, HoursPerDay and HoursPerWeek are independent NOT NULL columns: 8
            // hours Monday to Friday totals 40, yet 45 can sit in HoursPerWeek beside them.
            // EmployeeNumber has no unique index.
            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeNumber = table.Column<string>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    JobTitle = table.Column<string>(type: "TEXT", nullable: true),
                    IdNumber = table.Column<string>(type: "TEXT", nullable: true),
                    TaxNumber = table.Column<string>(type: "TEXT", nullable: true),
                    UifNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    BankName = table.Column<string>(type: "TEXT", nullable: true),
                    BankAccountNumber = table.Column<string>(type: "TEXT", nullable: true),
                    BankBranchCode = table.Column<string>(type: "TEXT", nullable: true),
                    BankAccountType = table.Column<string>(type: "TEXT", nullable: true),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EmployeeType = table.Column<int>(type: "INTEGER", nullable: false),
                    PayFrequency = table.Column<int>(type: "INTEGER", nullable: false),
                    ShiftType = table.Column<int>(type: "INTEGER", nullable: false),
                    BasicSalary = table.Column<decimal>(type: "TEXT", nullable: false),
                    NmwSector = table.Column<int>(type: "INTEGER", nullable: false),
                    IsEtiEligible = table.Column<bool>(type: "INTEGER", nullable: false),
                    NumberOfMedicalAidDependants = table.Column<int>(type: "INTEGER", nullable: false),
                    HasMedicalAid = table.Column<bool>(type: "INTEGER", nullable: false),
                    HoursPerDay = table.Column<decimal>(type: "TEXT", nullable: false),
                    HoursPerWeek = table.Column<decimal>(type: "TEXT", nullable: false),
                    HoursMonday = table.Column<decimal>(type: "TEXT", nullable: false),
                    HoursTuesday = table.Column<decimal>(type: "TEXT", nullable: false),
                    HoursWednesday = table.Column<decimal>(type: "TEXT", nullable: false),
                    HoursThursday = table.Column<decimal>(type: "TEXT", nullable: false),
                    HoursFriday = table.Column<decimal>(type: "TEXT", nullable: false),
                    HoursSaturday = table.Column<decimal>(type: "TEXT", nullable: false),
                    HoursSunday = table.Column<decimal>(type: "TEXT", nullable: false),
                    OrdinaryStartTime = table.Column<string>(type: "TEXT", nullable: true),
                    OrdinaryEndTime = table.Column<string>(type: "TEXT", nullable: true),
                    ScheduleNotes = table.Column<string>(type: "TEXT", nullable: true),
                    IsTaxable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsUifApplicable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSdlApplicable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // With foreign keys enforced, deleting an employee who appears in any
                    // PayrollRunItems row fails because of Restrict. The statement fails as a
                    // whole, so the rows that would have cascaded from the other seven child
                    // tables are kept as well.
                    table.PrimaryKey("PK_Employees", x => x.Id);
                });

            // LeaveTypes is referenced by EmployeeLeaveBalances, LeaveRequests and
            // LeaveTransactions, all with Cascade, so deleting a leave type deletes every balance,
            // request and transaction for it. LeaveRecords does not reference this table, because
            // it keeps the leave type as free text.
            migrationBuilder.CreateTable(
                name: "LeaveTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    AnnualEntitlementDays = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsPaid = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsUifBenefit = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccruedMonthly = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsBcea = table.Column<bool>(type: "INTEGER", nullable: false),
                    CycleYears = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LeaveTypes", x => x.Id);
                });

            // Year and Month are stored beside StartDate and EndDate with no unique index or
            // check. Two periods for the same month can coexist, and so can a period whose dates
            // fall outside its own Year and Month. IsClosed is a plain flag, and the schema does
            // not stop runs from being added to a closed period.
            migrationBuilder.CreateTable(
                name: "PayPeriods",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    Month = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsClosed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayPeriods", x => x.Id);
                });

            // Role is free text rather than a key to another table, and PasswordHash is required
            // text. LastLoginUtc is nullable while LoginCount is NOT NULL, so a user who has never
            // logged in has a count of 0 and a null timestamp.
            migrationBuilder.CreateTable(
                name: "PayrollUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    FullName = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "INTEGER", nullable: false),
                    LoginCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LastLoginUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayrollUsers", x => x.Id);
                });

            // TaxYear is stored separately from Date and is not derived from it. Nothing prevents
            // two holidays on the same Date.
            migrationBuilder.CreateTable(
                name: "PublicHolidays",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TaxYear = table.Column<int>(type: "INTEGER", nullable: false),
                    IsFixed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PublicHolidays", x => x.Id);
                });

            // StartYear/EndYear and EffectiveFrom/EffectiveTo describe the span twice, and the
            // schema does not reconcile the two. IsActive is a plain flag, so more than one tax
            // year can be active at once. The rebates and the Mtc amounts are exact decimals kept
            // as TEXT.
            migrationBuilder.CreateTable(
                name: "SarsTaxYears",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StartYear = table.Column<int>(type: "INTEGER", nullable: false),
                    EndYear = table.Column<int>(type: "INTEGER", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EffectiveTo = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    PrimaryRebate = table.Column<decimal>(type: "TEXT", nullable: false),
                    SecondaryRebate = table.Column<decimal>(type: "TEXT", nullable: false),
                    TertiaryRebate = table.Column<decimal>(type: "TEXT", nullable: false),
                    MtcMainMember = table.Column<decimal>(type: "TEXT", nullable: false),
                    MtcFirstDependant = table.Column<decimal>(type: "TEXT", nullable: false),
                    MtcAdditionalDependant = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // SarsTaxBrackets cascades from this key, so deleting a tax year deletes all
                    // of its brackets.
                    table.PrimaryKey("PK_SarsTaxYears", x => x.Id);
                });

            // Settings rows carry EffectiveFrom and IsActive, so several rows can exist. Nothing
            // enforces a single active row or distinct EffectiveFrom values, and choosing the row
            // that applies on a given date is left to the reading code. All amounts and
            // percentages are NOT NULL decimals stored as TEXT.
            migrationBuilder.CreateTable(
                name: "StatutorySettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UifEmployeePercentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    UifEmployerPercentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    UifMonthlyCeiling = table.Column<decimal>(type: "TEXT", nullable: false),
                    SdlPercentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    SdlAnnualPayrollThreshold = table.Column<decimal>(type: "TEXT", nullable: false),
                    EnablePaye = table.Column<bool>(type: "INTEGER", nullable: false),
                    EtiEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    NationalMinimumWage = table.Column<decimal>(type: "TEXT", nullable: false),
                    NmwDomesticWorker = table.Column<decimal>(type: "TEXT", nullable: false),
                    NmwFarmWorker = table.Column<decimal>(type: "TEXT", nullable: false),
                    NmwExpandedPublicWorks = table.Column<decimal>(type: "TEXT", nullable: false),
                    BceaEarningsThreshold = table.Column<decimal>(type: "TEXT", nullable: false),
                    RetirementFundTaxCapPercentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    RetirementFundTaxCapRands = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StatutorySettings", x => x.Id);
                });

            // TotalAmountOwing is nullable and AmountPaidToDate is required, so a deduction can
            // accumulate payments with no total recorded. Nothing checks that the paid amount
            // stays within the total: 600 paid against 500 owing is accepted. EndDate is optional
            // alongside IsRecurring, and the schema does not relate the two.
            migrationBuilder.CreateTable(
                name: "EmployeeDeductions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeductionTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsRecurring = table.Column<bool>(type: "INTEGER", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CourtCaseNumber = table.Column<string>(type: "TEXT", nullable: true),
                    TotalAmountOwing = table.Column<decimal>(type: "TEXT", nullable: true),
                    AmountPaidToDate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmployeeDeductions", x => x.Id);
                    // Cascade: deleting an employee deletes all of that employee's deductions in
                    // the same statement, unless the Restrict from PayrollRunItems blocks the
                    // whole delete.
                    table.ForeignKey(
                        name: "FK_EmployeeDeductions_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PayPeriodId is nullable and has no foreign key, so an earning can belong to no
            // period, and deleting a period leaves the id unchanged here. Hours is optional beside
            // the required Amount, and the schema does not derive one from the other.
            migrationBuilder.CreateTable(
                name: "EmployeeEarnings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EarningTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Hours = table.Column<decimal>(type: "TEXT", nullable: true),
                    IsRecurring = table.Column<bool>(type: "INTEGER", nullable: false),
                    PayPeriodId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmployeeEarnings", x => x.Id);
                    // Deleting an employee deletes these earnings too, on the same cascade terms
                    // as EmployeeDeductions.
                    table.ForeignKey(
                        name: "FK_EmployeeEarnings_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RepaymentDeductionId is a nullable Guid with no foreign key to EmployeeDeductions,
            // so the database does not check that it names an existing deduction. It is not
            // cleared when that deduction is deleted.
            migrationBuilder.CreateTable(
                name: "EmployeeLoans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PrincipalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    MonthlyInstalment = table.Column<decimal>(type: "TEXT", nullable: false),
                    IssueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reference = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    RepaymentDeductionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmployeeLoans", x => x.Id);
                    // Cascade from Employees: loans go with their employee.
                    table.ForeignKey(
                        name: "FK_EmployeeLoans_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // LeaveType and Status are stored as text with no link to LeaveTypes, unlike
            // LeaveRequests. Renaming or deleting a leave type does not change these rows. Days
            // and the two dates are independent columns.
            migrationBuilder.CreateTable(
                name: "LeaveRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LeaveType = table.Column<string>(type: "TEXT", nullable: false),
                    Days = table.Column<decimal>(type: "TEXT", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LeaveRecords", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LeaveRecords_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // No unique index covers EmployeeId, LeaveTypeId and LeaveYear together, so two
            // balance rows for the same employee, type and year can be stored. Opening, accrued,
            // taken and pending days are kept separately and no remaining-days column exists. With
            // 5 opening, 10 accrued, 3 taken and 2 pending, any available figure has to be
            // computed from these four values when read.
            migrationBuilder.CreateTable(
                name: "EmployeeLeaveBalances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LeaveTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LeaveYear = table.Column<int>(type: "INTEGER", nullable: false),
                    CycleStartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CycleEndDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "TEXT", nullable: false),
                    AccruedDays = table.Column<decimal>(type: "TEXT", nullable: false),
                    TakenDays = table.Column<decimal>(type: "TEXT", nullable: false),
                    PendingDays = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmployeeLeaveBalances", x => x.Id);
                    // Two cascade paths reach this table, one from Employees and one from
                    // LeaveTypes, so deleting either parent deletes the matching balances.
                    table.ForeignKey(
                        name: "FK_EmployeeLeaveBalances_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EmployeeLeaveBalances_LeaveTypes_LeaveTypeId",
                        column: x => x.LeaveTypeId,
                        principalTable: "LeaveTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PayrollRunId here is nullable and has no foreign key, unlike the one on
            // LeaveTransactions. Deleting a payroll run therefore leaves this id unchanged, while
            // the run's transactions get null. Status, CreatedByUsername and ApprovedByUsername
            // are plain text, so they do not follow changes in PayrollUsers.
            migrationBuilder.CreateTable(
                name: "LeaveRequests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LeaveTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FromDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ToDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    WorkingDays = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedByUsername = table.Column<string>(type: "TEXT", nullable: false),
                    ApprovedByUsername = table.Column<string>(type: "TEXT", nullable: true),
                    ApprovedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RejectionReason = table.Column<string>(type: "TEXT", nullable: true),
                    IsPostedToPayroll = table.Column<bool>(type: "INTEGER", nullable: false),
                    PayrollRunId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RequiresUifClaim = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LeaveRequests", x => x.Id);
                    // Cascades from both Employees and LeaveTypes, like the balances table.
                    table.ForeignKey(
                        name: "FK_LeaveRequests_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LeaveRequests_LeaveTypes_LeaveTypeId",
                        column: x => x.LeaveTypeId,
                        principalTable: "LeaveTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each run belongs to one pay period through the required PayPeriodId. Nothing limits
            // a period to a single run or to a single finalised run.
            migrationBuilder.CreateTable(
                name: "PayrollRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PayPeriodId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RunDateUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsFinalised = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayrollRuns", x => x.Id);
                    // Restrict, unlike the cascades around it: a pay period cannot be deleted
                    // while any run points at it, so its runs have to be removed first.
                    table.ForeignKey(
                        name: "FK_PayrollRuns_PayPeriods_PayPeriodId",
                        column: x => x.PayPeriodId,
                        principalTable: "PayPeriods",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SortOrder is an INTEGER, so ordering by it in SQL is numeric. Ordering by the TEXT
            // column AnnualIncomeFrom would be by string, putting '100000' before '95000'.
            // AnnualIncomeTo is the only nullable amount, so a bracket can be stored without an
            // upper bound, and nothing checks that one year's brackets do not overlap.
            migrationBuilder.CreateTable(
                name: "SarsTaxBrackets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SarsTaxYearId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AnnualIncomeFrom = table.Column<decimal>(type: "TEXT", nullable: false),
                    AnnualIncomeTo = table.Column<decimal>(type: "TEXT", nullable: true),
                    BaseTaxAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Percentage = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountAbove = table.Column<decimal>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SarsTaxBrackets", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SarsTaxBrackets_SarsTaxYears_SarsTaxYearId",
                        column: x => x.SarsTaxYearId,
                        principalTable: "SarsTaxYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each transaction requires an employee and a leave type, and it can also point to a
            // leave request and a payroll run. The two required links cascade, and the two
            // optional links use SetNull. Transaction type and user name are free text.
            migrationBuilder.CreateTable(
                name: "LeaveTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LeaveTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LeaveRequestId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PayrollRunId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TransactionType = table.Column<string>(type: "TEXT", nullable: false),
                    Days = table.Column<decimal>(type: "TEXT", nullable: false),
                    RandValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "TEXT", nullable: false),
                    TransactionDateUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LeaveTransactions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LeaveTransactions_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull: deleting a leave request keeps its transactions and sets
                    // LeaveRequestId to null. This relies on the column being nullable above; on a
                    // NOT NULL column SQLite would reject that update and the delete would fail.
                    table.ForeignKey(
                        name: "FK_LeaveTransactions_LeaveRequests_LeaveRequestId",
                        column: x => x.LeaveRequestId,
                        principalTable: "LeaveRequests",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_LeaveTransactions_LeaveTypes_LeaveTypeId",
                        column: x => x.LeaveTypeId,
                        principalTable: "LeaveTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Likewise, deleting a payroll run keeps its leave transactions with
                    // PayrollRunId set to null, so days and RandValue stay recorded after the run
                    // is gone.
                    table.ForeignKey(
                        name: "FK_LeaveTransactions_PayrollRuns_PayrollRunId",
                        column: x => x.PayrollRunId,
                        principalTable: "PayrollRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Each row holds one employee's totals for a run. Nothing checks that NetPay equals
            // GrossPay minus TotalDeductions: 10000, 2500 and 7500 are consistent, but any three
            // values are accepted. No unique index stops the same employee appearing twice in one
            // run.
            migrationBuilder.CreateTable(
                name: "PayrollRunItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PayrollRunId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GrossPay = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalDeductions = table.Column<decimal>(type: "TEXT", nullable: false),
                    NetPay = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayrollRunItems", x => x.Id);
                    // This Restrict is the one that blocks deleting an employee who has payroll
                    // history.
                    table.ForeignKey(
                        name: "FK_PayrollRunItems_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a run deletes its items, and PayslipLines' own cascade
                    // then deletes their lines, so one delete clears three levels.
                    table.ForeignKey(
                        name: "FK_PayrollRunItems_PayrollRuns_PayrollRunId",
                        column: x => x.PayrollRunId,
                        principalTable: "PayrollRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsEarning, IsDeduction, IsEmployerContribution and IsStatutory are separate flags,
            // so a line with none or several of them set can be stored. Amount is one decimal
            // whose sign the schema does not fix. EmployeeDeductionId has no foreign key, so
            // deleting that deduction leaves the id here unchanged.
            migrationBuilder.CreateTable(
                name: "PayslipLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PayrollRunItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsEarning = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDeduction = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsEmployerContribution = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsStatutory = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmployeeDeductionId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayslipLines", x => x.Id);
                    // Cascade from PayrollRunItems: lines exist only as long as their item.
                    table.ForeignKey(
                        name: "FK_PayslipLines_PayrollRunItems_PayrollRunItemId",
                        column: x => x.PayrollRunItemId,
                        principalTable: "PayrollRunItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SQLite does not index foreign key columns by itself, so each foreign key column gets
            // its own index here. These indexes speed lookups by parent and let cascades, SetNull
            // updates and Restrict checks find child rows without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeeDeductions_EmployeeId",
                table: "EmployeeDeductions",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_EmployeeEarnings_EmployeeId",
                table: "EmployeeEarnings",
                column: "EmployeeId");

            // EmployeeLeaveBalances gets two single-column indexes instead of one composite index,
            // so neither enforces uniqueness of an employee and leave type pair.
            migrationBuilder.CreateIndex(
                name: "IX_EmployeeLeaveBalances_EmployeeId",
                table: "EmployeeLeaveBalances",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_EmployeeLeaveBalances_LeaveTypeId",
                table: "EmployeeLeaveBalances",
                column: "LeaveTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_EmployeeLoans_EmployeeId",
                table: "EmployeeLoans",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_LeaveRecords_EmployeeId",
                table: "LeaveRecords",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_LeaveRequests_EmployeeId",
                table: "LeaveRequests",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_LeaveRequests_LeaveTypeId",
                table: "LeaveRequests",
                column: "LeaveTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_LeaveTransactions_EmployeeId",
                table: "LeaveTransactions",
                column: "EmployeeId");

            // LeaveTransactions has four foreign keys, each with its own index. This one and the
            // PayrollRunId index serve the SetNull updates made when a request or run is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_LeaveTransactions_LeaveRequestId",
                table: "LeaveTransactions",
                column: "LeaveRequestId");

            migrationBuilder.CreateIndex(
                name: "IX_LeaveTransactions_LeaveTypeId",
                table: "LeaveTransactions",
                column: "LeaveTypeId");

            migrationBuilder.CreateIndex(
                name: "IX_LeaveTransactions_PayrollRunId",
                table: "LeaveTransactions",
                column: "PayrollRunId");

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRunItems_EmployeeId",
                table: "PayrollRunItems",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRunItems_PayrollRunId",
                table: "PayrollRunItems",
                column: "PayrollRunId");

            // Indexes the Restrict key, so the check made when deleting a pay period is an index
            // lookup.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollRuns_PayPeriodId",
                table: "PayrollRuns",
                column: "PayPeriodId");

            // This is the only unique index in the schema: inserting or renaming a user to an
            // existing Username fails. SQLite compares TEXT with binary collation by default, so
            // 'Admin' and 'admin' count as different names.
            migrationBuilder.CreateIndex(
                name: "IX_PayrollUsers_Username",
                table: "PayrollUsers",
                column: "Username",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PayslipLines_PayrollRunItemId",
                table: "PayslipLines",
                column: "PayrollRunItemId");

            // Supports reading a tax year's brackets and the cascade from SarsTaxYears.
            migrationBuilder.CreateIndex(
                name: "IX_SarsTaxBrackets_SarsTaxYearId",
                table: "SarsTaxBrackets",
                column: "SarsTaxYearId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes every table created by Up. Dropping a table also drops its indexes, so
            // no DropIndex calls are needed. Tables that nothing references come first.
            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "CompanySettings");

            migrationBuilder.DropTable(
                name: "DeductionTypes");

            migrationBuilder.DropTable(
                name: "EarningTypes");

            // Each table is dropped only after every table with a foreign key to it, so a drop
            // never leaves a foreign key pointing at a missing table.
            migrationBuilder.DropTable(
                name: "EmployeeDeductions");

            migrationBuilder.DropTable(
                name: "EmployeeEarnings");

            migrationBuilder.DropTable(
                name: "EmployeeLeaveBalances");

            migrationBuilder.DropTable(
                name: "EmployeeLoans");

            migrationBuilder.DropTable(
                name: "LeaveRecords");

            // LeaveTransactions goes before LeaveRequests, LeaveTypes, Employees and PayrollRuns,
            // all of which it references.
            migrationBuilder.DropTable(
                name: "LeaveTransactions");

            migrationBuilder.DropTable(
                name: "PayrollUsers");

            // PayslipLines goes before PayrollRunItems, its only parent.
            migrationBuilder.DropTable(
                name: "PayslipLines");

            migrationBuilder.DropTable(
                name: "PublicHolidays");

            migrationBuilder.DropTable(
                name: "SarsTaxBrackets");

            migrationBuilder.DropTable(
                name: "StatutorySettings");

            // LeaveRequests is dropped after LeaveTransactions, which referenced it, and before
            // LeaveTypes and Employees.
            migrationBuilder.DropTable(
                name: "LeaveRequests");

            // PayrollRunItems is dropped after PayslipLines and before Employees and PayrollRuns,
            // the two tables it references.
            migrationBuilder.DropTable(
                name: "PayrollRunItems");

            // SarsTaxYears is dropped after SarsTaxBrackets has gone.
            migrationBuilder.DropTable(
                name: "SarsTaxYears");

            // LeaveTypes is dropped once balances, requests and transactions are all removed.
            migrationBuilder.DropTable(
                name: "LeaveTypes");

            // Employees is dropped after all eight tables that referenced it.
            migrationBuilder.DropTable(
                name: "Employees");

            // PayrollRuns is dropped after PayrollRunItems and LeaveTransactions, which both
            // pointed at it.
            migrationBuilder.DropTable(
                name: "PayrollRuns");

            // PayPeriods is dropped last because PayrollRuns referenced it with Restrict.
            migrationBuilder.DropTable(
                name: "PayPeriods");
        }
    }
}
