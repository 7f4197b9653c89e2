/*
 * Lists payroll user accounts and lets an operator add and edit users, reset passwords and switch
 * accounts between active and inactive. Every change goes through the PayrollDbContext passed in.
 * The add/edit dialog gets that same context and the current username. The reset and toggle
 * handlers change the entity, save, write an audit entry through AuditTrailWindow.Log and reload
 * the grid. LoadUsers maps entities into UserRow objects holding display text, so handlers fetch
 * the entity again by Id before changing it.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Application.Security;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Presentation.Views;

public partial class UserManagementWindow : Window
{
    private readonly PayrollDbContext _db;
    private readonly string _currentUsername;

    public UserManagementWindow(PayrollDbContext db, string currentUsername)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _currentUsername = currentUsername;
        InitializeComponent();

        BtnAddUser.Click += BtnAddUser_Click;
        BtnEditUser.Click += BtnEditUser_Click;
        BtnResetPassword.Click += BtnResetPassword_Click;
        BtnToggleActive.Click += BtnToggleActive_Click;
        BtnClose.Click += (_, _) => Close();
        // Double-clicking the grid goes to the edit handler, which prompts if no row is selected.
        DgUsers.MouseDoubleClick += (_, _) => BtnEditUser_Click(this, new RoutedEventArgs());

        // Loading waits for the Loaded event, after InitializeComponent has created DgUsers and
        // TxtStatus.
        Loaded += (_, _) => LoadUsers();
    }

    private void LoadUsers()
    {
        // The first ToList runs the ordered query, so the formatting below, including the
        // local-time conversion, happens in memory. A null LastLoginUtc shows as "Never", and the
        // booleans become "Yes" or "No".
        var users = _db.PayrollUsers.OrderBy(u => u.Username).ToList()
            .Select(u => new UserRow
            {
                Id = u.Id,
                Username = u.Username,
                FullName = u.FullName,
                Role = u.Role,
                IsActive = u.IsActive ? "Yes" : "No",
                LoginCount = u.LoginCount,
                LastLogin = u.LastLoginUtc.HasValue
                    ? u.LastLoginUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                    : "Never",
                MustChangePassword = u.MustChangePassword ? "Yes" : "No"
            }).ToList();
        DgUsers.ItemsSource = users;
        TxtStatus.Text = $"{users.Count} user(s) loaded.";
    }

    private void BtnAddUser_Click(object sender, RoutedEventArgs e)
    {
        // A null id opens the dialog for a new user. The grid reloads only when the dialog returns
        // true.
        var dialog = new AddEditUserDialog(_db, null, _currentUsername) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            LoadUsers();
        }
    }

    private void BtnEditUser_Click(object sender, RoutedEventArgs e)
    {
        if (DgUsers.SelectedItem is not UserRow row)
        {
            MessageBox.Show("Please select a user to edit.", "User Management", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new AddEditUserDialog(_db, row.Id, _currentUsername) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            LoadUsers();
        }
    }

    private void BtnResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (DgUsers.SelectedItem is not UserRow row)
        {
            MessageBox.Show("Please select a user to reset.", "User Management", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"Reset password for '{row.Username}' to a new temporary password?\n\nThey will be required to change it on next login.", "Reset Password", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // The row is only a snapshot, so the entity is looked up by Id. If the user no longer
        // exists, the handler ends without a message.
        var user = _db.PayrollUsers.FirstOrDefault(u => u.Id == row.Id);
        if (user == null) return;

        // Ten characters drawn from a 56-character set that leaves out look-alikes such as I, O,
        // l, o, 0 and 1, so the password can be read out and typed by hand.
        var temporaryPassword = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789", 10);
        // Only the hash is stored. The plain temporary password lives just in this method and the
        // message box at the end.
        user.PasswordHash = PayrollPasswordHasher.Hash(temporaryPassword);
        user.MustChangePassword = true;
        user.LoginCount = 0;
        _db.SaveChanges();

        // The audit entry follows the save, so if SaveChanges throws, nothing is logged.
        AuditTrailWindow.Log(_db, "Security", "Reset Password", _currentUsername, $"Password reset for user '{row.Username}'");
        LoadUsers();
        TxtStatus.Text = $"Password reset for '{row.Username}'.";
        // This is the one place the temporary password is shown. It is not stored in readable
        // form, so a lost one needs another reset.
        MessageBox.Show($"Temporary password for '{row.Username}':\n\n{temporaryPassword}\n\nGive it to the user; they must change it at the next login.", "Reset Password", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnToggleActive_Click(object sender, RoutedEventArgs e)
    {
        if (DgUsers.SelectedItem is not UserRow row)
        {
            MessageBox.Show("Please select a user.", "User Management", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The match is by username and blocks toggling one's own account in either direction, not
        // only deactivating it.
        if (row.Username == _currentUsername)
        {
            MessageBox.Show("You cannot deactivate your own account.", "User Management", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var user = _db.PayrollUsers.FirstOrDefault(u => u.Id == row.Id);
        if (user == null) return;

        // The flip is based on the entity's stored value, not the row's "Yes"/"No" text.
        user.IsActive = !user.IsActive;
        _db.SaveChanges();
        AuditTrailWindow.Log(_db, "Security", user.IsActive ? "Activate User" : "Deactivate User", _currentUsername, $"User '{row.Username}' {(user.IsActive ? "activated" : "deactivated")}");
        LoadUsers();
        TxtStatus.Text = $"User '{row.Username}' {(user.IsActive ? "activated" : "deactivated")}.";
    }

    /// <summary>
    /// Display-only projection bound to the grid. IsActive, LastLogin and MustChangePassword
    /// already hold formatted text.
    /// </summary>
    private sealed class UserRow
    {
        public Guid Id { get; init; }
        public string Username { get; init; } = string.Empty;
        public string FullName { get; init; } = string.Empty;
        public string Role { get; init; } = string.Empty;
        public string IsActive { get; init; } = string.Empty;
        public int LoginCount { get; init; }
        public string LastLogin { get; init; } = string.Empty;
        public string MustChangePassword { get; init; } = string.Empty;
    }
}
