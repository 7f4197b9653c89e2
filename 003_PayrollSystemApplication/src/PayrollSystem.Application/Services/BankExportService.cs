using PayrollSystem.Domain.Entities;
using PayrollSystem.Domain.Enums;

namespace PayrollSystem.Application.Services;

public enum BankExportFormat
{
    GenericCsv,
    AcbCsv
}
