/*
 * Builds an advisory message only when the active employee count exceeds the limit. A non-positive
 * override falls back to 25, and any count at or below the limit gives an empty string.
 */
namespace PayrollSystem.Application.Services;

public static class LicenceRecommendation
{
    public const int RecommendedMaxEmployees = 25;

    public static string BuildEmployeeCountMessage(int activeEmployeeCount, int recommendedMax = 0)
    {
        var max = recommendedMax > 0 ? recommendedMax : RecommendedMaxEmployees;
        if (activeEmployeeCount <= max)
        {
            return string.Empty;
        }

        return $"You have {activeEmployeeCount} active employees. " +
               $"Silica Payroll is intended for startups and small companies (recommended up to {max} employees). " +
               "Larger payrolls are supported, but consider SQL Server Standard and regular database maintenance for best performance.";
    }
}
