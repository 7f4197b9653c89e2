using System;
using System.Linq;
using System.Windows;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Presentation.Views
{
    public partial class CompanySetupWindow : Window
    {
        private readonly PayrollDbContext _db;
        private Guid? _existingId;

        public CompanySetupWindow(PayrollDbContext db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            InitializeComponent();
            Loaded += (_, _) => LoadSettings();
        }

        private void LoadSettings()
        {
            var existing = _db.CompanySettings
                .OrderByDescending(c => c.CreatedUtc)
                .FirstOrDefault();

            if (existing is null)
            {
                txtStatus.Text = "No company set up yet — enter details and save.";
                txtDefaultPayDay.Text = "25";
                txtPaymentPrefix.Text = "SAL";
                txtJournalSalaries.Text = "6100";
                txtJournalPaye.Text = "2201";
                txtJournalUif.Text = "2202";
                txtJournalSdl.Text = "2203";
                txtJournalBank.Text = "1100";
                txtJournalErUif.Text = "6101";
                txtJournalErSdl.Text = "6102";
                return;
            }

            _existingId = existing.Id;
            txtCompanyName.Text = existing.CompanyName ?? string.Empty;
            txtPayeReference.Text = existing.PAYEReferenceNumber ?? string.Empty;
            txtUifReference.Text = existing.UIFReferenceNumber ?? string.Empty;
            txtSdlReference.Text = existing.SDLReferenceNumber ?? string.Empty;
            txtDefaultPayDay.Text = existing.DefaultPayDay.ToString();
            txtBankName.Text = existing.BankName ?? string.Empty;
            txtBankAccount.Text = existing.BankAccountNumber ?? string.Empty;
            txtBankBranch.Text = existing.BankBranchCode ?? string.Empty;
            SelectComboText(cmbBankAccountType, existing.BankAccountType ?? "Cheque");
            txtPaymentPrefix.Text = existing.PaymentReferencePrefix ?? "SAL";
            txtJournalSalaries.Text = existing.JournalSalariesAccount;
            txtJournalPaye.Text = existing.JournalPayeAccount;
            txtJournalUif.Text = existing.JournalUifAccount;
            txtJournalSdl.Text = existing.JournalSdlAccount;
            txtJournalBank.Text = existing.JournalBankAccount;
            txtJournalErUif.Text = existing.JournalEmployerUifAccount;
            txtJournalErSdl.Text = existing.JournalEmployerSdlAccount;
            txtStatus.Text = $"Loaded — last saved {existing.CreatedUtc:yyyy-MM-dd HH:mm}.";
        }

        private static void SelectComboText(System.Windows.Controls.ComboBox combo, string text)
        {
            foreach (System.Windows.Controls.ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Content?.ToString(), text, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private static string? NullIfEmpty(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        private static void ShowWarning(string msg) =>
            MessageBox.Show(msg, "Company Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
