/*
 * Builds a payroll readiness report by running company, statutory and tax, and per-employee checks
 * that each add coded issues to one shared list, then derives counts and two go/no-go flags from
 * that list. BuildReport is the entry point. The private validators only add to the list passed
 * in, except the bank check, whose true result counts an employee as ready for EFT. Any Error
 * blocks payroll, while bank file export is blocked by a fixed set of bank issue codes whatever
 * their severity. BuildCsv turns a finished report into comma-separated text.
 */
using System.Text.RegularExpressions;
using PayrollSystem.Application.Dtos.Reports;
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

/// <summary>
/// Pre-flight payroll checks: banking, SARS references, statutory setup, salary.
/// </summary>
public sealed class PayrollValidationService
{
    /// <summary>
    /// Patterns are anchored with ^ and $, so the whole value must be digits of the exact length;
    /// callers trim first, so outer spaces pass but inner spaces fail.
    /// </summary>
    private static readonly Regex SaBranchCode = new(@"^\d{6}$", RegexOptions.Compiled);
    private static readonly Regex SaTaxNumber = new(@"^\d{10}$", RegexOptions.Compiled);
    private static readonly Regex SaIdNumber = new(@"^\d{13}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts 6 to 20 digits inclusive, so a 5-digit or 21-digit account fails.
    /// </summary>
    private static readonly Regex BankAccountDigits = new(@"^\d{6,20}$", RegexOptions.Compiled);

    /// <summary>
    /// Issue codes that stop bank file export whatever their severity; compared ordinally, so case
    /// must match the codes passed to Add. EMP_BANK_NAME is absent, so a missing bank name only
    /// warns.
    /// </summary>
    private static readonly HashSet<string> EftBlockingCodes = new(StringComparer.Ordinal)
    {
        "EMP_BANK_ACC", "EMP_BANK_BRANCH", "EMP_BANK_BRANCH_FMT", "EMP_BANK_ACC_FMT",
        "CO_BANK_ACC", "CO_BANK_BRANCH", "CO_BANK_BRANCH_FMT"
    };

    /// <summary>
    /// A null company, statutory record or tax year becomes an Error issue rather than an
    /// exception; activeEmployees itself must not be null, since its Count and order are read.
    /// </summary>
    public PayrollValidationReportDto BuildReport(
        CompanyPayrollSettings? company,
        StatutorySettings? statutory,
        SarsTaxYear? activeTaxYear,
        IReadOnlyList<Employee> activeEmployees)
    {
        // Shared by every validator: company and tax issues land first, then each employee's
        // issues in employee-number order.
        var issues = new List<PayrollValidationIssueDto>();

        ValidateCompany(company, issues);
        ValidateStatutoryAndTax(statutory, activeTaxYear, issues);

        var eftReady = 0;
        foreach (var emp in activeEmployees.OrderBy(e => e.EmployeeNumber))
        {
            // Trimming means a missing first or last name leaves no stray space, and a missing
            // pair gives an empty name.
            var name = $"{emp.FirstName} {emp.LastName}".Trim();
            // Only a true return, meaning account and branch are both present and well-formed,
            // counts the employee as EFT-ready.
            if (ValidateEmployeeBank(emp, name, issues))
                eftReady++;

            ValidateEmployeeSarsAndPayroll(emp, name, statutory, issues);
            ValidateEmployeeNmw(emp, name, statutory, issues);
        }

        // Info issues, such as a missing email, count toward neither total and block nothing.
        var errors = issues.Count(i => i.Severity == ValidationSeverity.Error);
        var warnings = issues.Count(i => i.Severity == ValidationSeverity.Warning);

        // Export also needs every employee EFT-ready and at least one employee; for example 10
        // employees with 9 ready gives false even with no blocking codes.
        var canExportEft = company is not null
            && !string.IsNullOrWhiteSpace(company.BankAccountNumber)
            && !string.IsNullOrWhiteSpace(company.BankBranchCode)
            && SaBranchCode.IsMatch(company.BankBranchCode.Trim())
            && eftReady == activeEmployees.Count
            && activeEmployees.Count > 0
            && !issues.Any(i => EftBlockingCodes.Contains(i.Code));

        // Needs zero Errors, at least one employee and a tax year; Warnings such as a bad bank
        // account do not stop payroll.
        return new PayrollValidationReportDto
        {
            GeneratedUtc = DateTime.UtcNow,
            CompanyName = company?.CompanyName,
            ActiveEmployeeCount = activeEmployees.Count,
            ReadyForEftCount = eftReady,
            ErrorCount = errors,
            WarningCount = warnings,
            CanRunPayroll = errors == 0 && activeEmployees.Count > 0 && activeTaxYear is not null,
            CanExportBankFile = canExportEft,
            Issues = issues
        };
    }

    /// <summary>
    /// The header comes first, then one row per issue in report order with each field escaped by
    /// Csv; an empty issue list yields only the header.
    /// </summary>
    public static string BuildCsv(PayrollValidationReportDto report)
    {
        var lines = new List<string> { "Severity,Category,EmployeeNumber,EmployeeName,Code,Message,SuggestedAction" };
        foreach (var i in report.Issues)
        {
            lines.Add(string.Join(",", new[]
            {
                Csv(i.Severity.ToString()), Csv(i.Category), Csv(i.EmployeeNumber), Csv(i.EmployeeName),
                Csv(i.Code), Csv(i.Message), Csv(i.SuggestedAction)
            }));
        }

        // Rows are joined with the platform line separator, with no trailing newline.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// A null company adds one Error and returns, so no field checks run; otherwise each field is
    /// checked independently and may add its own issue.
    /// </summary>
    private static void ValidateCompany(CompanyPayrollSettings? company, List<PayrollValidationIssueDto> issues)
    {
        if (company is null)
        {
            Add(issues, "Company", null, "", ValidationSeverity.Error, "CO_MISSING",
                "Company setup has not been completed.",
                "Open Setup → Company Setup and save your company and SARS references.");
            return;
        }

        if (string.IsNullOrWhiteSpace(company.CompanyName))
            Add(issues, "Company", null, "", ValidationSeverity.Error, "CO_NAME", "Company name is missing.",
                "Enter the trading name in Company Setup.");

        // A blank PAYE reference is an Error, but one that is present yet not exactly 10 digits
        // after trimming is only a Warning.
        if (string.IsNullOrWhiteSpace(company.PAYEReferenceNumber))
            Add(issues, "Company", null, "", ValidationSeverity.Error, "CO_PAYE", "PAYE reference number is missing.",
                "Enter your 10-digit SARS PAYE reference (starts with 7) in Company Setup.");
        else if (!SaTaxNumber.IsMatch(company.PAYEReferenceNumber.Trim()))
            Add(issues, "Company", null, "", ValidationSeverity.Warning, "CO_PAYE_FMT", "PAYE reference is not 10 digits.",
                "Verify the PAYE reference on your SARS registration letter.");

        // Company bank problems are Warnings here, yet their codes still block bank file export
        // through EftBlockingCodes.
        if (string.IsNullOrWhiteSpace(company.BankAccountNumber))
            Add(issues, "Company Bank", null, "", ValidationSeverity.Warning, "CO_BANK_ACC", "Company debit account number is not set.",
                "Add your business bank account in Company Setup before exporting salary payment files.");

        if (string.IsNullOrWhiteSpace(company.BankBranchCode))
            Add(issues, "Company Bank", null, "", ValidationSeverity.Warning, "CO_BANK_BRANCH", "Company branch code (SA universal branch code) is not set.",
                "Enter the 6-digit branch code in Company Setup.");
        else if (!SaBranchCode.IsMatch(company.BankBranchCode.Trim()))
            Add(issues, "Company Bank", null, "", ValidationSeverity.Warning, "CO_BANK_BRANCH_FMT", "Company branch code must be exactly 6 digits (SA format).",
                "Use the universal branch code from your bank (not SWIFT).");
    }

    /// <summary>
    /// Both checks run independently, so a missing statutory record and a missing tax year give two
    /// Errors; an inactive statutory record is treated the same as none.
    /// </summary>
    private static void ValidateStatutoryAndTax(StatutorySettings? statutory, SarsTaxYear? activeTaxYear, List<PayrollValidationIssueDto> issues)
    {
        if (statutory is null || !statutory.IsActive)
            Add(issues, "Statutory", null, "", ValidationSeverity.Error, "STAT_MISSING", "No active statutory settings (UIF/SDL/PAYE rates).",
                "Open Setup → Statutory Settings and ensure a record is active.");

        if (activeTaxYear is null)
        {
            Add(issues, "SARS Tax", null, "", ValidationSeverity.Error, "TAX_YEAR", "No active SARS tax table for PAYE.",
                "Setup → SARS Tax Tables → Import CSV → Activate Selected year.");
        }
        else if (activeTaxYear.Brackets is null || activeTaxYear.Brackets.Count == 0)
        {
            Add(issues, "SARS Tax", null, "", ValidationSeverity.Error, "TAX_BRACKETS", $"Tax year {activeTaxYear.StartYear}/{activeTaxYear.EndYear} has no brackets.",
                "Add brackets or re-import the SARS CSV for this year.");
        }
    }

    /// <summary>
    /// Returns true only when the account is present and 6–20 digits and the branch is present and
    /// 6 digits. The account is checked first and returns early, so an employee missing both
    /// reports only EMP_BANK_ACC.
    /// </summary>
    private static bool ValidateEmployeeBank(Employee emp, string name, List<PayrollValidationIssueDto> issues)
    {
        var hasAcc = !string.IsNullOrWhiteSpace(emp.BankAccountNumber);
        var hasBranch = !string.IsNullOrWhiteSpace(emp.BankBranchCode);

        if (!hasAcc)
        {
            Add(issues, "Employee Bank", emp, name, ValidationSeverity.Warning, "EMP_BANK_ACC",
                "Bank account number is missing — employee will be skipped on EFT export.",
                "Edit employee → Bank Details → enter account number for salary EFT.");
            return false;
        }

        if (!hasBranch)
        {
            Add(issues, "Employee Bank", emp, name, ValidationSeverity.Warning, "EMP_BANK_BRANCH",
                "Bank branch code is missing — employee will be skipped on EFT export.",
                "Edit employee → Bank Details → enter 6-digit SA universal branch code.");
            return false;
        }

        // The ! operators rely on the whitespace checks above having excluded null.
        var acc = emp.BankAccountNumber!.Trim();
        var branch = emp.BankBranchCode!.Trim();
        // A bad account format adds a warning without returning, so the branch and bank name are
        // still checked and the final return yields false.
        if (!BankAccountDigits.IsMatch(acc))
            Add(issues, "Employee Bank", emp, name, ValidationSeverity.Warning, "EMP_BANK_ACC_FMT",
                "Bank account should be 6–20 digits (no spaces or letters).",
                "Re-enter the account number using digits only.");
        if (!SaBranchCode.IsMatch(branch))
        {
            Add(issues, "Employee Bank", emp, name, ValidationSeverity.Warning, "EMP_BANK_BRANCH_FMT",
                "Branch code must be exactly 6 digits (South African universal branch code).",
                "Confirm branch code with the employee's bank — e.g. FNB 250655, Capitec 470010.");
            return false;
        }

        // Reached only when the branch is valid; the bank name never affects readiness.
        if (string.IsNullOrWhiteSpace(emp.BankName))
            Add(issues, "Employee Bank", emp, name, ValidationSeverity.Warning, "EMP_BANK_NAME", "Bank name not recorded.",
                "Optional but recommended — helps reconcile payment files.");

        // Re-tests the account pattern: an account of "12 345" with branch 123456 has
        // EMP_BANK_ACC_FMT added above and returns false here.
        return BankAccountDigits.IsMatch(acc);
    }

    /// <summary>
    /// Each check is independent; only the salary check is an Error, so it is the only one here
    /// that blocks CanRunPayroll.
    /// </summary>
    private static void ValidateEmployeeSarsAndPayroll(Employee emp, string name, StatutorySettings? statutory, List<PayrollValidationIssueDto> issues)
    {
        if (emp.BasicSalary <= 0)
            Add(issues, "Payroll", emp, name, ValidationSeverity.Error, "EMP_SALARY", "Basic salary is R0.",
                "Set a valid monthly salary before running payroll.");

        // Tax number checks apply only to taxable employees; the else branch re-tests presence so
        // that a blank number produces only EMP_TAX_NO.
        if (emp.IsTaxable && string.IsNullOrWhiteSpace(emp.TaxNumber))
            Add(issues, "SARS", emp, name, ValidationSeverity.Warning, "EMP_TAX_NO", "SARS tax reference number is missing.",
                "Required for IRP5/e@syFile — add 10-digit tax number on employee record.");
        else if (emp.IsTaxable && !string.IsNullOrWhiteSpace(emp.TaxNumber) && !SaTaxNumber.IsMatch(emp.TaxNumber.Trim()))
            Add(issues, "SARS", emp, name, ValidationSeverity.Warning, "EMP_TAX_FMT", "Tax number is not 10 digits.",
                "Verify on the employee's IRP5 or SARS correspondence.");

        // The ID number is checked for every employee, taxable or not.
        if (string.IsNullOrWhiteSpace(emp.IdNumber))
            Add(issues, "SARS", emp, name, ValidationSeverity.Warning, "EMP_ID", "SA ID number is missing.",
                "Recommended for UIF, IRP5 and employee records — 13-digit ID number.");
        else if (!SaIdNumber.IsMatch(emp.IdNumber.Trim()))
            Add(issues, "SARS", emp, name, ValidationSeverity.Warning, "EMP_ID_FMT", "ID number is not 13 digits.",
                "Check the identity document — foreign nationals may use passport elsewhere.");

        if (emp.IsUifApplicable && string.IsNullOrWhiteSpace(emp.UifNumber))
            Add(issues, "UIF", emp, name, ValidationSeverity.Warning, "EMP_UIF", "UIF number not captured.",
                "Optional for payroll calc — register employer at ufiling.labour.gov.za.");

        // A null statutory record counts as ETI disabled.
        if (emp.IsEtiEligible && (statutory is null || !statutory.EtiEnabled))
            Add(issues, "ETI", emp, name, ValidationSeverity.Warning, "EMP_ETI", "Employee marked ETI eligible but ETI is not enabled in Statutory Settings.",
                "Enable ETI in Statutory Settings or untick ETI on the employee.");

        // Info severity, so it shows in the list and CSV without affecting either flag.
        if (string.IsNullOrWhiteSpace(emp.Email))
            Add(issues, "Payslip", emp, name, ValidationSeverity.Info, "EMP_EMAIL", "No email address — batch email payslips will skip this employee.",
                "Add email on employee record if you use Payslips → Batch Email.");
    }

    /// <summary>
    /// Employees with no salary or no weekly hours are skipped before any rate is derived; a zero
    /// salary is already reported as EMP_SALARY.
    /// </summary>
    private static void ValidateEmployeeNmw(Employee emp, string name, StatutorySettings? statutory, List<PayrollValidationIssueDto> issues)
    {
        if (emp.BasicSalary <= 0 || emp.HoursPerWeek <= 0)
            return;

        // The helper decides compliance and supplies the effective rate and the minimum through
        // out parameters; only a true result adds a warning.
        if (!NmwComplianceHelper.IsBelowMinimumWage(emp, statutory, out var rate, out var minimum))
            return;

        // Amounts use N2 formatting under the current culture, giving two decimal places.
        Add(issues, "NMW", emp, name, ValidationSeverity.Warning, "EMP_NMW",
            $"Effective hourly rate R {rate:N2} is below the {NmwComplianceHelper.GetSectorLabel(emp.NmwSector)} minimum of R {minimum:N2}/hr.",
            "Increase basic salary or review hours per week and NMW sector on the employee record.");
    }

    /// <summary>
    /// Company-level issues pass a null employee, which leaves EmployeeNumber and EmployeeName
    /// empty and EmployeeId null, and the name argument is then ignored.
    /// </summary>
    private static void Add(
        List<PayrollValidationIssueDto> issues,
        string category,
        Employee? emp,
        string name,
        ValidationSeverity severity,
        string code,
        string message,
        string action)
    {
        issues.Add(new PayrollValidationIssueDto
        {
            Category = category,
            EmployeeNumber = emp?.EmployeeNumber ?? string.Empty,
            EmployeeName = emp is null ? string.Empty : name,
            EmployeeId = emp?.Id,
            Severity = severity,
            Code = code,
            Message = message,
            SuggestedAction = action
        });
    }

    /// <summary>
    /// Quotes a value only when it contains a comma or quote, doubling inner quotes: He said "hi",
    /// ok becomes "He said ""hi"", ok".
    /// </summary>
    private static string Csv(string value) =>
        value.Contains(',') || value.Contains('"') ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
}
