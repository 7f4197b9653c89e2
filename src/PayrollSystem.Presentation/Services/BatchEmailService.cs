/*
 * Sends each payslip PDF as an attachment over SMTP, one message per employee. The constructor
 * copies the Smtp section from configuration into fields once, so an instance keeps the values it
 * was built with. SendBatchAsync calls SendPayslipAsync for each item in turn. Each call returns
 * null on success or a message explaining why that send failed. The batch tallies these into a
 * BatchEmailResult instead of stopping at the first failure.
 */
using System.IO;
using System.Net.Mail;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace PayrollSystem.Presentation.Services;

/// <summary>
/// Sends payslip PDFs as email attachments using SMTP settings from
/// appsettings.json (section "Smtp").
/// </summary>
public sealed class BatchEmailService
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _username;
    private readonly string _password;
    private readonly bool _enableSsl;
    private readonly string _fromDisplayName;

    public BatchEmailService(IConfiguration configuration)
    {
        var section = configuration.GetSection("Smtp");
        _host = section["Host"] ?? string.Empty;
        // A missing or non-numeric Port gives 587, and a missing or unparsable EnableSsl gives
        // true, the same defaults AppSettingsWriter uses.
        _port = int.TryParse(section["Port"], out var port) ? port : 587;
        _username = section["Username"] ?? string.Empty;
        _password = section["Password"] ?? string.Empty;
        _enableSsl = bool.TryParse(section["EnableSsl"], out var ssl) ? ssl : true;
        _fromDisplayName = section["FromDisplayName"] ?? "Payroll";
    }

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_host) &&
        !string.IsNullOrWhiteSpace(_username) &&
        !string.IsNullOrWhiteSpace(_password);

    public string ConfigurationHint =>
        "Email is not configured. Go to Setup → Email Settings and enter your SMTP details.";

    /// <summary>
    /// Returns null when the mail was sent and an error string otherwise. The checks run in order
    /// (configuration, recipient address, PDF on disk), so only the first problem found is
    /// reported. Exceptions from building or sending the message are caught and returned as their
    /// message text.
    /// </summary>
    public async Task<string?> SendPayslipAsync(
        string toEmail,
        string toName,
        string companyName,
        string period,
        string pdfFilePath)
    {
        if (!IsConfigured)
        {
            return ConfigurationHint;
        }

        if (string.IsNullOrWhiteSpace(toEmail))
        {
            return "No email address for this employee.";
        }

        if (!File.Exists(pdfFilePath))
        {
            return "PDF file not found: " + pdfFilePath;
        }

        try
        {
            // A new client is made per message. Client and message are disposed when the try block
            // ends, and disposing the message also releases the attachment's file.
            using var client = new SmtpClient(_host, _port)
            {
                Credentials = new System.Net.NetworkCredential(_username, _password),
                EnableSsl = _enableSsl,
                DeliveryMethod = SmtpDeliveryMethod.Network
            };

            using var message = new MailMessage
            {
                From = new MailAddress(_username, _fromDisplayName + " — " + companyName),
                Subject = $"Payslip — {period} — {companyName}",
                Body = BuildEmailBody(toName, companyName, period),
                IsBodyHtml = false
            };
            message.To.Add(new MailAddress(toEmail, toName));
            message.Attachments.Add(new Attachment(pdfFilePath, "application/pdf"));

            await client.SendMailAsync(message);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public async Task<BatchEmailResult> SendBatchAsync(
        IReadOnlyList<PayslipEmailItem> items,
        string companyName,
        string period)
    {
        var result = new BatchEmailResult();

        // Unconfigured settings fail the whole batch up front with one error, counting every item
        // as failed without trying a single send.
        if (!IsConfigured)
        {
            result.Failed = items.Count;
            result.Errors.Add(ConfigurationHint);
            return result;
        }

        foreach (var item in items)
        {
            // Each send is awaited before the next starts, so a batch of 50 makes 50 SMTP sends
            // one after another.
            var error = await SendPayslipAsync(item.Email, item.EmployeeName, companyName, period, item.PdfFilePath);
            if (error == null)
            {
                result.Sent++;
            }
            else
            {
                result.Failed++;
                // Each error is prefixed with the employee name so the summary shows whose payslip
                // failed.
                result.Errors.Add($"{item.EmployeeName}: {error}");
            }
        }

        return result;
    }

    /// <summary>
    /// Plain text, to match IsBodyHtml being false on the message.
    /// </summary>
    private static string BuildEmailBody(string employeeName, string companyName, string period)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Dear {employeeName},");
        sb.AppendLine();
        sb.AppendLine($"Please find your payslip for {period} attached.");
        sb.AppendLine();
        sb.AppendLine("This is an automated email. Please do not reply.");
        sb.AppendLine();
        sb.AppendLine("Regards,");
        sb.AppendLine($"{companyName} — Payroll Department");
        return sb.ToString();
    }
}

public sealed class PayslipEmailItem
{
    public string EmployeeNumber { get; set; } = string.Empty;
    public string EmployeeName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PdfFilePath { get; set; } = string.Empty;
}

public sealed class BatchEmailResult
{
    public int Sent { get; set; }
    public int Failed { get; set; }
    public List<string> Errors { get; set; } = new();
    /// <summary>
    /// With Sent 3, Failed 1 and one error, this gives the counts line, a blank line, "Errors:" and
    /// the error text. With no errors it gives the counts line alone.
    /// </summary>
    public string Summary => $"Sent: {Sent}   Failed: {Failed}" +
        (Errors.Count > 0 ? "\n\nErrors:\n" + string.Join("\n", Errors) : string.Empty);
}
