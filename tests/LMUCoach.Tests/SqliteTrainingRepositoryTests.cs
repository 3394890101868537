/*
 * Tests SqliteTrainingRepository against a database file in a temp folder. It covers listing order
 * and deletion of sessions and laps, migration of a schema-version-1 database to version 5 with
 * its rows kept, and recovery of orphaned recordings and interrupted uploads. Scalar reads the
 * file through its own connection, so checks see the stored rows, not repository state.
 */
using LMUCoach.Core.Training;
using Microsoft.Data.Sqlite;

namespace LMUCoach.Tests;

public sealed class SqliteTrainingRepositoryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lmucoach-db-").FullName;
    private string DbPath => Path.Combine(_dir, "trainings.db");

    public void Dispose()
    {
        // Pooled connections may keep the file open, so pools are cleared before the folder is
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Initialize creates or migrates the schema, and every test relies on Open calling it.
    /// </summary>
    private SqliteTrainingRepository Open()
    {
        var repository = new SqliteTrainingRepository(DbPath);
        repository.Initialize();
        return repository;
    }

    /// <summary>
    /// Each session starts a set number of minutes after a fixed base time, which fixes the
    /// newest-first order. An unfinished session has no finish time.
    /// </summary>
    private static TrainingSession Session(int minutes, TrainingStatus status = TrainingStatus.Completed,
        UploadStatus upload = UploadStatus.Local, bool finished = true)
    {
        var at = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero).AddMinutes(minutes);
        return new TrainingSession
        {
            StartedAt = at, FinishedAt = finished ? at.AddMinutes(30) : null, RawTrackName = "Monza", RawVehicleName = "BMW",
            Status = status, UploadStatus = upload, CreatedAt = at, UpdatedAt = at,
        };
    }

    /// <summary>
    /// Kind, stint, assists, fuel capacity, brake bias and the plan flag are given non-default
    /// values, so storage of the newer columns can be told apart from defaults.
    /// </summary>
    private static TrainingLap Lap(Guid trainingId, int number) => new()
    {
        TrainingId = trainingId, LapNumber = number, LapTime = TimeSpan.FromSeconds(100 + number), IsValid = true,
        Kind = TrainingLapKind.In, StintIndex = 2, AbsLevel = 3, TcSlip = 4, FuelCapacity = 90.5f, RearBrakeBias = 54.5f,
        CountsTowardPlan = true, StartedAt = DateTimeOffset.UtcNow, FinishedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// Counts and versions come back boxed, and Convert turns SQLite's integer into a long.
    /// </summary>
    private long Scalar(string sql)
    {
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    [Fact]
    public void Sessions_list_newest_first_laps_by_number_and_delete_removes_laps()
    {
        // Opening twice checks that initialization can be repeated: the table still has one row,
        // at version 5.
        Open();
        var repository = Open();
        Assert.Equal(5, Scalar("SELECT version FROM schema_version;"));
        Assert.Equal(1, Scalar("SELECT COUNT(*) FROM schema_version;"));

        // Sessions are inserted out of time order, so the listing's order must come from start
        // time, not from insertion.
        var older = repository.InsertSession(Session(0));
        var newest = repository.InsertSession(Session(60));
        var middle = repository.InsertSession(Session(30));
        Assert.Equal(new[] { newest.Id, middle.Id, older.Id }, repository.ListSessionsNewestFirst().Select(s => s.Id));
        // The optional limit keeps the newest sessions.
        Assert.Equal(new[] { newest.Id, middle.Id }, repository.ListSessionsNewestFirst(2).Select(s => s.Id));

        // Laps inserted as 3, 1, 2 must list sorted by lap number.
        foreach (var n in new[] { 3, 1, 2 })
            repository.InsertLap(Lap(middle.Id, n));
        Assert.Equal(new[] { 1, 2, 3 }, repository.ListLaps(middle.Id).Select(l => l.LapNumber));

        // Deleting a session also removes its laps.
        Assert.True(repository.DeleteSession(middle.Id));
        Assert.Empty(repository.ListLaps(middle.Id));
        Assert.Null(repository.GetSession(middle.Id));
        // A second delete of the same id reports false.
        Assert.False(repository.DeleteSession(middle.Id));
    }

    [Fact]
    public void First_schema_database_is_migrated_and_keeps_its_rows()
    {
        var sessionId = Guid.NewGuid();
        using (var conn = new SqliteConnection($"Data Source={DbPath}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // A database in the first schema, with one session and one lap and none of the later
            // columns, built before the repository ever opens the file.
            cmd.CommandText = $"""
                CREATE TABLE schema_version (version INTEGER NOT NULL);
                INSERT INTO schema_version(version) VALUES (1);
                CREATE TABLE training_sessions (id TEXT PRIMARY KEY NOT NULL, started_at TEXT NOT NULL, finished_at TEXT NULL,
                    raw_track_name TEXT NOT NULL, track_key TEXT NULL, raw_car_name TEXT NOT NULL, car_key TEXT NULL,
                    car_class TEXT NULL, lmu_session_type TEXT NOT NULL, lap_count INTEGER NOT NULL DEFAULT 0,
                    valid_lap_count INTEGER NOT NULL DEFAULT 0, best_lap_time_ms INTEGER NULL, status INTEGER NOT NULL,
                    upload_status INTEGER NOT NULL, server_training_id TEXT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
                CREATE TABLE training_laps (id TEXT PRIMARY KEY NOT NULL, training_id TEXT NOT NULL, lap_number INTEGER NOT NULL,
                    lap_time_ms INTEGER NOT NULL, sector1_ms INTEGER NULL, sector2_ms INTEGER NULL, sector3_ms INTEGER NULL,
                    is_valid INTEGER NOT NULL, started_at TEXT NOT NULL, finished_at TEXT NOT NULL, telemetry_file_path TEXT NULL,
                    FOREIGN KEY (training_id) REFERENCES training_sessions(id) ON DELETE CASCADE);
                INSERT INTO training_sessions VALUES ('{sessionId}', '2026-01-01T10:00:00.0000000+00:00', NULL, 'Spa', NULL, 'Ferrari',
                    NULL, NULL, 'Practice', 1, 1, 135000, 1, 1, NULL, '2026-01-01T10:00:00.0000000+00:00', '2026-01-01T10:00:00.0000000+00:00');
                INSERT INTO training_laps VALUES ('{Guid.NewGuid()}', '{sessionId}', 1, 135000, 40000, 50000, 45000, 1,
                    '2026-01-01T10:00:00.0000000+00:00', '2026-01-01T10:02:15.0000000+00:00', NULL);
                """;
            cmd.ExecuteNonQuery();
        }

        var repository = Open();

        // Opening the repository migrates the file to version 5.
        Assert.Equal(5, Scalar("SELECT version FROM schema_version;"));
        var session = repository.GetSession(sessionId)!;
        // best_lap_time_ms 135000 reads as 135 s. TrackDisplayName did not exist in the first
        // schema and reads as null.
        Assert.Equal(("Spa", TimeSpan.FromSeconds(135), (string?)null), (session.RawTrackName, session.BestLapTime, session.TrackDisplayName));
        var old = Assert.Single(repository.ListLaps(sessionId));
        // The migrated lap gets defaults: Flying kind, stint 0, no ABS level, and not counted
        // toward the plan. Its sector2_ms of 50000 reads as 50 s.
        Assert.Equal((TrainingLapKind.Flying, 0, (int?)null, false), (old.Kind, old.StintIndex, old.AbsLevel, old.CountsTowardPlan));
        Assert.Equal(TimeSpan.FromSeconds(50), old.Sector2);

        // A lap inserted after migration must keep every newer column. Index 1 is lap 2, since
        // laps list by number.
        repository.InsertLap(Lap(sessionId, 2));
        var lap = repository.ListLaps(sessionId)[1];
        Assert.Equal((TrainingLapKind.In, 2, 3, 4, 90.5f, 54.5f, true),
            (lap.Kind, lap.StintIndex, lap.AbsLevel, lap.TcSlip, lap.FuelCapacity, lap.RearBrakeBias, lap.CountsTowardPlan));
    }

    [Fact]
    public void Orphaned_recordings_and_interrupted_uploads_are_recovered()
    {
        var repository = Open();
        // Two recording sessions, one still uploading and one completed session never queued for
        // upload.
        var active = repository.InsertSession(Session(0, TrainingStatus.Recording, UploadStatus.None, finished: false));
        var orphan = repository.InsertSession(Session(10, TrainingStatus.Recording, UploadStatus.None, finished: false));
        var uploading = repository.InsertSession(Session(20, upload: UploadStatus.Uploading));
        var notQueued = repository.InsertSession(Session(30, upload: UploadStatus.None));

        // The active session's id is excluded, so only the other recording session counts as an
        // orphan.
        var orphans = repository.ListOrphanRecordingSessions(active.Id);
        Assert.Equal(orphan.Id, Assert.Single(orphans).Id);
        // Marking sets Incomplete and LocalOnly and fills in a finish time, but leaves the active
        // session recording.
        repository.MarkSessionsIncomplete(orphans.Select(s => s.Id));
        var marked = repository.GetSession(orphan.Id)!;
        Assert.Equal((TrainingStatus.Incomplete, UploadStatus.LocalOnly), (marked.Status, marked.UploadStatus));
        Assert.NotNull(marked.FinishedAt);
        Assert.Equal(TrainingStatus.Recording, repository.GetSession(active.Id)!.Status);

        // Two sessions change: Uploading becomes Failed, and the completed session with None
        // becomes LocalOnly. The active recording keeps None, and the orphan was already
        // LocalOnly.
        Assert.Equal(2, repository.RecoverInterruptedUploads());
        Assert.Equal(UploadStatus.Failed, repository.GetSession(uploading.Id)!.UploadStatus);
        Assert.Equal(UploadStatus.LocalOnly, repository.GetSession(notQueued.Id)!.UploadStatus);
        Assert.Equal(UploadStatus.None, repository.GetSession(active.Id)!.UploadStatus);
    }
}
