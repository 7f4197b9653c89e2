/*
 * Edits the company's payroll settings: tax references, default pay day, bank details, payment
 * prefix and journal account codes. LoadSettings fills the form from the newest CompanySettings
 * row by CreatedUtc, or fills default values when no row exists. BtnSave_Click validates the input
 * and updates that same row, or adds a new one. It then saves and writes an audit entry.
 * _existingId links load and save, so saving again updates the row instead of inserting another.
 */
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
        /// <summary>
        /// Null until a row is loaded or first saved; it decides whether Save updates or inserts.
        /// </summary>
        private Guid? _existingId;

        public CompanySetupWindow(PayrollDbContext db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            InitializeComponent();
            Loaded += (_, _) => LoadSettings();
        }

        private void LoadSettings()
        {
            // This is the same "newest by CreatedUtc" rule the audit export uses for the company
            // name.
            var existing = _db.CompanySettings
                .OrderByDescending(c => c.CreatedUtc)
                .FirstOrDefault();

            if (existing is null)
            {
                txtStatus.Text = "No company set up yet — enter details and save.";
                // These defaults only fill the form; nothing is stored until Save.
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
            // A null account type is shown as "Cheque"; SelectComboText falls back to the first
            // item when nothing matches.
            SelectComboText(cmbBankAccountType, existing.BankAccountType ?? "Cheque");
            txtPaymentPrefix.Text = existing.PaymentReferencePrefix ?? "SAL";
            // Journal codes are assigned as stored, with no fallback text.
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
            // Each entry is cast to ComboBoxItem, so the combo must hold ComboBoxItem entries
            // only.
            foreach (System.Windows.Controls.ComboBoxItem item in combo.Items)
            {
                if (string.Equals(item.Content?.ToString(), text, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // No item matched case-insensitively, so the first item is selected.
            combo.SelectedIndex = 0;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCompanyName.Text))
            {
                ShowWarning("Please enter the company name.");
                return;
            }

            // Only the range 1 to 31 is checked, not the month length: "0", "32" and "abc" are
            // rejected, while 31 is accepted.
            if (!int.TryParse(txtDefaultPayDay.Text, out var payDay) || payDay < 1 || payDay > 31)
            {
                ShowWarning("Default pay day must be a day of the month from 1 to 31.");
                return;
            }

            // The row is fetched again by id; if it no longer exists, the null result leads to a
            // new row being added.
            var settings = _existingId.HasValue
                ? _db.CompanySettings.FirstOrDefault(c => c.Id == _existingId.Value)
                : null;
            if (settings is null)
            {
                settings = new CompanyPayrollSettings { Id = Guid.NewGuid() };
                _db.CompanySettings.Add(settings);
            }

            // Optional text fields go through NullIfEmpty and are stored as null when blank, while
            // journal codes are stored trimmed and may be empty strings.
            settings.CompanyName = txtCompanyName.Text.Trim();
            settings.PAYEReferenceNumber = NullIfEmpty(txtPayeReference.Text);
            settings.UIFReferenceNumber = NullIfEmpty(txtUifReference.Text);
            settings.SDLReferenceNumber = NullIfEmpty(txtSdlReference.Text);
            settings.DefaultPayDay = payDay;
            settings.BankName = NullIfEmpty(txtBankName.Text);
            settings.BankAccountNumber = NullIfEmpty(txtBankAccount.Text);
            settings.BankBranchCode = NullIfEmpty(txtBankBranch.Text);
            // Stores the selected item's text, or null when nothing is selected.
            settings.BankAccountType = (cmbBankAccountType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
            settings.PaymentReferencePrefix = NullIfEmpty(txtPaymentPrefix.Text);
            settings.JournalSalariesAccount = txtJournalSalaries.Text.Trim();
            settings.JournalPayeAccount = txtJournalPaye.Text.Trim();
            settings.JournalUifAccount = txtJournalUif.Text.Trim();
            settings.JournalSdlAccount = txtJournalSdl.Text.Trim();
            settings.JournalBankAccount = txtJournalBank.Text.Trim();
            settings.JournalEmployerUifAccount = txtJournalErUif.Text.Trim();
            settings.JournalEmployerSdlAccount = txtJournalErSdl.Text.Trim();

            try
            {
                _db.SaveChanges();
                // Once a save succeeds, later saves update this row.
                _existingId = settings.Id;
                // Runs only after a successful save and uses the same context; Log swallows its
                // own failures, so the status still says saved.
                AuditTrailWindow.Log(_db, "Setup", "Save Company Setup", "Company Setup",
                    $"Company '{settings.CompanyName}' saved");
                txtStatus.Text = "Company details saved.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save company details.\n\n" + ex.Message, "Company Setup",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Whitespace-only input becomes null; any other input is trimmed.
        /// </summary>
        private static string? NullIfEmpty(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        private static void ShowWarning(string msg) =>
            MessageBox.Show(msg, "Company Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
