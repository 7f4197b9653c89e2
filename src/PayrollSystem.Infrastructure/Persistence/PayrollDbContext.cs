/*
 * Maps the payroll entities to tables through EF Core, with one DbSet per entity, and sets the
 * foreign keys and delete rules between them. Rows an employee owns (earnings, deductions, loans
 * and legacy leave records) are keyed to the employee. Payroll run items block deletion of their
 * employee, and runs block deletion of their pay period. Leave transactions stay when their run or
 * leave request is deleted, with the link set to null. Usernames must be unique.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Infrastructure.Persistence;

/// <summary>EF Core context for the payroll database (SQLite).</summary>
public sealed class PayrollDbContext : DbContext
{
    /// <summary>
    /// Options, including the SQLite provider and connection string, come from the caller; App
    /// supplies them through AddDbContext.
    /// </summary>
    public PayrollDbContext(DbContextOptions<PayrollDbContext> options)
        : base(options)
    {
    }

    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<EmployeeEarning> EmployeeEarnings => Set<EmployeeEarning>();
    public DbSet<EmployeeDeduction> EmployeeDeductions => Set<EmployeeDeduction>();
    public DbSet<EmployeeLoan> EmployeeLoans => Set<EmployeeLoan>();
    public DbSet<EarningType> EarningTypes => Set<EarningType>();
    public DbSet<DeductionType> DeductionTypes => Set<DeductionType>();
    public DbSet<CompanyPayrollSettings> CompanySettings => Set<CompanyPayrollSettings>();
    public DbSet<StatutorySettings> StatutorySettings => Set<StatutorySettings>();
    public DbSet<SarsTaxYear> SarsTaxYears => Set<SarsTaxYear>();
    public DbSet<SarsTaxBracket> SarsTaxBrackets => Set<SarsTaxBracket>();
    public DbSet<PayPeriod> PayPeriods => Set<PayPeriod>();
    public DbSet<PayrollRun> PayrollRuns => Set<PayrollRun>();
    public DbSet<PayrollRunItem> PayrollRunItems => Set<PayrollRunItem>();
    public DbSet<PayslipLine> PayslipLines => Set<PayslipLine>();
    public DbSet<PublicHoliday> PublicHolidays => Set<PublicHoliday>();
    public DbSet<LeaveType> LeaveTypes => Set<LeaveType>();
    public DbSet<LeaveRequest> LeaveRequests => Set<LeaveRequest>();
    public DbSet<LeaveTransaction> LeaveTransactions => Set<LeaveTransaction>();
    public DbSet<EmployeeLeaveBalance> EmployeeLeaveBalances => Set<EmployeeLeaveBalance>();
    public DbSet<LeaveRecord> LeaveRecords => Set<LeaveRecord>();
    public DbSet<PayrollUser> PayrollUsers => Set<PayrollUser>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // An employee's own rows go with the employee; payroll history keeps the employee.
        modelBuilder.Entity<EmployeeEarning>().HasOne<Employee>().WithMany().HasForeignKey(x => x.EmployeeId);
        modelBuilder.Entity<EmployeeDeduction>().HasOne<Employee>().WithMany().HasForeignKey(x => x.EmployeeId);
        modelBuilder.Entity<EmployeeLoan>().HasOne<Employee>().WithMany().HasForeignKey(x => x.EmployeeId);
        modelBuilder.Entity<LeaveRecord>().HasOne<Employee>().WithMany().HasForeignKey(x => x.EmployeeId);
        // Restrict makes deleting an employee who appears in any saved payroll run fail, so the
        // payroll history is kept.
        modelBuilder.Entity<PayrollRunItem>().HasOne<Employee>().WithMany().HasForeignKey(x => x.EmployeeId)
            .OnDelete(DeleteBehavior.Restrict);

        // A pay period that any run points to cannot be deleted while that run exists.
        modelBuilder.Entity<PayrollRun>().HasOne<PayPeriod>().WithMany().HasForeignKey(x => x.PayPeriodId)
            .OnDelete(DeleteBehavior.Restrict);
        // SetNull keeps the leave transaction when its payroll run is deleted and clears
        // PayrollRunId instead, as happens when PayrollRunProcessor replaces a run.
        modelBuilder.Entity<LeaveTransaction>().HasOne(x => x.PayrollRun).WithMany().HasForeignKey(x => x.PayrollRunId)
            .OnDelete(DeleteBehavior.SetNull);
        // The same rule applies to leave requests: deleting one leaves its transactions in place
        // with LeaveRequestId cleared.
        modelBuilder.Entity<LeaveTransaction>().HasOne(x => x.LeaveRequest).WithMany().HasForeignKey(x => x.LeaveRequestId)
            .OnDelete(DeleteBehavior.SetNull);

        // Saving a second user with an existing username fails; under SQLite's default binary
        // collation the comparison is case-sensitive.
        modelBuilder.Entity<PayrollUser>().HasIndex(x => x.Username).IsUnique();
    }
}
