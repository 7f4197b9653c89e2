/*
 * Lists the bank payment file layouts an export can produce.
 */
namespace PayrollSystem.Application.Services;

public enum BankExportFormat
{
    GenericCsv,
    AcbCsv
}
