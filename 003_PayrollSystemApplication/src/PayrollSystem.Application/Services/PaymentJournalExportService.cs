using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

public enum JournalExportFormat
{
    Generic,
    Sage,
    Xero
}
