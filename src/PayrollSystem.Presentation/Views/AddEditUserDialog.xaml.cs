/*
 * Creates a new payroll user or edits an existing one through a shared EF Core context. The
 * constructor fills the role list and wires the buttons, and LoadData, run on Loaded, chooses add
 * or edit mode from whether an id was given and prefills the fields when editing. Saving validates
 * the input, hashes any password, stages the user change and an audit entry on the same context,
 * and commits both with one SaveChanges, setting DialogResult true only on success.
 */
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Application.Security;
using PayrollSystem.Domain.Entities;
using System;
using System.Linq;
using System.Windows;

namespace PayrollSystem.Presentation.Views
{
    public partial class AddEditUserDialog : Window
    {
        private readonly PayrollDbContext _db;
        /// <summary>
        /// Null means add mode; a value names the user being edited.
        /// </summary>
        private readonly Guid? _editingUserId;
        /// <summary>
        /// Recorded as the actor in every audit entry this dialog writes.
        /// </summary>
        private readonly string _currentUsername;

        public AddEditUserDialog(PayrollDbContext db, Guid? editingUserId, string currentUsername)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _editingUserId = editingUserId;
            _currentUsername = currentUsername;

            InitializeComponent();

            // Roles are plain strings that are stored as-is on the user, so LoadData can reselect
            // them by value.
            CmbRole.Items.Add("Administrator");
            CmbRole.Items.Add("PayrollClerk");
            CmbRole.Items.Add("ViewOnly");
            // Index 1 makes PayrollClerk the default role for new users.
            CmbRole.SelectedIndex = 1;

            BtnSave.Click += BtnSave_Click;
            BtnCancel.Click += (_, _) => Close();

            Loaded += (_, _) => LoadData();
        }

        private void LoadData()
        {
            if (!_editingUserId.HasValue)
            {
                TxtTitle.Text = "Add User";
                LblPassword.Text = "Password:";
                ChkMustChange.IsChecked = true;
                return;
            }

            var user = _db.PayrollUsers.FirstOrDefault(u => u.Id == _editingUserId.Value);
            // If the user no longer exists, the dialog closes without setting DialogResult.
            if (user is null)
            {
                Close();
                return;
            }

            TxtTitle.Text = "Edit User";
            TxtFullName.Text = user.FullName;
            TxtUsername.Text = user.Username;
            // Username is fixed when editing, which is why the duplicate check in BtnSave_Click
            // runs only on add.
            TxtUsername.IsEnabled = false;
            LblPassword.Text = "New Password:";
            CmbRole.SelectedItem = user.Role;
            ChkIsActive.IsChecked = user.IsActive;
            ChkMustChange.IsChecked = user.MustChangePassword;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var fullName = (TxtFullName.Text ?? string.Empty).Trim();
            var username = (TxtUsername.Text ?? string.Empty).Trim();
            // The password is not trimmed, so leading and trailing spaces count toward its length.
            var password = TxtPassword.Password ?? string.Empty;
            var role = CmbRole.SelectedItem as string ?? string.Empty;

            if (string.IsNullOrWhiteSpace(fullName)) { TxtStatus.Text = "Full name is required."; return; }
            if (string.IsNullOrWhiteSpace(username)) { TxtStatus.Text = "Username is required."; return; }
            if (string.IsNullOrWhiteSpace(role)) { TxtStatus.Text = "Please select a role."; return; }

            // For example, editing with a blank password passes and keeps the old hash, while
            // adding with a blank password stops here.
            if (!_editingUserId.HasValue && string.IsNullOrWhiteSpace(password))
            { TxtStatus.Text = "Password is required for new users."; return; }

            // "abc" is rejected here, while "abcdef" passes.
            if (!string.IsNullOrWhiteSpace(password) && password.Length < 6)
            { TxtStatus.Text = "Password must be at least 6 characters."; return; }

            // Blocks a second click from starting another save; each failure path turns it back
            // on.
            BtnSave.IsEnabled = false;
            try
            {
                if (!_editingUserId.HasValue)
                {
                    if (_db.PayrollUsers.Any(u => u.Username == username))
                    { TxtStatus.Text = $"Username '{username}' already exists."; BtnSave.IsEnabled = true; return; }

                    _db.PayrollUsers.Add(new PayrollUser
                    {
                        Id = Guid.NewGuid(),
                        Username = username,
                        PasswordHash = PayrollPasswordHasher.Hash(password),
                        FullName = fullName,
                        Role = role,
                        IsActive = ChkIsActive.IsChecked == true,
                        MustChangePassword = ChkMustChange.IsChecked == true,
                        LoginCount = 0,
                        CreatedUtc = DateTime.UtcNow
                    });
                    // The audit entry is staged on the same context, so it is committed together
                    // with the user.
                    AuditTrailWindow.Log(_db, "Security", "Add User", _currentUsername,
                        $"Created user '{username}' with role '{role}'");
                }
                else
                {
                    // First throws if the user was removed after loading, and the catch shows that
                    // error.
                    var user = _db.PayrollUsers.First(u => u.Id == _editingUserId.Value);
                    user.FullName = fullName;
                    user.Role = role;
                    user.IsActive = ChkIsActive.IsChecked == true;
                    user.MustChangePassword = ChkMustChange.IsChecked == true;
                    // A blank password leaves the stored hash unchanged.
                    if (!string.IsNullOrWhiteSpace(password))
                        user.PasswordHash = PayrollPasswordHasher.Hash(password);
                    AuditTrailWindow.Log(_db, "Security", "Edit User", _currentUsername,
                        $"Edited user '{user.Username}' — role: '{role}'");
                }

                // Writes the user change and its audit entry in a single call.
                _db.SaveChanges();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The failed user and audit entry must not stay tracked (and be added again on the next Save)
                _db.ChangeTracker.Clear();
                TxtStatus.Text = $"Error: {ex.Message}";
                BtnSave.IsEnabled = true;
            }
        }
    }
}
