/*
 * Keeps training sessions and their laps in a local SQLite file, mapping TrainingSession and
 * TrainingLap objects to rows by hand with named $parameters and mapping rows back through
 * ReadSession and ReadLap. Initialize must run first: it creates the base tables, then
 * EnsureSchemaVersion raises the schema to version 5 by adding columns, and the insert and update
 * statements name those added columns. Every public method takes the _gate lock, opens a fresh
 * connection through Open, does its work and disposes the connection, so calls on one instance
 * never overlap. Ids are stored as GUID text in "D" form, instants as UTC round-trip strings and
 * durations as whole milliseconds, and every read and filter depends on those same encodings.
 */
using Microsoft.Data.Sqlite;

namespace LMUCoach.Core.Training;

/// <summary>
/// SQLite localna baza treningów. WAL włączone.
/// </summary>
public sealed class SqliteTrainingRepository : ITrainingRepository, IDisposable
{
    /// <summary>
    /// Built once in the constructor and reused by Open for every short-lived connection.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes all database work done through this instance. Each public method holds it for its
    /// whole open, execute and dispose cycle; MarkSessionsIncomplete takes it only after its
    /// empty-input check.
    /// </summary>
    private readonly object _gate = new();

    public SqliteTrainingRepository(string databasePath)
    {
        // A bare file name has no directory part, so GetDirectoryName gives an empty string and
        // nothing is created. Otherwise the folder is created up front, so the first Open can
        // create the database file inside it.
        var dir = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // ReadWriteCreate makes the first Open create the database file if it is absent. Only the
        // string is built here; no connection is opened yet.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();
    }

    /// <summary>
    /// Can run on every start. IF NOT EXISTS leaves existing tables and indexes untouched, and the
    /// migration steps run only for versions above the stored one.
    /// </summary>
    public void Initialize()
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                PRAGMA journal_mode=WAL;
                PRAGMA foreign_keys=ON;

                CREATE TABLE IF NOT EXISTS schema_version (
                    version INTEGER NOT NULL
                );

                CREATE TABLE IF NOT EXISTS training_sessions (
                    id TEXT PRIMARY KEY NOT NULL,
                    started_at TEXT NOT NULL,
                    finished_at TEXT NULL,
                    raw_track_name TEXT NOT NULL,
                    track_key TEXT NULL,
                    raw_car_name TEXT NOT NULL,
                    car_key TEXT NULL,
                    car_class TEXT NULL,
                    lmu_session_type TEXT NOT NULL,
                    lap_count INTEGER NOT NULL DEFAULT 0,
                    valid_lap_count INTEGER NOT NULL DEFAULT 0,
                    best_lap_time_ms INTEGER NULL,
                    status INTEGER NOT NULL,
                    upload_status INTEGER NOT NULL,
                    server_training_id TEXT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS training_laps (
                    id TEXT PRIMARY KEY NOT NULL,
                    training_id TEXT NOT NULL,
                    lap_number INTEGER NOT NULL,
                    lap_time_ms INTEGER NOT NULL,
                    sector1_ms INTEGER NULL,
                    sector2_ms INTEGER NULL,
                    sector3_ms INTEGER NULL,
                    is_valid INTEGER NOT NULL,
                    started_at TEXT NOT NULL,
                    finished_at TEXT NOT NULL,
                    telemetry_file_path TEXT NULL,
                    FOREIGN KEY (training_id) REFERENCES training_sessions(id) ON DELETE CASCADE
                );

                CREATE INDEX IF NOT EXISTS ix_training_sessions_started
                    ON training_sessions(started_at DESC);

                CREATE INDEX IF NOT EXISTS ix_training_sessions_status
                    ON training_sessions(status);

                CREATE INDEX IF NOT EXISTS ix_training_laps_training
                    ON training_laps(training_id, lap_number);
                """;
            cmd.ExecuteNonQuery();

            // Has to follow the script above, because it reads and alters the tables that script
            // creates.
            EnsureSchemaVersion(conn);
        }
    }

    /// <summary>
    /// On a brand-new file, schema_version is empty, so version 1 is inserted, then the steps for
    /// 2, 3, 4 and 5 all run in turn and the stored version ends at 5. A file already at 3 runs
    /// only the steps for 4 and 5. Each step adds its columns before it records the new version, so
    /// an interrupted step runs again on the next start, and TryAddColumn absorbs the columns that
    /// were already added.
    /// </summary>
    private static void EnsureSchemaVersion(SqliteConnection conn)
    {
        using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM schema_version;";
            // COUNT(*) comes back from SQLite as a 64-bit integer, so it is converted rather than
            // cast.
            var count = Convert.ToInt64(check.ExecuteScalar());
            if (count == 0)
            {
                using var insert = conn.CreateCommand();
                insert.CommandText = "INSERT INTO schema_version(version) VALUES (1);";
                insert.ExecuteNonQuery();
            }
        }

        // The version is read back after the possible insert, so a fresh database continues from 1
        // just like an existing one.
        var version = ReadSchemaVersion(conn);
        if (version < 2)
        {
            TryAddColumn(conn, "training_sessions", "track_display_name", "TEXT NULL");
            TryAddColumn(conn, "training_sessions", "track_official_name", "TEXT NULL");
            TryAddColumn(conn, "training_sessions", "car_display_name", "TEXT NULL");
            TryAddColumn(conn, "training_sessions", "team_name", "TEXT NULL");
            TryAddColumn(conn, "training_sessions", "car_number", "TEXT NULL");
            using var update = conn.CreateCommand();
            update.CommandText = "UPDATE schema_version SET version=2;";
            update.ExecuteNonQuery();
            // Keeping the local variable in step with the table lets the following checks chain
            // without reading the table again.
            version = 2;
        }

        if (version < 3)
        {
            TryAddColumn(conn, "training_laps", "kind", "TEXT NULL");
            TryAddColumn(conn, "training_laps", "stint_index", "INTEGER NULL");
            TryAddColumn(conn, "training_laps", "abs_level", "INTEGER NULL");
            TryAddColumn(conn, "training_laps", "tc_level", "INTEGER NULL");
            TryAddColumn(conn, "training_laps", "tc_cut", "INTEGER NULL");
            using var update = conn.CreateCommand();
            update.CommandText = "UPDATE schema_version SET version=3;";
            update.ExecuteNonQuery();
            version = 3;
        }

        if (version < 4)
        {
            TryAddColumn(conn, "training_laps", "tc_slip", "INTEGER NULL");
            TryAddColumn(conn, "training_laps", "fuel_capacity", "REAL NULL");
            TryAddColumn(conn, "training_laps", "rear_brake_bias", "REAL NULL");
            using var update = conn.CreateCommand();
            update.CommandText = "UPDATE schema_version SET version=4;";
            update.ExecuteNonQuery();
            version = 4;
        }

        if (version < 5)
        {
            // NOT NULL DEFAULT 0 makes SQLite fill existing lap rows with 0, so older laps read
            // back as not counting toward the plan.
            TryAddColumn(conn, "training_laps", "counts_toward_plan", "INTEGER NOT NULL DEFAULT 0");
            using var update = conn.CreateCommand();
            update.CommandText = "UPDATE schema_version SET version=5;";
            // Version 5 is the last step, so the local variable is not advanced here. A further
            // step would need that assignment before its own check.
            update.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns 0 when the table has no row or holds NULL, and every migration step then runs.
    /// </summary>
    private static int ReadSchemaVersion(SqliteConnection conn)
    {
        using var q = conn.CreateCommand();
        q.CommandText = "SELECT version FROM schema_version LIMIT 1;";
        var scalar = q.ExecuteScalar();
        return scalar is null or DBNull ? 0 : Convert.ToInt32(scalar);
    }

    /// <summary>
    /// Table, column and type are spliced into the SQL text because DDL statements take no bound
    /// parameters. The only callers in this class pass fixed literals.
    /// </summary>
    private static void TryAddColumn(SqliteConnection conn, string table, string column, string typeSql)
    {
        // Any SqliteException counts as the column already being there, so a migration step can
        // run again over a partly migrated table.
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {typeSql};";
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // Kolumna już istnieje — idempotentnie ignorujemy.
        }
    }

    /// <summary>
    /// Writes the object as given, including its CreatedAt and UpdatedAt, and returns the same
    /// instance. Inserting an Id that already exists breaks the primary key, and the
    /// SqliteException propagates to the caller.
    /// </summary>
    public TrainingSession InsertSession(TrainingSession session)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO training_sessions (
                    id, started_at, finished_at, raw_track_name, track_key,
                    track_display_name, track_official_name,
                    raw_car_name, car_key, car_display_name, car_class, team_name, car_number,
                    lmu_session_type,
                    lap_count, valid_lap_count, best_lap_time_ms,
                    status, upload_status, server_training_id, created_at, updated_at
                ) VALUES (
                    $id, $started_at, $finished_at, $raw_track_name, $track_key,
                    $track_display_name, $track_official_name,
                    $raw_car_name, $car_key, $car_display_name, $car_class, $team_name, $car_number,
                    $lmu_session_type,
                    $lap_count, $valid_lap_count, $best_lap_time_ms,
                    $status, $upload_status, $server_training_id, $created_at, $updated_at
                );
                """;
            // BindSession fills all 22 parameters named in the statement above.
            BindSession(cmd, session);
            cmd.ExecuteNonQuery();
            return session;
        }
    }

    public void UpdateSession(TrainingSession session)
    {
        lock (_gate)
        {
            // UpdatedAt is stamped on the caller's object before the write, so afterwards the
            // in-memory session and the row carry the same timestamp. created_at is not in the SET
            // list, so the row keeps its original creation time.
            session.UpdatedAt = DateTimeOffset.UtcNow;
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE training_sessions SET
                    started_at=$started_at,
                    finished_at=$finished_at,
                    raw_track_name=$raw_track_name,
                    track_key=$track_key,
                    track_display_name=$track_display_name,
                    track_official_name=$track_official_name,
                    raw_car_name=$raw_car_name,
                    car_key=$car_key,
                    car_display_name=$car_display_name,
                    car_class=$car_class,
                    team_name=$team_name,
                    car_number=$car_number,
                    lmu_session_type=$lmu_session_type,
                    lap_count=$lap_count,
                    valid_lap_count=$valid_lap_count,
                    best_lap_time_ms=$best_lap_time_ms,
                    status=$status,
                    upload_status=$upload_status,
                    server_training_id=$server_training_id,
                    updated_at=$updated_at
                WHERE id=$id;
                """;
            BindSession(cmd, session);
            // An Id with no row updates nothing and raises no error.
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A training_sessions row with lap.TrainingId must already exist. Open switches foreign key
    /// checks on, so an insert for an unknown session fails with a SqliteException.
    /// </summary>
    public TrainingLap InsertLap(TrainingLap lap)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO training_laps (
                    id, training_id, lap_number, lap_time_ms,
                    sector1_ms, sector2_ms, sector3_ms,
                    is_valid, counts_toward_plan, started_at, finished_at, telemetry_file_path,
                    kind, stint_index, abs_level, tc_level, tc_cut,
                    tc_slip, fuel_capacity, rear_brake_bias
                ) VALUES (
                    $id, $training_id, $lap_number, $lap_time_ms,
                    $sector1_ms, $sector2_ms, $sector3_ms,
                    $is_valid, $counts_toward_plan, $started_at, $finished_at, $telemetry_file_path,
                    $kind, $stint_index, $abs_level, $tc_level, $tc_cut,
                    $tc_slip, $fuel_capacity, $rear_brake_bias
                );
                """;
            // Ids use the "D" GUID form, which is the same text that GetSession, ListLaps and
            // DeleteSession compare against.
            cmd.Parameters.AddWithValue("$id", lap.Id.ToString("D"));
            cmd.Parameters.AddWithValue("$training_id", lap.TrainingId.ToString("D"));
            cmd.Parameters.AddWithValue("$lap_number", lap.LapNumber);
            // Lap and sector times are stored as rounded whole milliseconds; ToMs describes the
            // rounding.
            cmd.Parameters.AddWithValue("$lap_time_ms", ToMs(lap.LapTime));
            cmd.Parameters.AddWithValue("$sector1_ms", ToMsOrDbNull(lap.Sector1));
            cmd.Parameters.AddWithValue("$sector2_ms", ToMsOrDbNull(lap.Sector2));
            cmd.Parameters.AddWithValue("$sector3_ms", ToMsOrDbNull(lap.Sector3));
            // Booleans are stored as 0 or 1 because SQLite has no boolean column type.
            cmd.Parameters.AddWithValue("$is_valid", lap.IsValid ? 1 : 0);
            cmd.Parameters.AddWithValue("$counts_toward_plan", lap.CountsTowardPlan ? 1 : 0);
            cmd.Parameters.AddWithValue("$started_at", ToIso(lap.StartedAt));
            cmd.Parameters.AddWithValue("$finished_at", ToIso(lap.FinishedAt));
            cmd.Parameters.AddWithValue("$telemetry_file_path", (object?)lap.TelemetryFilePath ?? DBNull.Value);
            // Kind is stored as its lowercase enum name, so Flying becomes "flying"; ParseKind
            // reads it back ignoring case.
            cmd.Parameters.AddWithValue("$kind", lap.Kind.ToString().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$stint_index", lap.StintIndex);
            cmd.Parameters.AddWithValue("$abs_level", (object?)lap.AbsLevel ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$tc_level", (object?)lap.TcLevel ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$tc_cut", (object?)lap.TcCut ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$tc_slip", (object?)lap.TcSlip ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$fuel_capacity", (object?)lap.FuelCapacity ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$rear_brake_bias", (object?)lap.RearBrakeBias ?? DBNull.Value);
            cmd.ExecuteNonQuery();
            return lap;
        }
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public TrainingSession? GetSession(Guid id)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // ReadSession looks up columns by name, so the column order of SELECT * does not
            // matter, and columns added by migrations are included automatically.
            cmd.CommandText = "SELECT * FROM training_sessions WHERE id=$id LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", id.ToString("D"));
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadSession(r) : null;
        }
    }

    /// <summary>
    /// Sorting on the started_at text gives chronological order because ToIso writes every instant
    /// in UTC in the same fixed-width round-trip format. The started_at DESC index serves this
    /// ordering.
    /// </summary>
    public IReadOnlyList<TrainingSession> ListSessionsNewestFirst(int? limit = null)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Without a limit the statement has no LIMIT clause, so the $limit parameter is added
            // only when the text refers to it.
            cmd.CommandText = limit is null
                ? "SELECT * FROM training_sessions ORDER BY started_at DESC;"
                : "SELECT * FROM training_sessions ORDER BY started_at DESC LIMIT $limit;";
            if (limit is not null)
            {
                cmd.Parameters.AddWithValue("$limit", limit.Value);
            }

            using var r = cmd.ExecuteReader();
            var list = new List<TrainingSession>();
            while (r.Read())
            {
                list.Add(ReadSession(r));
            }

            return list;
        }
    }

    /// <summary>
    /// Returns laps in lap_number order, or an empty list when the id is unknown or has no laps.
    /// The (training_id, lap_number) index covers both the filter and the sort.
    /// </summary>
    public IReadOnlyList<TrainingLap> ListLaps(Guid trainingId)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM training_laps
                WHERE training_id=$training_id
                ORDER BY lap_number ASC;
                """;
            cmd.Parameters.AddWithValue("$training_id", trainingId.ToString("D"));
            using var r = cmd.ExecuteReader();
            var list = new List<TrainingLap>();
            while (r.Read())
            {
                list.Add(ReadLap(r));
            }

            return list;
        }
    }

    /// <summary>
    /// Finds rows still in the Recording state that have no finish time. The optional id keeps one
    /// session out of the result, for example the one being recorded now.
    /// </summary>
    public IReadOnlyList<TrainingSession> ListOrphanRecordingSessions(Guid? excludeActiveId = null)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM training_sessions
                WHERE status=$status AND finished_at IS NULL;
                """;
            cmd.Parameters.AddWithValue("$status", (int)TrainingStatus.Recording);
            using var r = cmd.ExecuteReader();
            var list = new List<TrainingSession>();
            while (r.Read())
            {
                var session = ReadSession(r);
                // The exclusion happens in memory after each row is read, not in the SQL.
                if (excludeActiveId is not null && session.Id == excludeActiveId.Value)
                {
                    continue;
                }

                list.Add(session);
            }

            return list;
        }
    }

    public void MarkSessionsIncomplete(IEnumerable<Guid> ids)
    {
        // The ids are copied into a list first, so the sequence is enumerated only once. Empty
        // input returns before taking the lock or opening a connection.
        var list = ids.ToList();
        if (list.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            using var conn = Open();
            // All updates share one transaction, so either every listed session is changed or none
            // is. They all receive the same timestamp.
            using var tx = conn.BeginTransaction();
            var now = ToIso(DateTimeOffset.UtcNow);
            foreach (var id in list)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // The status=$recording guard leaves sessions that have already moved past
                // Recording untouched. COALESCE keeps an existing finished_at and fills it only
                // when it is NULL. Unknown ids match no row.
                cmd.CommandText = """
                    UPDATE training_sessions SET
                        status=$status,
                        upload_status=$upload_status,
                        finished_at=COALESCE(finished_at, $finished_at),
                        updated_at=$updated_at
                    WHERE id=$id AND status=$recording;
                    """;
                cmd.Parameters.AddWithValue("$status", (int)TrainingStatus.Incomplete);
                cmd.Parameters.AddWithValue("$upload_status", (int)UploadStatus.LocalOnly);
                cmd.Parameters.AddWithValue("$finished_at", now);
                cmd.Parameters.AddWithValue("$updated_at", now);
                cmd.Parameters.AddWithValue("$id", id.ToString("D"));
                cmd.Parameters.AddWithValue("$recording", (int)TrainingStatus.Recording);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    /// <summary>
    /// Rows left in Uploading become Failed, and rows still at None become LocalOnly unless they
    /// are Recording. Both updates run in one transaction, and the result is the sum of the rows
    /// each one changed. The first update never produces None, so no row is counted twice: two
    /// Uploading rows plus one finished None row return 3.
    /// </summary>
    public int RecoverInterruptedUploads()
    {
        lock (_gate)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            var now = ToIso(DateTimeOffset.UtcNow);
            var affected = 0;

            using (var failCmd = conn.CreateCommand())
            {
                failCmd.Transaction = tx;
                failCmd.CommandText = """
                    UPDATE training_sessions SET
                        upload_status=$failed,
                        updated_at=$updated_at
                    WHERE upload_status=$uploading;
                    """;
                failCmd.Parameters.AddWithValue("$failed", (int)UploadStatus.Failed);
                failCmd.Parameters.AddWithValue("$uploading", (int)UploadStatus.Uploading);
                failCmd.Parameters.AddWithValue("$updated_at", now);
                affected += failCmd.ExecuteNonQuery();
            }

            using (var localCmd = conn.CreateCommand())
            {
                localCmd.Transaction = tx;
                // The status!=$recording condition leaves sessions that are still Recording at
                // None; only finished or incomplete sessions move to LocalOnly.
                localCmd.CommandText = """
                    UPDATE training_sessions SET
                        upload_status=$local,
                        updated_at=$updated_at
                    WHERE upload_status=$none
                      AND status!=$recording;
                    """;
                localCmd.Parameters.AddWithValue("$local", (int)UploadStatus.LocalOnly);
                localCmd.Parameters.AddWithValue("$none", (int)UploadStatus.None);
                localCmd.Parameters.AddWithValue("$recording", (int)TrainingStatus.Recording);
                localCmd.Parameters.AddWithValue("$updated_at", now);
                affected += localCmd.ExecuteNonQuery();
            }

            tx.Commit();
            return affected;
        }
    }

    /// <summary>
    /// The session's laps are removed through ON DELETE CASCADE, which fires only because Open
    /// enables foreign keys on this connection. Returns false when no row had the id.
    /// </summary>
    public bool DeleteSession(Guid id)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM training_sessions WHERE id=$id;";
            cmd.Parameters.AddWithValue("$id", id.ToString("D"));
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// Returns an open connection that the caller must dispose. SQLite turns foreign key
    /// enforcement off for each new connection by default, so it is switched on here every time.
    /// Without it, lap inserts would not be checked against sessions, and deleting a session would
    /// leave its laps behind.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();

        using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();

        return conn;
    }

    /// <summary>
    /// Parameters are matched by name, so this one helper serves both InsertSession and
    /// UpdateSession.
    /// </summary>
    private static void BindSession(SqliteCommand cmd, TrainingSession session)
    {
        cmd.Parameters.AddWithValue("$id", session.Id.ToString("D"));
        cmd.Parameters.AddWithValue("$started_at", ToIso(session.StartedAt));
        // Null values are passed as DBNull.Value, which the provider writes as SQL NULL.
        cmd.Parameters.AddWithValue("$finished_at", (object?)(session.FinishedAt is null ? null : ToIso(session.FinishedAt.Value)) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$raw_track_name", session.RawTrackName);
        cmd.Parameters.AddWithValue("$track_key", (object?)session.TrackKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$track_display_name", (object?)session.TrackDisplayName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$track_official_name", (object?)session.TrackOfficialName ?? DBNull.Value);
        // The RawVehicleName property goes to the raw_car_name column, and ReadSession maps it
        // back the same way.
        cmd.Parameters.AddWithValue("$raw_car_name", session.RawVehicleName);
        cmd.Parameters.AddWithValue("$car_key", (object?)session.CarKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$car_display_name", (object?)session.CarDisplayName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$car_class", (object?)session.CarClass ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$team_name", (object?)session.TeamName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$car_number", (object?)session.CarNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lmu_session_type", session.LmuSessionType);
        cmd.Parameters.AddWithValue("$lap_count", session.LapCount);
        cmd.Parameters.AddWithValue("$valid_lap_count", session.ValidLapCount);
        // The DBNull branch and the boxed milliseconds are both typed as object so the conditional
        // expression compiles; DBNull is written when there is no best lap.
        cmd.Parameters.AddWithValue("$best_lap_time_ms", session.BestLapTime is null ? DBNull.Value : (object)ToMs(session.BestLapTime.Value));
        cmd.Parameters.AddWithValue("$status", (int)session.Status);
        cmd.Parameters.AddWithValue("$upload_status", (int)session.UploadStatus);
        cmd.Parameters.AddWithValue("$server_training_id", (object?)session.ServerTrainingId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created_at", ToIso(session.CreatedAt));
        cmd.Parameters.AddWithValue("$updated_at", ToIso(session.UpdatedAt));
    }

    /// <summary>
    /// Required columns are read directly, and nullable text columns go through NullString.
    /// Timestamps are parsed from the round-trip text written by ToIso, so they come back with a
    /// zero offset. Status integers are cast straight to the enums, so an unknown stored number
    /// gives an undefined enum value rather than an error.
    /// </summary>
    private static TrainingSession ReadSession(SqliteDataReader reader)
    {
        return new TrainingSession
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            StartedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("started_at"))),
            FinishedAt = reader.IsDBNull(reader.GetOrdinal("finished_at")) ? null : DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("finished_at"))),
            RawTrackName = reader.GetString(reader.GetOrdinal("raw_track_name")),
            TrackKey = NullString(reader, "track_key"),
            TrackDisplayName = NullString(reader, "track_display_name"),
            TrackOfficialName = NullString(reader, "track_official_name"),
            RawVehicleName = reader.GetString(reader.GetOrdinal("raw_car_name")),
            CarKey = NullString(reader, "car_key"),
            CarDisplayName = NullString(reader, "car_display_name"),
            CarClass = NullString(reader, "car_class"),
            TeamName = NullString(reader, "team_name"),
            CarNumber = NullString(reader, "car_number"),
            LmuSessionType = reader.GetString(reader.GetOrdinal("lmu_session_type")),
            LapCount = reader.GetInt32(reader.GetOrdinal("lap_count")),
            ValidLapCount = reader.GetInt32(reader.GetOrdinal("valid_lap_count")),
            BestLapTime = reader.IsDBNull(reader.GetOrdinal("best_lap_time_ms"))
                ? null
                : TimeSpan.FromMilliseconds(reader.GetInt64(reader.GetOrdinal("best_lap_time_ms"))),
            Status = (TrainingStatus)reader.GetInt32(reader.GetOrdinal("status")),
            UploadStatus = (UploadStatus)reader.GetInt32(reader.GetOrdinal("upload_status")),
            ServerTrainingId = NullString(reader, "server_training_id"),
            CreatedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("created_at"))),
            UpdatedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("updated_at"))),
        };
    }

    /// <summary>Zwraca kolumnę jako string lub <c>null</c>, gdy NULL.</summary>
    private static string? NullString(SqliteDataReader reader, string column)
    {
        // A column missing from the result set that surfaces as IndexOutOfRangeException is
        // treated the same as a stored NULL.
        try
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Core lap columns are read directly. Columns added in schema versions 3 to 5 go through
    /// NullInt, NullFloat and NullString. counts_toward_plan falls back to false and stint_index
    /// falls back to 0 when the value is NULL or missing.
    /// </summary>
    private static TrainingLap ReadLap(SqliteDataReader reader)
    {
        return new TrainingLap
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            TrainingId = Guid.Parse(reader.GetString(reader.GetOrdinal("training_id"))),
            LapNumber = reader.GetInt32(reader.GetOrdinal("lap_number")),
            LapTime = TimeSpan.FromMilliseconds(reader.GetInt64(reader.GetOrdinal("lap_time_ms"))),
            Sector1 = reader.IsDBNull(reader.GetOrdinal("sector1_ms"))
                ? null
                : TimeSpan.FromMilliseconds(reader.GetInt64(reader.GetOrdinal("sector1_ms"))),
            Sector2 = reader.IsDBNull(reader.GetOrdinal("sector2_ms"))
                ? null
                : TimeSpan.FromMilliseconds(reader.GetInt64(reader.GetOrdinal("sector2_ms"))),
            Sector3 = reader.IsDBNull(reader.GetOrdinal("sector3_ms"))
                ? null
                : TimeSpan.FromMilliseconds(reader.GetInt64(reader.GetOrdinal("sector3_ms"))),
            IsValid = reader.GetInt32(reader.GetOrdinal("is_valid")) != 0,
            CountsTowardPlan = (NullInt(reader, "counts_toward_plan") ?? 0) != 0,
            StartedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("started_at"))),
            FinishedAt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("finished_at"))),
            TelemetryFilePath = reader.IsDBNull(reader.GetOrdinal("telemetry_file_path"))
                ? null
                : reader.GetString(reader.GetOrdinal("telemetry_file_path")),
            Kind = ParseKind(NullString(reader, "kind")),
            StintIndex = NullInt(reader, "stint_index") ?? 0,
            AbsLevel = NullInt(reader, "abs_level"),
            TcLevel = NullInt(reader, "tc_level"),
            TcCut = NullInt(reader, "tc_cut"),
            TcSlip = NullInt(reader, "tc_slip"),
            FuelCapacity = NullFloat(reader, "fuel_capacity"),
            RearBrakeBias = NullFloat(reader, "rear_brake_bias"),
        };
    }

    /// <summary>
    /// Unknown text, NULL and rows with no kind value all fall back to Flying. Matching ignores
    /// case, so "flying" and "FLYING" both give Flying.
    /// </summary>
    private static TrainingLapKind ParseKind(string? value)
    {
        return Enum.TryParse<TrainingLapKind>(value, ignoreCase: true, out var kind)
            ? kind
            : TrainingLapKind.Flying;
    }

    /// <summary>Zwraca kolumnę jako int lub <c>null</c>, gdy NULL lub nie istnieje.</summary>
    private static int? NullInt(SqliteDataReader reader, string column)
    {
        // The same missing-column handling as NullString, so lap rows without the later columns
        // still read.
        try
        {
            var ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Zwraca kolumnę jako float lub <c>null</c>, gdy NULL lub nie istnieje.</summary>
    private static float? NullFloat(SqliteDataReader reader, string column)
    {
        try
        {
            var ordinal = reader.GetOrdinal(column);
            // REAL values come back as single-precision float, so fuel capacity and brake bias
            // keep only float precision.
            return reader.IsDBNull(ordinal) ? null : reader.GetFloat(ordinal);
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static string ToIso(DateTimeOffset value)
    {
        // Converting to UTC before formatting with "o" makes every stored string end in +00:00, so
        // the strings compare as text in time order.
        return value.ToUniversalTime().ToString("o");
    }

    private static long ToMs(TimeSpan value)
    {
        // Rounds to the nearest millisecond instead of truncating, so 83456.6 ms is stored as
        // 83457. Math.Round uses banker's rounding, so an exact half goes to the even neighbour:
        // 1000.5 is stored as 1000.
        return (long)Math.Round(value.TotalMilliseconds);
    }

    private static object ToMsOrDbNull(TimeSpan? value)
    {
        // Returns the boxed long or DBNull.Value, so the result can be passed straight to
        // AddWithValue.
        return value is null ? DBNull.Value : ToMs(value.Value);
    }

    public void Dispose()
    {
    }
}
