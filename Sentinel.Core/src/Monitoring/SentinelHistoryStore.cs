/*
 * Stores monitoring samples and alerts in a SQLite file and opens a fresh connection for every
 * call, so no connection is held between calls. The constructor creates the folder, the tables and
 * the time indexes when they are absent, so a new instance can be used at once. One ordered column
 * list drives the table definition, the insert and the reader's ordinals. Alerts are kept as whole
 * JSON documents keyed by id, with only the last-observed time in its own column for filtering and
 * pruning.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Sentinel.Core.Alerts;

namespace Sentinel.Core.Monitoring;

/// <summary>
/// The history database (sentinel-history.db): monitoring samples and every alert raised, with
/// times kept as UTC ticks.
/// </summary>
public sealed class SentinelHistoryStore
{
    /// <summary>
    /// The order matters: AddSamples pairs these names by index with its values array, and
    /// ReadSample reads ordinals 1 to 10 in this order, so adding or moving a column means changing
    /// all three together.
    /// </summary>
    private static readonly string[] SampleColumns =
    [
        "cpu_load", "gpu_load", "cpu_temperature", "gpu_temperature", "memory_load", "cpu_frequency",
        "gpu_memory_used", "gpu_memory_total", "download", "upload"
    ];

    /// <summary>
    /// With pooling off, disposing a connection closes the database file at once.
    /// </summary>
    private readonly string _connectionString;

    public SentinelHistoryStore(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // A relative path is resolved once against the current directory, so a later change of
        // working directory does not move the database.
        DatabasePath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = DatabasePath, Pooling = false }.ToString();
        using var connection = Open();
        // IF NOT EXISTS lets every construction run this safely. An existing table keeps its
        // columns; it is not altered to match the list.
        Execute(connection, $"""
            CREATE TABLE IF NOT EXISTS monitoring_samples (timestamp_ticks INTEGER NOT NULL, {string.Join(", ", SampleColumns.Select(column => column + " REAL"))});
            CREATE INDEX IF NOT EXISTS ix_monitoring_samples_time ON monitoring_samples (timestamp_ticks);
            CREATE TABLE IF NOT EXISTS alerts (id TEXT PRIMARY KEY, last_observed_ticks INTEGER NOT NULL, alert_json TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_alerts_last_observed ON alerts (last_observed_ticks);
            """);
    }

    public string DatabasePath { get; }

    public void AddSamples(IReadOnlyCollection<MonitoringSample> samples)
    {
        // An empty batch returns before any connection is opened.
        if (samples.Count == 0) return;
        using var connection = Open();
        // All rows commit together. If a row throws, the transaction is disposed uncommitted, so
        // none of the batch is kept.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.CommandText = $"INSERT INTO monitoring_samples (timestamp_ticks, {string.Join(", ", SampleColumns)}) VALUES ($t, {string.Join(", ", SampleColumns.Select(column => "$" + column))})";
        foreach (var sample in samples)
        {
            command.Parameters.Clear();
            // A Local or Unspecified time is converted to UTC as if it were local time, so every
            // stored tick is UTC.
            command.Parameters.AddWithValue("$t", sample.Timestamp.ToUniversalTime().Ticks);
            // The values must follow the order of SampleColumns; the fields that cannot be null
            // widen to double?.
            double?[] values =
            [
                sample.CpuLoadPercent, sample.GpuLoadPercent, sample.CpuTemperatureC, sample.GpuTemperatureC, sample.MemoryLoadPercent,
                sample.CpuFrequencyMhz, sample.GpuMemoryUsedMb, sample.GpuMemoryTotalMb, sample.DownloadBytesPerSecond, sample.UploadBytesPerSecond
            ];
            for (var index = 0; index < SampleColumns.Length; index++)
            {
                // A missing reading is passed as DBNull so that SQLite stores NULL.
                command.Parameters.AddWithValue("$" + SampleColumns[index], (object?)values[index] ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>The newest samples since the given time, at most maximumCount, oldest first.</summary>
    public IReadOnlyList<MonitoringSample> GetSamples(DateTime sinceUtc, int maximumCount)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // DESC with LIMIT keeps the newest rows, and the reverse below restores time order.
        // Example: five rows since the given time and a maximum of 3 give the three newest, oldest
        // first.
        command.CommandText = $"SELECT timestamp_ticks, {string.Join(", ", SampleColumns)} FROM monitoring_samples WHERE timestamp_ticks >= $since ORDER BY timestamp_ticks DESC LIMIT $limit";
        command.Parameters.AddWithValue("$since", ToTicks(sinceUtc));
        // SQLite treats a negative LIMIT as no limit.
        command.Parameters.AddWithValue("$limit", maximumCount);
        var samples = new List<MonitoringSample>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            samples.Add(ReadSample(reader));
        }

        samples.Reverse();
        return samples;
    }

    /// <summary>The samples taken from fromUtc up to, not including, toUtc, oldest first, read one at a time.</summary>
    public IEnumerable<MonitoringSample> ReadSamples(DateTime fromUtc, DateTime toUtc)
    {
        // As an iterator, this opens the connection only when enumeration starts, and the
        // connection and reader stay open until enumeration ends or the enumerator is disposed.
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The range is half-open, so back-to-back ranges never return the same sample twice.
        command.CommandText = $"SELECT timestamp_ticks, {string.Join(", ", SampleColumns)} FROM monitoring_samples WHERE timestamp_ticks >= $from AND timestamp_ticks < $to ORDER BY timestamp_ticks";
        command.Parameters.AddWithValue("$from", ToTicks(fromUtc));
        command.Parameters.AddWithValue("$to", ToTicks(toUtc));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            yield return ReadSample(reader);
        }
    }

    private static MonitoringSample ReadSample(SqliteDataReader reader)
    {
        // Ordinal 0 is the timestamp and 1 to 10 follow SampleColumns. NULL becomes null, or 0 for
        // the fields that cannot be null.
        double? Read(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetDouble(ordinal);
        return new MonitoringSample
        {
            Timestamp = new DateTime(reader.GetInt64(0), DateTimeKind.Utc),
            CpuLoadPercent = Read(1),
            GpuLoadPercent = Read(2),
            CpuTemperatureC = Read(3),
            GpuTemperatureC = Read(4),
            MemoryLoadPercent = Read(5) ?? 0,
            CpuFrequencyMhz = Read(6),
            GpuMemoryUsedMb = Read(7),
            GpuMemoryTotalMb = Read(8),
            DownloadBytesPerSecond = Read(9) ?? 0,
            UploadBytesPerSecond = Read(10) ?? 0
        };
    }

    /// <summary>Inserts an alert, or updates the one stored under its id.</summary>
    public void SaveAlert(SentinelAlert alert)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Saving an id that already exists replaces its JSON and last-observed time, so repeated
        // saves of one alert keep a single row.
        command.CommandText = """
            INSERT INTO alerts (id, last_observed_ticks, alert_json) VALUES ($id, $last, $json)
            ON CONFLICT (id) DO UPDATE SET last_observed_ticks = excluded.last_observed_ticks, alert_json = excluded.alert_json
            """;
        command.Parameters.AddWithValue("$id", alert.Id);
        command.Parameters.AddWithValue("$last", ToTicks(alert.LastObserved));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(alert));
        command.ExecuteNonQuery();
    }

    /// <summary>The alerts observed since the given time, newest first.</summary>
    public IReadOnlyList<SentinelAlert> GetAlerts(DateTime sinceUtc, int maximumCount)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT alert_json FROM alerts WHERE last_observed_ticks >= $since ORDER BY last_observed_ticks DESC LIMIT $limit";
        command.Parameters.AddWithValue("$since", ToTicks(sinceUtc));
        command.Parameters.AddWithValue("$limit", maximumCount);
        var alerts = new List<SentinelAlert>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A row whose JSON reads as null is skipped; malformed JSON throws.
            if (JsonSerializer.Deserialize<SentinelAlert>(reader.GetString(0)) is { } alert) alerts.Add(alert);
        }

        return alerts;
    }

    /// <summary>The alert stored under the given id, or null.</summary>
    public SentinelAlert? GetAlert(string id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT alert_json FROM alerts WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        // ExecuteScalar gives null when no row matches, which gives a null result.
        return command.ExecuteScalar() is string json ? JsonSerializer.Deserialize<SentinelAlert>(json) : null;
    }

    /// <summary>Removes the samples and ended alerts older than the given time.</summary>
    public void Prune(DateTime olderThanUtc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // One cutoff applies to both tables, and rows exactly at the cutoff stay. An alert keeps
        // its row while its last-observed time is recent.
        command.CommandText = "DELETE FROM monitoring_samples WHERE timestamp_ticks < $before; DELETE FROM alerts WHERE last_observed_ticks < $before";
        command.Parameters.AddWithValue("$before", ToTicks(olderThanUtc));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// MinValue maps straight to 0, so passing it as a lower bound selects every row; any other
    /// time is converted to UTC first.
    /// </summary>
    private static long ToTicks(DateTime time) => time == DateTime.MinValue ? 0 : time.ToUniversalTime().Ticks;

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        // The caller owns the returned connection and disposes it.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }
}
