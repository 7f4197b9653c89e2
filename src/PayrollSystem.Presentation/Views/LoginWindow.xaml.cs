/*
 * A modal login that checks the entered credentials against active PayrollUsers. It records the
 * login, then applies a forced-password-change policy before accepting the user. Enter in the
 * username box moves focus to the password box; Enter there or the button runs AttemptLogin. On
 * success it sets LoggedInUser and DialogResult true, so the caller reads LoggedInUser after
 * ShowDialog returns. The context tracks the loaded user, so changes to the user are written with
 * SaveChanges.
 */
using PayrollSystem.Infrastructure.Persistence;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PayrollSystem.Presentation.Views;

public partial class LoginWindow : Window
{
    private readonly PayrollDbContext _db;

    /// <summary>
    /// Returns the authenticated user after successful login,
    /// or null if login was cancelled.
    /// </summary>
    public PayrollSystem.Domain.Entities.PayrollUser? LoggedInUser
    {
        get; private set;
    }

    public LoginWindow(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));

        InitializeComponent();

        BtnLogin.Click += BtnLogin_Click;

        // Enter in the username box only moves focus; it never submits, so the password is always
        // entered before an attempt.
        TxtUsername.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                TxtPassword.Focus();
        };

        TxtPassword.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                AttemptLogin();
        };

        Loaded += (_, _) => TxtUsername.Focus();
    }

    private void BtnLogin_Click(
        object sender, RoutedEventArgs e)
    {
        AttemptLogin();
    }

    private void AttemptLogin()
    {
        // Only the username is trimmed. Spaces in the password are kept as typed.
        var username = (TxtUsername.Text ?? string.Empty).Trim();
        var password = TxtPassword.Password ?? string.Empty;

        // Validate inputs
        if (string.IsNullOrWhiteSpace(username))
        {
            TxtStatus.Text = "Please enter your username.";
            return;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            TxtStatus.Text = "Please enter your password.";
            return;
        }

        // The button stays disabled during the attempt, and every failure path below turns it back
        // on.
        BtnLogin.IsEnabled = false;
        TxtStatus.Text = "Authenticating...";

        try
        {
            // Find active user by username
            var user = _db.PayrollUsers
                .FirstOrDefault(u =>
                    u.Username == username &&
                    u.IsActive);

            // An unknown username and an inactive account get the same message as a wrong
            // password.
            if (user == null)
            {
                TxtStatus.Text =
                    "Invalid username or password.";
                BtnLogin.IsEnabled = true;
                TxtPassword.Clear();
                TxtPassword.Focus();
                return;
            }

            if (!Application.Security
                .PayrollPasswordHasher.Verify(
                    password,
                    user.PasswordHash))
            {
                TxtStatus.Text =
                    "Invalid username or password.";
                BtnLogin.IsEnabled = true;
                TxtPassword.Clear();
                TxtPassword.Focus();
                return;
            }

            // Capture last login BEFORE updating it
            var previousLogin = user.LastLoginUtc;

            // Auto-upgrade hash if needed
            if (Application.Security.PayrollPasswordHasher
                .NeedsUpgrade(user.PasswordHash))
            {
                // The plain password is only available during login, so the stored hash is
                // upgraded here. The SaveChanges below writes it.
                user.PasswordHash = Application
                    .Security.PayrollPasswordHasher
                    .Hash(password);
            }

            // Record login
            user.LoginCount++;
            user.LastLoginUtc = DateTime.UtcNow;
            // One SaveChanges writes the hash upgrade, count and timestamp together, before the
            // policy check. The login is therefore counted even if the user then declines to
            // change the password.
            _db.SaveChanges();

            // Check expiry policy
            bool forceChange = user.MustChangePassword;

            // MustChangePassword always forces a change. Otherwise, ViewOnly users are forced once
            // the updated count passes 3: a user whose count was 3 becomes 4 and is forced. Other
            // roles are forced when their previous login was over 90 days ago. A first-ever login
            // has no previous login and is never forced by age.
            if (!forceChange)
            {
                if (user.Role == "ViewOnly")
                {
                    // ViewOnly: 3 logins then forced change
                    forceChange = user.LoginCount > 3;
                }
                else if (previousLogin.HasValue)
                {
                    // Check 90-day expiry for non-ViewOnly
                    var daysSinceLogin =
                        (DateTime.UtcNow
                            - previousLogin.Value).TotalDays;
                    forceChange = daysSinceLogin > 90;
                }
            }

            if (forceChange)
            {
                var changeResult = new ChangePasswordDialog(
                    _db, user)
                {
                    Owner = this
                };

                var pwChanged = changeResult
                    .ShowDialog() == true;

                if (!pwChanged)
                {
                    // The last login is already saved: keep the change forced at the next login
                    user.MustChangePassword = true;
                    _db.SaveChanges();
                    // Declining leaves LoggedInUser null and the window open, so the user can try
                    // again.
                    BtnLogin.IsEnabled = true;
                    TxtStatus.Text =
                        "You must change your password "
                        + "to continue.";
                    return;
                }
            }
            else
            {
                // Show advisory warnings
                if (user.Role == "ViewOnly"
                    && user.LoginCount <= 3)
                {
                    // The count has already been incremented. A count of 1 shows "2 remaining",
                    // and a count of 3 gives 0, so no message appears.
                    var remaining =
                        3 - user.LoginCount;
                    if (remaining > 0)
                    {
                        MessageBox.Show(
                            $"Please note: you have "
                            + $"{remaining} login(s) "
                            + $"remaining before you "
                            + $"are required to change "
                            + $"your password.",
                            "Password Change Reminder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                else if (user.Role != "ViewOnly"
                    && previousLogin.HasValue)
                {
                    var daysSinceLogin =
                        (DateTime.UtcNow
                            - previousLogin.Value).TotalDays;
                    // The cast truncates, so 80.7 days gives 90 - 80 = 10 and the reminder shows.
                    // The warning covers 1 to 14 days left.
                    var daysUntilExpiry =
                        90 - (int)daysSinceLogin;

                    if (daysUntilExpiry <= 14
                        && daysUntilExpiry > 0)
                    {
                        MessageBox.Show(
                            $"Your password will expire "
                            + $"in {daysUntilExpiry} "
                            + $"day(s).\n\n"
                            + $"Please change it soon.",
                            "Password Expiry Reminder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
            }

            // Login successful
            LoggedInUser = user;
            // Setting DialogResult ends ShowDialog with true, which is how the caller knows
            // LoggedInUser is set.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any exception, including a failed SaveChanges, is shown in the status line. The
            // window stays open with the button re-enabled.
            TxtStatus.Text =
                "Login error: " + ex.Message;
            BtnLogin.IsEnabled = true;
        }
    }
}
