/*
 * Keeps the "Smtp" section of the appsettings.json next to the executable in step with an
 * SmtpSettings object. ReadSmtp and SaveSmtp both start from LoadRoot, which gives an empty JSON
 * object when the file is missing or parses to null. Reading therefore works before the file
 * exists. SaveSmtp reloads the whole document and replaces only the Smtp node, so other sections
 * in the file survive the rewrite.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PayrollSystem.Presentation.Services;

/// <summary>
/// Reads and writes SMTP settings inside appsettings.json (same folder as the exe).
/// </summary>
public sealed class AppSettingsWriter
{
    /// <summary>
    /// Shared indented output, so the rewritten file stays readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string SettingsPath =>
        Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static SmtpSettings ReadSmtp()
    {
        var root = LoadRoot();
        // A missing or non-object Smtp node becomes an empty object, so every field below takes
        // its default: port 587, SSL on and sender name "Payroll".
        var smtp = root["Smtp"] as JsonObject ?? new JsonObject();
        return new SmtpSettings
        {
            Host = smtp["Host"]?.GetValue<string>() ?? string.Empty,
            Port = smtp["Port"]?.GetValue<int>() ?? 587,
            Username = smtp["Username"]?.GetValue<string>() ?? string.Empty,
            Password = smtp["Password"]?.GetValue<string>() ?? string.Empty,
            EnableSsl = smtp["EnableSsl"]?.GetValue<bool>() ?? true,
            FromDisplayName = smtp["FromDisplayName"]?.GetValue<string>() ?? "Payroll"
        };
    }

    public static void SaveSmtp(SmtpSettings settings)
    {
        var root = LoadRoot();
        // The Smtp node is rebuilt from scratch on each save. Host and username are trimmed, the
        // password is kept exactly as typed, and a blank display name becomes "Payroll".
        root["Smtp"] = new JsonObject
        {
            ["Host"] = settings.Host.Trim(),
            ["Port"] = settings.Port,
            ["Username"] = settings.Username.Trim(),
            ["Password"] = settings.Password,
            ["EnableSsl"] = settings.EnableSsl,
            ["FromDisplayName"] = string.IsNullOrWhiteSpace(settings.FromDisplayName)
                ? "Payroll"
                : settings.FromDisplayName.Trim()
        };

        File.WriteAllText(SettingsPath, root.ToJsonString(JsonOptions));
    }

    private static JsonObject LoadRoot()
    {
        if (!File.Exists(SettingsPath))
        {
            return new JsonObject();
        }

        var text = File.ReadAllText(SettingsPath);
        // The literal null parses to null and falls back to an empty object; a root that is an
        // array or a plain value makes AsObject throw.
        return JsonNode.Parse(text)?.AsObject() ?? new JsonObject();
    }
}

public sealed class SmtpSettings
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool EnableSsl { get; set; } = true;
    public string FromDisplayName { get; set; } = "Payroll";

    /// <summary>
    /// True only when host, username and password all hold non-whitespace text. Port and SSL are
    /// not checked because they always have defaults.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host) &&
        !string.IsNullOrWhiteSpace(Username) &&
        !string.IsNullOrWhiteSpace(Password);
}
