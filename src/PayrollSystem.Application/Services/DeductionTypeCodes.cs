namespace PayrollSystem.Application.Services;

/// <summary>SA statutory deduction type codes that are calculated automatically.</summary>
public static class DeductionTypeCodes
{
    public const string Paye = "PAYE";
    public const string UifEmployee = "UIF_EMP";
    public const string UifEmployer = "UIF_ER";
    public const string Sdl = "SDL";

    /// <summary>
    /// The comparison is exact and case-sensitive, so "paye" is not treated as auto-calculated.
    /// </summary>
    public static bool IsAutoCalculated(string code) =>
        code == Paye || code == UifEmployee || code == UifEmployer || code == Sdl;
}
