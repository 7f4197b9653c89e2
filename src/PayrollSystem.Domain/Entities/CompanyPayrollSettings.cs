namespace PayrollSystem.Domain.Entities;

/// <summary>
/// Singleton settings row for the business using this payroll.
/// PAYE, UIF, SDL registration numbers required for EMP201, EMP501, IRP5/IT3(a).
/// </summary>
public sealed class CompanyPayrollSettings
{
    public Guid Id { get; set; }
    /// <summary>
    /// A blank name is reported as an error, which blocks the payroll run.
    /// </summary>
    public string CompanyName { get; set; } = string.Empty;

    // SARS registration numbers
    /// <summary>Employer's PAYE reference number.</summary>
    public string? PAYEReferenceNumber { get; set; }
    /// <summary>UIF reference number.</summary>
    public string? UIFReferenceNumber { get; set; }
    /// <summary>SDL reference number (from SARS).</summary>
    public string? SDLReferenceNumber { get; set; }
    /// <summary>COIDA (Compensation Fund) registration number.</summary>
    public string? CoidaRegistrationNumber { get; set; }

    /// <summary>Is the company registered for PAYE with SARS?</summary>
    public bool IsSarsRegistered { get; set; }
    /// <summary>Is the company registered for UIF?</summary>
    public bool IsUifRegistered { get; set; }
    /// <summary>Is the company registered for SDL?</summary>
    public bool IsSdlRegistered { get; set; }
    /// <summary>Is the company registered with the Compensation Fund (COIDA)?</summary>
    public bool IsCoidaRegistered { get; set; }

    // bank details for EFT payments
    public string? BankName { get; set; }
    /// <summary>
    /// A blank value blocks the bank file export.
    /// </summary>
    public string? BankAccountNumber { get; set; }
    /// <summary>
    /// Must be exactly 6 digits after trimming, or the bank file export stays blocked.
    /// </summary>
    public string? BankBranchCode { get; set; }
    public string? BankAccountType { get; set; }
    /// <summary>User code assigned by the bank.</summary>
    public string? BankUserCode { get; set; }

    /// <summary>Payment reference prefix (e.g. "PAY-" for payroll payments).</summary>
    public string? PaymentReferencePrefix { get; set; }

    // statutory rates (set here or in StatutorySettings)
    public decimal UifEmployeePercentage { get; set; } = 1.00m;
    public decimal UifEmployerPercentage { get; set; } = 1.00m;
    /// <summary>SDL rate.</summary>
    public decimal SdlPercentage { get; set; } = 1.00m;

    /// <summary>Default pay day of month.</summary>
    public int DefaultPayDay { get; set; } = 25;

    // GL account codes for accounting journal export
    public string JournalSalariesAccount { get; set; } = "6100";
    /// <summary>
    /// Account codes used by default unless a row stores its own.
    /// </summary>
    public string JournalPayeAccount { get; set; } = "2201";
    public string JournalUifAccount { get; set; } = "2202";
    public string JournalSdlAccount { get; set; } = "2203";
    public string JournalBankAccount { get; set; } = "1100";
    public string JournalEmployerUifAccount { get; set; } = "6101";
    public string JournalEmployerSdlAccount { get; set; } = "6102";

    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
