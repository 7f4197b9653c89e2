/*
 * Backs up the database to a file whose path the user picks, through DatabaseBackupService and the
 * "DefaultConnection" connection string. On load, and from the Documents, Desktop and OneDrive
 * buttons, SetBackupPath creates a "PayrollSystem Backups" folder and fills in a timestamped file
 * name. Browse replaces the path with the file chosen in the save dialog. The Backup button checks
 * the path and the connection string, disables itself while the async backup runs, and shows
 * either the returned path or the exception message.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using PayrollSystem.Presentation.Services;
using System.Windows;

namespace PayrollSystem.Presentation.Views;

public partial class DatabaseBackupWindow : Window
{
    /// <summary>
    /// A single service instance is reused for every backup started from this window.
    /// </summary>
    private readonly DatabaseBackupService _backupService = new();
    private readonly IConfiguration _configuration;

    public DatabaseBackupWindow(IConfiguration configuration)
    {
        _configuration = configuration;
        InitializeComponent();
        // Each time the window opens, the path defaults to the Documents backup folder.
        Loaded += (_, _) => SetBackupPath(GetDocumentsBackupFolder());
    }

    private static string GetDocumentsBackupFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PayrollSystem Backups");

    private void SetBackupPath(string folder)
    {
        // Creates the folder so that the suggested file has an existing directory; nothing happens
        // if the folder is already there.
        Directory.CreateDirectory(folder);
        // The name carries a timestamp to the minute (yyyyMMdd_HHmm), so two backups made in the
        // same minute get the same default name.
        TxtPath.Text = Path.Combine(folder, $"PayrollSystem_{DateTime.Now:yyyyMMdd_HHmm}.bak");
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the Documents backup folder, which the Loaded handler has already
        // created.
        var dialog = new SaveFileDialog
        {
            Title = "Save database backup",
            Filter = "SQL Backup (*.bak)|*.bak",
            FileName = $"PayrollSystem_{DateTime.Now:yyyyMMdd_HHmm}.bak",
            InitialDirectory = GetDocumentsBackupFolder()
        };

        if (dialog.ShowDialog() == true)
        {
            TxtPath.Text = dialog.FileName;
        }
    }

    private void BtnUseDocuments_Click(object sender, RoutedEventArgs e) =>
        SetBackupPath(GetDocumentsBackupFolder());

    private void BtnUseDesktop_Click(object sender, RoutedEventArgs e) =>
        SetBackupPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "PayrollSystem Backups"));

    private void BtnUseOneDrive_Click(object sender, RoutedEventArgs e)
    {
        // If the OneDrive environment variable is unset or points to a missing folder, the current
        // path is left as it is and only the status text changes.
        var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
        if (string.IsNullOrWhiteSpace(oneDrive) || !Directory.Exists(oneDrive))
        {
            TxtStatus.Text = "OneDrive folder not found on this PC. Use Browse to pick your cloud-synced folder.";
            return;
        }

        SetBackupPath(Path.Combine(oneDrive, "PayrollSystem Backups"));
        TxtStatus.Text = "OneDrive folder selected. The .bak file will upload when sync runs.";
    }

    private async void BtnBackup_Click(object sender, RoutedEventArgs e)
    {
        // A typed path is used as entered after trimming, with no extension check; only an empty
        // path is rejected here.
        var backupPath = TxtPath.Text.Trim();
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            TxtStatus.Text = "Choose a backup file path.";
            return;
        }

        var connectionString = _configuration.GetConnectionString("DefaultConnection");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            TxtStatus.Text = "Connection string missing from appsettings.json.";
            return;
        }

        // Disabling the button stops a second backup from starting while this one is awaited.
        BtnBackup.IsEnabled = false;
        TxtStatus.Text = "Backing up database — please wait...";

        try
        {
            // The status and dialog show the path the service returns, not the text box value.
            var savedPath = await _backupService.BackupAsync(connectionString, backupPath);
            TxtStatus.Text = $"Backup completed successfully:\n{savedPath}";
            MessageBox.Show(
                $"Database backed up to:\n{savedPath}\n\nCopy this file to USB or cloud storage if it is not already in a synced folder.",
                "Backup Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // On failure, the message suggests the Documents folder, because the database server
            // writes the file itself and may not have access to removable or synced paths.
            TxtStatus.Text = $"Backup failed: {ex.Message}\n\nTry saving to Documents\\PayrollSystem Backups first, then copy the file to USB or cloud.";
            MessageBox.Show(
                $"Backup failed.\n\n{ex.Message}\n\nSQL Server writes the file — it may not have permission on USB or cloud paths.\nSave to Documents first, then copy the .bak file manually.",
                "Backup Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // In finally so the button comes back after both success and failure.
            BtnBackup.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
