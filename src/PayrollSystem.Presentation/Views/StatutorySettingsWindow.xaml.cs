/*
 * Edits the newest statutory payroll settings row: UIF, SDL, the PAYE and ETI switches,
 * retirement-fund caps, minimum wages and the BCEA threshold. On load it reads the row with the
 * latest EffectiveFrom without tracking, or builds an unsaved default, and fills the boxes using
 * invariant-culture text. Save parses every box, checks each value's range, then queries the
 * newest row again with tracking (or adds a new row), copies the values onto it and calls
 * SaveChanges. Any parse or range failure shows a warning and returns early, so nothing is written
 * and the window stays open.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using PayrollSystem.Domain.Entities;
using PayrollSystem.Infrastructure.Persistence;

namespace PayrollSystem.Presentation.Views;

public partial class StatutorySettingsWindow : Window
{
    private readonly PayrollDbContext _db;
    /// <summary>
    /// Used only to fill the form; it is detached and never saved, because Save fetches its own
    /// tracked row.
    /// </summary>
    private StatutorySettings? _settings;

    public StatutorySettingsWindow(PayrollDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        InitializeComponent();
        Loaded += (_, _) => LoadSettings();
    }

    private void LoadSettings()
    {
        try
        {
            // AsNoTracking keeps this display copy out of the context's change tracking, so only
            // the tracked row fetched in BtnSave_Click is written.
            _settings = _db.StatutorySettings
                .AsNoTracking()
                .OrderByDescending(s => s.EffectiveFrom)
                .FirstOrDefault();

            if (_settings is null)
            {
                // This default is never added to the context. If the table is still empty on Save,
                // a separate row is created with EffectiveFrom set to today, not to this date.
                _settings = new StatutorySettings
                {
                    Id = Guid.NewGuid(),
                    EffectiveFrom = new DateTime(2025, 3, 1),
                    IsActive = true
                };
            }

            // The "G" format with invariant culture writes 0.5 rather than 0,5, matching the
            // invariant parsing in TryParseDecimal, so values round-trip whatever the machine's
            // locale.
            txtUifEmployee.Text = _settings.UifEmployeePercentage.ToString("G", CultureInfo.InvariantCulture);
            txtUifEmployer.Text = _settings.UifEmployerPercentage.ToString("G", CultureInfo.InvariantCulture);
            txtUifCeiling.Text = _settings.UifMonthlyCeiling.ToString("G", CultureInfo.InvariantCulture);
            txtSdlRate.Text = _settings.SdlPercentage.ToString("G", CultureInfo.InvariantCulture);
            txtSdlThreshold.Text = _settings.SdlAnnualPayrollThreshold.ToString("G", CultureInfo.InvariantCulture);

            chkEnablePaye.IsChecked = _settings.EnablePaye;
            chkEtiEnabled.IsChecked = _settings.EtiEnabled;

            txtRetirementCapPct.Text = _settings.RetirementFundTaxCapPercentage.ToString("G", CultureInfo.InvariantCulture);
            txtRetirementCapRands.Text = _settings.RetirementFundTaxCapRands.ToString("G", CultureInfo.InvariantCulture);
            txtNmw.Text = _settings.NationalMinimumWage.ToString("G", CultureInfo.InvariantCulture);
            txtNmwDomestic.Text = _settings.NmwDomesticWorker.ToString("G", CultureInfo.InvariantCulture);
            txtNmwFarm.Text = _settings.NmwFarmWorker.ToString("G", CultureInfo.InvariantCulture);
            txtNmwEpwp.Text = _settings.NmwExpandedPublicWorks.ToString("G", CultureInfo.InvariantCulture);
            txtBceaThreshold.Text = _settings.BceaEarningsThreshold.ToString("G", CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            // A failure part-way through leaves any boxes not yet reached with their previous
            // text.
            ShowError("Could not load statutory settings.", ex);
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Parsing stops at the first bad box; TryParseDecimal has already shown which field
            // failed, so the method just returns.
            if (!TryParseDecimal(txtUifEmployee.Text, "UIF employee %", out var uifEmp)) return;
            if (!TryParseDecimal(txtUifEmployer.Text, "UIF employer %", out var uifEmpr)) return;
            if (!TryParseDecimal(txtUifCeiling.Text, "UIF monthly ceiling", out var uifCeiling)) return;
            if (!TryParseDecimal(txtSdlRate.Text, "SDL rate %", out var sdlRate)) return;
            if (!TryParseDecimal(txtSdlThreshold.Text, "SDL annual payroll threshold", out var sdlThreshold)) return;
            if (!TryParseDecimal(txtRetirementCapPct.Text, "Retirement cap %", out var retirePct)) return;
            if (!TryParseDecimal(txtRetirementCapRands.Text, "Retirement cap (R)", out var retireRands)) return;
            if (!TryParseDecimal(txtNmw.Text, "General worker NMW", out var nmw)) return;
            if (!TryParseDecimal(txtNmwDomestic.Text, "Domestic worker NMW", out var nmwDom)) return;
            if (!TryParseDecimal(txtNmwFarm.Text, "Farm worker NMW", out var nmwFarm)) return;
            if (!TryParseDecimal(txtNmwEpwp.Text, "EPWP NMW", out var nmwEpwp)) return;
            if (!TryParseDecimal(txtBceaThreshold.Text, "BCEA earnings threshold", out var bcea)) return;

            // UIF and SDL rates are on a 0 to 100 scale, where 1 means one percent, unlike the
            // retirement cap below.
            if (uifEmp < 0m || uifEmp > 100m)
            {
                ShowWarn("UIF employee % must be between 0 and 100.");
                return;
            }

            if (uifEmpr < 0m || uifEmpr > 100m)
            {
                ShowWarn("UIF employer % must be between 0 and 100.");
                return;
            }

            if (uifCeiling <= 0m)
            {
                ShowWarn("UIF monthly ceiling must be greater than zero.");
                return;
            }

            if (sdlRate < 0m || sdlRate > 100m)
            {
                ShowWarn("SDL rate % must be between 0 and 100.");
                return;
            }

            // Zero is allowed here, while every other amount must be strictly positive.
            if (sdlThreshold < 0m)
            {
                ShowWarn("SDL annual payroll threshold cannot be negative.");
                return;
            }

            // The retirement cap is a fraction, so 0.275 is accepted, 27.5 fails the upper bound
            // of 1, and 0 fails the lower bound.
            if (retirePct <= 0m || retirePct > 1m)
            {
                ShowWarn("Retirement cap % must be between 0 and 1 (e.g. 0.275 for 27.5%).");
                return;
            }

            if (retireRands <= 0m)
            {
                ShowWarn("Retirement annual rand cap must be greater than zero.");
                return;
            }

            if (nmw <= 0m)
            {
                ShowWarn("General worker NMW must be greater than zero.");
                return;
            }

            if (nmwDom <= 0m)
            {
                ShowWarn("Domestic worker NMW must be greater than zero.");
                return;
            }

            if (nmwFarm <= 0m)
            {
                ShowWarn("Farm worker NMW must be greater than zero.");
                return;
            }

            if (nmwEpwp <= 0m)
            {
                ShowWarn("EPWP NMW must be greater than zero.");
                return;
            }

            if (bcea <= 0m)
            {
                ShowWarn("BCEA earnings threshold must be greater than zero.");
                return;
            }

            // Uses the same ordering as LoadSettings, so the save overwrites the row that was
            // displayed; this query is tracked, so the property assignments below are picked up by
            // SaveChanges.
            var settings = _db.StatutorySettings
                .OrderByDescending(s => s.EffectiveFrom)
                .FirstOrDefault();

            if (settings is null)
            {
                settings = new StatutorySettings
                {
                    Id = Guid.NewGuid(),
                    EffectiveFrom = DateTime.Today,
                    IsActive = true,
                    CreatedUtc = DateTime.UtcNow
                };
                _db.StatutorySettings.Add(settings);
            }

            settings.UifEmployeePercentage = uifEmp;
            settings.UifEmployerPercentage = uifEmpr;
            settings.UifMonthlyCeiling = uifCeiling;
            settings.SdlPercentage = sdlRate;
            settings.SdlAnnualPayrollThreshold = sdlThreshold;
            // IsChecked is nullable; comparing with true turns an indeterminate (null) state into
            // false.
            settings.EnablePaye = chkEnablePaye.IsChecked == true;
            settings.EtiEnabled = chkEtiEnabled.IsChecked == true;
            settings.RetirementFundTaxCapPercentage = retirePct;
            settings.RetirementFundTaxCapRands = retireRands;
            settings.NationalMinimumWage = nmw;
            settings.NmwDomesticWorker = nmwDom;
            settings.NmwFarmWorker = nmwFarm;
            settings.NmwExpandedPublicWorks = nmwEpwp;
            settings.BceaEarningsThreshold = bcea;

            // All fields are written in a single SaveChanges call. If it throws, the catch shows
            // the error and the window stays open.
            _db.SaveChanges();

            MessageBox.Show(
                "Statutory settings saved successfully.",
                "Statutory Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Closes without setting DialogResult, so callers cannot tell a save from a cancel by
            // the dialog result.
            Close();
        }
        catch (Exception ex)
        {
            ShowError("Could not save statutory settings.", ex);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// NumberStyles.Number accepts a sign, a decimal point and comma group separators under
    /// invariant culture, so "1,500.50" parses as 1500.50; empty or non-numeric text shows a
    /// warning naming the field and returns false.
    /// </summary>
    private static bool TryParseDecimal(string text, string fieldName, out decimal value)
    {
        if (decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            return true;

        MessageBox.Show($"Invalid value for {fieldName}. Please enter a number.",
            "Statutory Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private static void ShowWarn(string message) =>
        MessageBox.Show(message, "Statutory Settings", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// The exception message is appended after a blank line, below the short description.
    /// </summary>
    private static void ShowError(string message, Exception ex) =>
        MessageBox.Show(message + "\n\n" + ex.Message,
            "Statutory Settings", MessageBoxButton.OK, MessageBoxImage.Error);
}
