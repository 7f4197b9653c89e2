/*
 * Shows the app's version, tax-year label, publisher, contact details and a licence notice in a
 * simple dialog. The text is filled when the window loads, and the button closes it.
 */
using PayrollSystem.Presentation;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadContent();
    }

    private void LoadContent()
    {
        // Every value comes from AppInfo, so changing those settings changes this text without
        // touching the window.
        TxtDetails.Text =
            $"Version: {AppInfo.Version}\n" +
            $"Tax year: {AppInfo.TaxYearLabel}\n" +
            $"Publisher: {AppInfo.Publisher}\n{AppInfo.ProductDescription}\n{AppInfo.PriceCaption}\n\n" +
            $"Support: {AppInfo.SupportEmail}\n" +
            $"Sales: {AppInfo.SalesEmail} · {AppInfo.SalesPhone}\n" +
            $"Website: {AppInfo.SupportUrl}";

        TxtLicence.Text = "No licence key is required. Silica Payroll is free to install " +
                          "and use. Recommended for startups and small companies (about 25 employees). " +
                          "Larger payrolls are supported; SQL Express has a 10 GB database limit.";
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
