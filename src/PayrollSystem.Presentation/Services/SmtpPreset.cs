/*
 * Holds a fixed, ordered catalogue of SMTP connection settings, each with setup guidance text,
 * plus a lookup from a host name back to its catalogue entry. The first entry is a placeholder and
 * the last a manual entry, and both leave the host empty. MatchHost uses that empty host to skip
 * them, so a typed host is only ever matched against a real server name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PayrollSystem.Presentation.Services;

/// <summary>Common SMTP server settings for setup guidance.</summary>
public sealed class SmtpPreset
{
    /// <summary>
    /// Display label for the preset; the placeholder entry puts its prompt text here.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to empty, and an empty host is what stops an entry from ever being returned by
    /// MatchHost.
    /// </summary>
    public string Host { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 587, so entries that set no port, such as the placeholder, still carry 587.
    /// </summary>
    public int Port { get; init; } = 587;
    /// <summary>
    /// Defaults to true, so every entry in the catalogue ends up with SSL enabled unless it sets
    /// the flag itself.
    /// </summary>
    public bool EnableSsl { get; init; } = true;
    /// <summary>
    /// Guidance text for the user, with lines separated by newline characters.
    /// </summary>
    public string SetupNotes { get; init; } = string.Empty;

    /// <summary>
    /// Built once per process; the order matters because MatchHost returns the earliest matching
    /// entry.
    /// </summary>
    public static IReadOnlyList<SmtpPreset> All { get; } = new List<SmtpPreset>
    {
        new()
        {
            // Sets only a name and notes, so Host stays empty while Port and EnableSsl fall back
            // to 587 and true.
            Name = "— Select a provider preset —",
            SetupNotes = "Choose a preset to fill SMTP host and port. You still enter your email address and password.",
        },
        new()
        {
            Name = "Gmail",
            Host = "smtp.gmail.com",
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Username: your full Gmail address (e.g. payroll@yourcompany@gmail.com).\n" +
                "Password: Google App Password — not your normal Gmail password.\n" +
                "Create one at: Google Account → Security → 2-Step Verification → App passwords.\n" +
                "Thunderbird/Outlook users: use these same Gmail SMTP settings here.",
        },
        new()
        {
            Name = "Google Workspace",
            Host = "smtp.gmail.com",
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Username: your full Workspace email address.\n" +
                "Password: App password if 2FA is on, or your account password if allowed by admin.\n" +
                "Admin may need to enable SMTP relay or less secure app access for your domain.",
        },
        new()
        {
            Name = "Microsoft 365 / Outlook.com",
            Host = "smtp.office365.com",
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Username: your full Microsoft email (e.g. payroll@yourcompany.co.za).\n" +
                "Password: your Microsoft account password or app password.\n" +
                "Microsoft 365 business: IT admin may need to enable SMTP AUTH for the mailbox.\n" +
                "Personal Outlook.com/Hotmail: use smtp-mail.outlook.com if office365 fails.",
        },
        new()
        {
            Name = "Outlook.com / Hotmail (personal)",
            Host = "smtp-mail.outlook.com",
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Username: your @outlook.com, @hotmail.com, or @live.com address.\n" +
                "Password: your Microsoft account password.\n" +
                "If sending fails, create a Microsoft app password in account security settings.",
        },
        new()
        {
            Name = "Yahoo Mail",
            Host = "smtp.mail.yahoo.com",
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Username: your full Yahoo email address.\n" +
                "Password: Yahoo App Password — generate under Yahoo Account Security → App passwords.",
        },
        new()
        {
            Name = "Zoho Mail",
            Host = "smtp.zoho.com",
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Username: your full Zoho email address.\n" +
                "Password: your Zoho account password or application-specific password.",
        },
        new()
        {
            Name = "iCloud Mail",
            Host = "smtp.mail.me.com",
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Username: your full iCloud email address.\n" +
                "Password: Apple app-specific password from appleid.apple.com.",
        },
        new()
        {
            Name = "Afrihost / generic ISP",
            Host = "mail.yourdomain.co.za",
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Replace host with the SMTP server from your ISP or hosting provider.\n" +
                "Common ports: 587 (STARTTLS) or 465 (SSL). Ask your host for outgoing mail settings.\n" +
                "Username is usually your full email address.",
        },
        new()
        {
            Name = "Custom (enter manually)",
            Host = string.Empty,
            Port = 587,
            EnableSsl = true,
            SetupNotes =
                "Enter SMTP host, port, username, and password from your email provider or IT department.\n" +
                "Desktop clients (Thunderbird, Outlook) use the same SMTP details — open their account settings to copy the outgoing server.",
        },
    };

    /// <summary>
    /// Returns null for null, empty or whitespace input, and also when no catalogue host matches.
    /// </summary>
    public static SmtpPreset? MatchHost(string? host)
    {
        // Returning early here also keeps the Trim call below from running on a null string.
        if (string.IsNullOrWhiteSpace(host))
            return null;

        // Compares the trimmed input ordinally while ignoring case, and skips entries with a blank
        // host. For example, " SMTP.Gmail.com " matches both the Gmail and Google Workspace
        // entries, but the Gmail entry is returned because it comes first in the list.
        return All.FirstOrDefault(p =>
            !string.IsNullOrWhiteSpace(p.Host) &&
            string.Equals(p.Host, host.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
