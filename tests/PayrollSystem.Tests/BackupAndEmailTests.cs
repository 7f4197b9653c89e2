/*
 * Integration tests for the database backup service and the batch payslip e-mailer. The backup
 * test copies a seeded SQLite database and opens the copy with EF Core. The e-mail test saves SMTP
 * settings that point at a local test server, sends two payslips and inspects what the server
 * received.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PayrollSystem.Infrastructure.Persistence;
using PayrollSystem.Presentation.Services;

namespace PayrollSystem.Tests;

public class BackupAndEmailTests
{
    [Fact]
    public async Task Database_backup_copies_the_sqlite_database_into_a_file_that_opens_with_the_data()
    {
        using var test = new TestDatabase();
        test.AddEmployee("E042", 12_000m);
        // A unique temporary folder holds the backup, so the whole folder can be removed
        // afterwards.
        var backupPath = Path.Combine(Path.GetTempPath(), $"backup-{Guid.NewGuid():N}", "PayrollSystem.bak");

        var saved = await new DatabaseBackupService().BackupAsync(test.ConnectionString, backupPath);

        Assert.Equal(backupPath, saved);
        await using (var copy = new PayrollDbContext(new DbContextOptionsBuilder<PayrollDbContext>().UseSqlite($"Data Source={backupPath}").Options))
            Assert.Equal(12_000m, copy.Employees.Single(e => e.EmployeeNumber == "E042").BasicSalary);
        // Pooled SQLite connections keep the file open, so they are cleared before the folder is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Path.GetDirectoryName(backupPath)!, true);
    }

    [Fact]
    public async Task Batch_email_sends_payslips_with_the_saved_smtp_settings_and_reports_a_missing_address()
    {
        using var smtp = new SmtpTestServer();
        AppSettingsWriter.SaveSmtp(new SmtpSettings
        {
            Host = "127.0.0.1", Port = smtp.Port, Username = "payroll@household.test", Password = "secret", EnableSsl = false, FromDisplayName = "Payroll"
        });
        // The service reads its configuration from appsettings.json in the test output folder,
        // where the SMTP settings just saved are expected to be found.
        var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
        var service = new BatchEmailService(configuration);
        var pdf = Path.Combine(Path.GetTempPath(), $"Payslip_E001_{Guid.NewGuid():N}.pdf");
        SimplePdfWriter.Write(pdf, ["Test Household", "PAYSLIP"]);

        var result = await service.SendBatchAsync(
        [
            new PayslipEmailItem { EmployeeNumber = "E001", EmployeeName = "Thandi Nkosi", Email = "thandi@household.test", PdfFilePath = pdf },
            new PayslipEmailItem { EmployeeNumber = "E002", EmployeeName = "Sipho Dlamini", Email = "", PdfFilePath = pdf }
        ], "Test Household", "2026-01");

        // E002 has an empty address, so it counts as one failure with a named error, and only
        // E001's message reaches the server.
        Assert.Equal((1, 1), (result.Sent, result.Failed));
        Assert.Contains("Sipho Dlamini: No email address for this employee.", result.Errors);
        var (recipients, data) = Assert.Single(smtp.Messages);
        Assert.Equal(["thandi@household.test"], recipients);
        // The subject arrives as UTF-8 Base64 encoded words because the dashes are not ASCII; the
        // decoded bytes of every encoded word are joined before comparing.
        var subject = Regex.Matches(data, @"=\?utf-8\?B\?([^?]*)\?=").SelectMany(m => Convert.FromBase64String(m.Groups[1].Value)).ToArray();
        Assert.Equal("Payslip — 2026-01 — Test Household", Encoding.UTF8.GetString(subject));
        Assert.Contains("Content-Type: application/pdf", data);
        // Base64 attachment bodies are wrapped, so line breaks are removed before looking for the
        // first 40 characters of the encoded PDF.
        Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(pdf))[..40], data.Replace("\r\n", "").Replace("\n", ""));
        File.Delete(pdf);
    }
}
