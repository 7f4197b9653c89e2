namespace PayrollSystem.Domain.Entities.Tax;

/// <summary>Monthly medical tax credit amounts per tax year (medical scheme MTC).</summary>
public sealed class SarsMedicalTaxCredit
{
    public Guid Id { get; set; }
    /// <summary>
    /// Holds monthly amounts, as do the Mtc defaults on SarsTaxYear.
    /// </summary>
    public Guid SarsTaxYearId { get; set; }
    public decimal MainMemberCredit { get; set; }
    public decimal FirstDependantCredit { get; set; }
    public decimal AdditionalDependantCredit { get; set; }
}
