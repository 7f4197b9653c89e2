/*
 * Holds the result of a pre-payroll check: headline counts and run/export flags for a company,
 * plus a list of issues, each tagged with severity, category, code and a suggested action. The
 * counts and flags are stored values set by whoever fills the report and are not derived from
 * Issues.
 */
namespace PayrollSystem.Application.Dtos.Reports;

public sealed class PayrollValidationReportDto
{
    public string? CompanyName { get; set; }

    /// <summary>
    /// Defaults to the UTC time of construction, so a report filled in later still carries its
    /// creation moment.
    /// </summary>
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;

    public int ActiveEmployeeCount { get; set; }

    public int ReadyForEftCount { get; set; }

    public int ErrorCount { get; set; }

    public int WarningCount { get; set; }

    public bool CanRunPayroll { get; set; }

    public bool CanExportBankFile { get; set; }

    public List<PayrollValidationIssueDto> Issues { get; set; } = [];
}

public sealed class PayrollValidationIssueDto
{
    /// <summary>
    /// Nullable, so an issue can be recorded without a specific employee.
    /// </summary>
    public Guid? EmployeeId { get; set; }

    public string EmployeeNumber { get; set; } = string.Empty;

    public string EmployeeName { get; set; } = string.Empty;

    public ValidationSeverity Severity { get; set; }

    public string Category { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string SuggestedAction { get; set; } = string.Empty;
}

public enum ValidationSeverity
{
    Error,
    Warning,
    Info
}
