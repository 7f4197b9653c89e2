/*
 * Issues a staff loan by creating an EmployeeLoan and the recurring EmployeeDeduction that repays
 * it. IssueLoan validates the amounts and asks the caller-supplied getLoanDeductionType for the
 * deduction type. It then builds both records with fresh ids linked through RepaymentDeductionId
 * and hands them together to the caller's persist action, so no storage happens in this class.
 * Failures return a result holding a message and no ids.
 */
using PayrollSystem.Domain.Entities;

namespace PayrollSystem.Application.Services;

public sealed class EmployeeLoanIssueRequest
{
    public Guid EmployeeId { get; init; }
    public decimal PrincipalAmount { get; init; }
    public decimal MonthlyInstalment { get; init; }
    public DateTime IssueDate { get; init; }
    public string? Reference { get; init; }
    public string? Notes { get; init; }
}

public sealed class EmployeeLoanIssueResult
{
    public bool IsSuccess { get; init; }
    public string Message { get; init; } = string.Empty;
    public Guid? LoanId { get; init; }
    public Guid? RepaymentDeductionId { get; init; }

    public static EmployeeLoanIssueResult Ok(Guid loanId, Guid deductionId, string message) =>
        new() { IsSuccess = true, LoanId = loanId, RepaymentDeductionId = deductionId, Message = message };

    public static EmployeeLoanIssueResult Fail(string message) => new() { IsSuccess = false, Message = message };
}

public sealed class EmployeeLoanService
{
    public EmployeeLoanIssueResult IssueLoan(
        EmployeeLoanIssueRequest request,
        Func<Guid, DeductionType?> getLoanDeductionType,
        Action<EmployeeLoan, EmployeeDeduction> persist)
    {
        // The checks run in order and stop at the first failure, so a zero principal reports the
        // principal message even when the instalment is also invalid.
        if (request.PrincipalAmount <= 0)
        {
            return EmployeeLoanIssueResult.Fail("Loan principal must be greater than zero.");
        }

        if (request.MonthlyInstalment <= 0)
        {
            return EmployeeLoanIssueResult.Fail("Monthly instalment must be greater than zero.");
        }

        // The comparison uses the unrounded inputs; e.g. a principal of 1000 with an instalment of
        // 1000 passes, giving a single-instalment loan.
        if (request.MonthlyInstalment > request.PrincipalAmount)
        {
            return EmployeeLoanIssueResult.Fail("Monthly instalment cannot exceed the loan principal.");
        }

        // The lookup runs only after the amount checks pass, and a null type stops issuance before
        // any id is generated or persist is called.
        var loanType = getLoanDeductionType(request.EmployeeId);
        if (loanType is null)
        {
            return EmployeeLoanIssueResult.Fail("Staff Loan Repayment deduction type is not configured.");
        }

        var loanId = Guid.NewGuid();
        var deductionId = Guid.NewGuid();

        // Amounts are rounded to cents away from zero, e.g. 333.335 becomes 333.34.
        // TotalAmountOwing starts at the principal and AmountPaidToDate at zero. The trimmed
        // reference goes into CourtCaseNumber, and a blank reference becomes null.
        var deduction = new EmployeeDeduction
        {
            Id = deductionId,
            EmployeeId = request.EmployeeId,
            DeductionTypeId = loanType.Id,
            Amount = decimal.Round(request.MonthlyInstalment, 2, MidpointRounding.AwayFromZero),
            IsRecurring = true,
            TotalAmountOwing = decimal.Round(request.PrincipalAmount, 2, MidpointRounding.AwayFromZero),
            AmountPaidToDate = 0,
            CourtCaseNumber = string.IsNullOrWhiteSpace(request.Reference) ? null : request.Reference.Trim(),
            CreatedUtc = DateTime.UtcNow
        };

        // The loan copies the already rounded instalment from the deduction so both records agree,
        // and IssueDate drops the time of day. A whitespace-only Reference becomes an empty string
        // here, while the deduction stores null.
        var loan = new EmployeeLoan
        {
            Id = loanId,
            EmployeeId = request.EmployeeId,
            PrincipalAmount = decimal.Round(request.PrincipalAmount, 2, MidpointRounding.AwayFromZero),
            MonthlyInstalment = deduction.Amount,
            IssueDate = request.IssueDate.Date,
            Reference = request.Reference?.Trim(),
            Notes = request.Notes?.Trim(),
            RepaymentDeductionId = deductionId,
            CreatedUtc = DateTime.UtcNow
        };

        // persist receives both objects in one call, and the Ok result is built only after it
        // returns; an exception from it propagates to the caller.
        persist(loan, deduction);
        return EmployeeLoanIssueResult.Ok(loanId, deductionId,
            $"Loan of R {loan.PrincipalAmount:N2} issued — R {loan.MonthlyInstalment:N2}/month repayment schedule created.");
    }
}
