/*
 * Lets a user replace their password. BtnSave_Click first runs the input checks, then verifies the
 * current password against the stored hash. Only then does it store a hash of the new password,
 * clear MustChangePassword, reset LoginCount and save through the shared context. A failed check
 * writes a message to TxtStatus and leaves the user record unchanged.
 */
using System.Windows;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Application.Security;

namespace PayrollSystem.Presentation.Views
{
    public partial class ChangePasswordDialog : Window
    {
        private readonly PayrollDbContext _db;
        private readonly PayrollUser _user;

        public ChangePasswordDialog(PayrollDbContext db, PayrollUser user)
        {
            _db = db ?? throw new System.ArgumentNullException(nameof(db));
            _user = user ?? throw new System.ArgumentNullException(nameof(user));

            InitializeComponent();

            BtnSave.Click += BtnSave_Click;
            BtnCancel.Click += (_, _) => { Close(); };
            // Focus goes to the current-password box once the window has loaded.
            Loaded += (_, _) => TxtCurrent.Focus();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var current = TxtCurrent.Password ?? string.Empty;
            var newPw = TxtNew.Password ?? string.Empty;
            var confirm = TxtConfirm.Password ?? string.Empty;

            // Validate current password
            if (string.IsNullOrWhiteSpace(current))
            {
                TxtStatus.Text = "Please enter your current password.";
                return;
            }
            if (string.IsNullOrWhiteSpace(newPw))
            {
                TxtStatus.Text = "Please enter a new password.";
                return;
            }
            // At least 6 characters; the checks above reject only all-whitespace input, so spaces
            // inside or around a password are kept as typed.
            if (newPw.Length < 6)
            {
                TxtStatus.Text = "New password must be at least 6 characters.";
                return;
            }
            if (newPw != confirm)
            {
                TxtStatus.Text = "New password and confirmation do not match.";
                return;
            }
            // The hash check runs only after the input checks pass, so a wrong current password is
            // reported only once the new one is acceptable.
            if (!PayrollPasswordHasher.Verify(current, _user.PasswordHash))
            {
                TxtStatus.Text = "Current password is incorrect.";
                return;
            }
            // This is an exact, case-sensitive comparison of the typed texts.
            if (newPw == current)
            {
                TxtStatus.Text = "New password must be different from current password.";
                return;
            }

            // Disabled to block a second click during the save; it is turned back on only if
            // saving throws.
            BtnSave.IsEnabled = false;
            try
            {
                _user.PasswordHash = PayrollPasswordHasher.Hash(newPw);
                _user.MustChangePassword = false;
                _user.LoginCount = 0;
                _db.SaveChanges();
                // Setting DialogResult to true tells the code that opened the dialog with
                // ShowDialog that the change succeeded.
                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                TxtStatus.Text = $"Error: {ex.Message}";
                BtnSave.IsEnabled = true;
            }
        }
    }
}
