/*
 * Tests password verification for the seeded admin and for legacy hashes, and checks the PDF
 * writer's text escaping, page count and line wrapping.
 */
using System.Security.Cryptography;
using System.Text;
using PayrollSystem.Application.Security;
using PayrollSystem.Presentation.Services;

namespace PayrollSystem.Tests;

public class LoginAndPdfTests
{
    [Fact]
    public void Login_verifies_the_seeded_admin_refuses_a_wrong_password_and_flags_a_legacy_hash_for_upgrade()
    {
        using var test = new TestDatabase();
        var admin = test.Db.PayrollUsers.Single(u => u.Username == "admin" && u.IsActive);

        Assert.True(PayrollPasswordHasher.Verify(PayrollPasswordHasher.DefaultTemporaryPassword, admin.PasswordHash));
        Assert.False(PayrollPasswordHasher.Verify("admin", admin.PasswordHash));
        Assert.False(PayrollPasswordHasher.NeedsUpgrade(admin.PasswordHash));

        // A legacy hash is the Base64 of a plain SHA-256 of the password: Verify still accepts it,
        // but NeedsUpgrade flags it.
        var legacy = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("OldSecret1")));
        Assert.True(PayrollPasswordHasher.Verify("OldSecret1", legacy));
        Assert.False(PayrollPasswordHasher.Verify("OldSecret2", legacy));
        Assert.True(PayrollPasswordHasher.NeedsUpgrade(legacy));
    }

    [Fact]
    public void Payslip_pdf_holds_its_lines_and_a_long_wrapped_text_continues_on_further_pages()
    {
        var path = Path.Combine(Path.GetTempPath(), $"payslip-{Guid.NewGuid():N}.pdf");
        SimplePdfWriter.Write(path, ["Test Household", "PAYSLIP", "Net Pay (R)  " + PdfTextFormat.Money(12345.6m)]);
        var pdf = File.ReadAllText(path);
        Assert.StartsWith("%PDF-", pdf);
        // Money formats 12345.6 as 12 345,60, and the writer escapes the parentheses with
        // backslashes inside the PDF string.
        Assert.Contains("(Net Pay \\(R\\)  12 345,60) Tj", pdf);
        Assert.Contains("/Count 1", pdf);

        // Forty clauses of about 150 characters each, more than one page holds at the smaller
        // font.
        var contract = Enumerable.Range(1, 40).Select(i => $"Clause {i}: " + string.Join(" ", Enumerable.Repeat("the employee works the agreed hours", 4))).ToList();
        SimplePdfWriter.Write(path, contract, false, 50, 790, 90, 9);
        pdf = File.ReadAllText(path);
        // The long text fills two pages, whose page objects are 3 and 7.
        Assert.Contains("/Kids [3 0 R 7 0 R] /Count 2", pdf);
        Assert.Contains("/F1 9 Tf", pdf);
        // No text-showing line exceeds the 90-character wrap width plus 10 characters of PDF
        // operators.
        Assert.DoesNotContain(pdf.Split('\n'), l => l.EndsWith(") Tj T*") && l.Length > 90 + 10);
        File.Delete(path);
    }
}
