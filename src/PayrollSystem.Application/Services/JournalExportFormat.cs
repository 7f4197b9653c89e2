/*
 * Lists the journal export layouts: one generic and two named target formats.
 */
namespace PayrollSystem.Application.Services;

public enum JournalExportFormat
{
    Generic,
    Sage,
    Xero
}
