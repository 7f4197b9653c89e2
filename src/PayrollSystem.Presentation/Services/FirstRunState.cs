/*
 * Records per machine whether the first-run checklist has been dismissed, using a JSON file under
 * the machine-wide application-data folder. IsChecklistDismissed treats a missing, unreadable,
 * malformed or null file as not dismissed. DismissChecklist creates the folder and overwrites the
 * file with the flag and a UTC timestamp.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PayrollSystem.Presentation.Services;

public static class FirstRunState
{
    /// <summary>
    /// The path is rebuilt on each access and is shared by every user of the machine.
    /// </summary>
    private static string StatePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PayrollSystem",
            "first-run.json");

    public static bool IsChecklistDismissed()
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return false;
            }

            var json = File.ReadAllText(StatePath);
            var state = JsonSerializer.Deserialize<FirstRunStateModel>(json);
            return state?.ChecklistDismissed == true;
        }
        catch
        {
            // Any read or parse failure counts as not dismissed, so the checklist shows again
            // instead of raising an error.
            return false;
        }
    }

    public static void DismissChecklist()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var state = new FirstRunStateModel
        {
            ChecklistDismissed = true,
            DismissedUtc = DateTime.UtcNow
        };
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }
}

internal sealed class FirstRunStateModel
{
    public bool ChecklistDismissed { get; set; }
    public DateTime DismissedUtc { get; set; }
}
