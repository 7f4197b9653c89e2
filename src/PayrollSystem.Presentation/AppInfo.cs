namespace PayrollSystem.Presentation;

/// <summary>Product name and the texts shown in About, window titles and exports.</summary>
public static class AppInfo
{
    public const string ProductName = "Silica Payroll";

    public const string ProductDescription =
        "Payroll for small South African employers and households: PAYE, UIF, SDL, ETI, payslips, " +
        "EMP201, EMP501 and IRP5 certificates.";

    /// <summary>
    /// Fixed text, not derived from the active tax year in the database.
    /// </summary>
    public const string TaxYearLabel = "2025/2026";

    public const string PriceCaption = "Free to install and use.";

    /// <summary>
    /// The publisher shown is the product name itself.
    /// </summary>
    public const string Publisher = ProductName;

    // No support or sales contact is published with this build.
    public const string SupportEmail = "not published";
    public const string SalesEmail = "not published";
    public const string SalesPhone = "not published";
    public const string SupportUrl = "not published";

    /// <summary>
    /// Only Major.Minor.Build. "1.0.0" when the assembly carries no version.
    /// </summary>
    public static string Version =>
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
