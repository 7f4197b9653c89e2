/*
 * Edits the outgoing mail settings. On load, the values from AppSettingsWriter.ReadSmtp fill the
 * fields, and a preset from SmtpPreset.All is chosen: the one matching the host, else the last
 * entry when a host exists, else the first. Picking a preset afterwards copies its host, port and
 * SSL setting into the fields, unless it is a separator or the custom entry. Save checks the port
 * and host, then writes through AppSettingsWriter.SaveSmtp.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using PayrollSystem.Presentation.Services;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class EmailSettingsWindow : Window
{
    /// <summary>
    /// Set during LoadSettings because setting ItemsSource, SelectedIndex and SelectedItem raises
    /// SelectionChanged, which would otherwise overwrite the loaded host, port and SSL values with
    /// preset defaults.
    /// </summary>
    private bool _loading;

    public EmailSettingsWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadSettings();
    }

    private void LoadSettings()
    {
        _loading = true;
        CmbPreset.ItemsSource = SmtpPreset.All;
        // This stays selected when the saved host is empty.
        CmbPreset.SelectedIndex = 0;

        var current = AppSettingsWriter.ReadSmtp();
        TxtHost.Text = current.Host;
        TxtPort.Text = current.Port.ToString();
        TxtUsername.Text = current.Username;
        TxtPassword.Password = current.Password;
        TxtFromName.Text = current.FromDisplayName;
        ChkSsl.IsChecked = current.EnableSsl;

        // The loaded fields are already filled, so a matching preset only updates the combo and
        // the notes.
        var matched = SmtpPreset.MatchHost(current.Host);
        if (matched != null)
        {
            CmbPreset.SelectedItem = matched;
        }
        else if (!string.IsNullOrWhiteSpace(current.Host))
        {
            // An unmatched, non-empty host selects the final list entry, and the typed host stays
            // in the fields.
            CmbPreset.SelectedItem = SmtpPreset.All.Last();
        }

        // Called directly because the selection handler returned early while _loading was set.
        UpdatePresetNotes();
        _loading = false;
    }

    private void CmbPreset_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading || CmbPreset.SelectedItem is not SmtpPreset preset)
        {
            return;
        }

        // Entries whose name starts with "—", and the custom entry, only refresh the notes so that
        // the user's typed values are kept.
        if (preset.Name.StartsWith("—") || preset.Name == "Custom (enter manually)")
        {
            UpdatePresetNotes();
            return;
        }

        TxtHost.Text = preset.Host;
        TxtPort.Text = preset.Port.ToString();
        ChkSsl.IsChecked = preset.EnableSsl;
        UpdatePresetNotes();
    }

    private void UpdatePresetNotes()
    {
        if (CmbPreset.SelectedItem is SmtpPreset preset)
        {
            TxtPresetNotes.Text = preset.SetupNotes;
        }
        else
        {
            // With nothing selected, the first preset's notes are shown.
            TxtPresetNotes.Text = SmtpPreset.All[0].SetupNotes;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // The port is checked first: "abc", "0" or "-5" are rejected, while "587" passes.
        if (!int.TryParse(TxtPort.Text.Trim(), out var port) || port <= 0)
        {
            TxtStatus.Text = "Port must be a positive number (usually 587 or 465).";
            return;
        }

        // A host that is only whitespace is rejected, but a valid host is saved untrimmed.
        if (string.IsNullOrWhiteSpace(TxtHost.Text))
        {
            TxtStatus.Text = "SMTP host is required. Select a preset or enter your provider's outgoing server.";
            return;
        }

        try
        {
            AppSettingsWriter.SaveSmtp(new SmtpSettings
            {
                Host = TxtHost.Text,
                Port = port,
                Username = TxtUsername.Text,
                Password = TxtPassword.Password,
                EnableSsl = ChkSsl.IsChecked ?? false,
                FromDisplayName = TxtFromName.Text
            });
            // Clears any earlier validation or save error.
            TxtStatus.Text = string.Empty;
            MessageBox.Show(
                "Email settings saved.\n\nRestart the application if batch email was already open.",
                "Email Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Save errors appear in the status text, not in a dialog.
            TxtStatus.Text = ex.Message;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
