/*
 * Checks the diagnostic logs under local application data. OverlayDebugLog writes a key only once,
 * throttles heartbeats, and copies only events tagged dist into the delta log.
 * VehicleIdentityDebugLog writes a vehicle identity only when it changes. A fresh GUID in every
 * message keeps lines from earlier runs out of the counts.
 */
using LMUCoach.Core.Training;
using LMUCoach.Telemetry;

namespace LMUCoach.Tests;

public class DiagnosticsLogTests
{
    private static string Log(string name) =>
        File.ReadAllText(Path.Combine(TestEnvironment.LocalAppData, "LMUCoach", "logs", name));

    /// <summary>
    /// Splitting on part gives one more piece than there are matches, so this counts the matches.
    /// </summary>
    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void Overlay_log_dedups_keys_throttles_heartbeats_and_mirrors_delta_tags()
    {
        var tag = "test-" + Guid.NewGuid().ToString("N");

        OverlayDebugLog.Maybe("k1", tag, "first");
        OverlayDebugLog.Maybe("k1", tag, "repeated");
        OverlayDebugLog.Maybe("k2", tag, "second");
        // With a one-hour interval the second heartbeat falls inside the throttle window and must
        // not be written.
        OverlayDebugLog.Heartbeat(TimeSpan.FromHours(1), tag + "-hb", "beat1");
        OverlayDebugLog.Heartbeat(TimeSpan.FromHours(1), tag + "-hb", "beat2");
        // Only the dist-tagged event is expected in overlay-delta.log, but both events go to
        // coach-diag.log.
        OverlayDebugLog.Event("dist", tag + " mirrored");
        OverlayDebugLog.Event(tag, "not mirrored");

        var diag = Log("coach-diag.log");
        Assert.Equal((1, 0, 1), (Count(diag, $"{tag} first"), Count(diag, $"{tag} repeated"), Count(diag, $"{tag} second")));
        Assert.Equal((1, 0), (Count(diag, $"{tag}-hb beat1"), Count(diag, $"{tag}-hb beat2")));
        Assert.Equal((1, 1), (Count(diag, $"dist {tag} mirrored"), Count(diag, $"{tag} not mirrored")));
        var delta = Log("overlay-delta.log");
        Assert.Equal((1, 0), (Count(delta, $"dist {tag} mirrored"), Count(delta, $"{tag} not mirrored")));
    }

    [Fact]
    public void Vehicle_identity_is_logged_once_until_it_changes()
    {
        var name = "Car " + Guid.NewGuid().ToString("N");

        VehicleIdentityDebugLog.MaybeLog(5, 0, name, "M4", "bmw.veh");
        VehicleIdentityDebugLog.MaybeLog(5, 0, name, "M4", "bmw.veh");
        VehicleIdentityDebugLog.MaybeLog(5, 0, name, "M4 Evo", "bmw.veh");
        // An identity with id and slot 0 and blank names is expected never to be logged.
        VehicleIdentityDebugLog.MaybeLog(0, 0, "", " ", null);

        var log = Log("vehicle-identity.log");
        Assert.Equal(2, Count(log, $"mVehicleName: \"{name}\""));
        Assert.Equal(1, Count(log, "mVehicleModel: \"M4 Evo\""));
        Assert.DoesNotContain("Vehicle ID / slot: 0 / 0", log);
    }
}
