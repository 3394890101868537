using System;
using System.IO;

namespace LMUCoach.Telemetry;

/// <summary>
/// Optional debug output: one append line when the player's vehicle name / model / wire filename
/// changes. Writes to <c>%LocalAppData%\LMUCoach\logs\vehicle-identity.log</c> only.
/// </summary>
public static class VehicleIdentityDebugLog
{
    private static readonly object Gate = new();
    private static string? _lastKey;
    private static string? _logPath;

    /// <summary>
    /// Appends identity fields if they change since last call (ignores an all-empty identity with vehicle id 0).
    /// </summary>
    public static void MaybeLog(int vehicleId, int playerSlotIdx, string? vehicleName, string? vehicleModel, string? vehFilename)
    {
        if (string.IsNullOrWhiteSpace(vehicleName) && string.IsNullOrWhiteSpace(vehicleModel)
            && string.IsNullOrWhiteSpace(vehFilename) && vehicleId == 0)
            return;

        // Dedup compares only against the previous key, so identities A, B, A log three blocks.
        var key = $"{vehicleId}|{playerSlotIdx}|{vehicleName}|{vehicleModel}|{vehFilename}";
        // The lock guards both _lastKey and the lazily set _logPath across threads.
        lock (Gate)
        {
            if (key == _lastKey) return;
            // The key is stored before writing, so a failed write is not retried for the same
            // identity.
            _lastKey = key;
            try
            {
                var path = EnsureLogPath();
                var block =
                    $"{DateTimeOffset.Now:O}{Environment.NewLine}"
                    + $"Vehicle ID / slot: {vehicleId} / {playerSlotIdx}{Environment.NewLine}"
                    + $"mVehicleName: \"{vehicleName}\"{Environment.NewLine}"
                    + $"mVehicleModel: \"{vehicleModel}\"{Environment.NewLine}"
                    + $"mVehFilename: \"{vehFilename}\"{Environment.NewLine}---{Environment.NewLine}";
                File.AppendAllText(path, block);
            }
            catch
            {
                /* diagnostics only; ignore write failures */
            }
        }
    }

    private static string EnsureLogPath()
    {
        // Resolved once; the directory is created only on this first call.
        if (_logPath != null) return _logPath;
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LMUCoach", "logs");
        Directory.CreateDirectory(dir);
        _logPath = Path.Combine(dir, "vehicle-identity.log");
        return _logPath;
    }
}
