// Stand-in for the Windows event log entries of shutdowns (Kernel-Power 41, EventLog 6008, BugCheck 1001, WHEA-Logger, display driver 4101, LiveKernelEvent): lists the ShutdownEvent records (*.json, one event or an array each) of the folder named by SENTINEL_EVENT_LOG_STANDIN, or nothing when it is unset.
using System.Text.Json;

namespace Sentinel.Core.CrashJournal;

public sealed class WindowsEventLogShutdownSource : IShutdownEventSource
{
    public const string FolderVariable = "SENTINEL_EVENT_LOG_STANDIN";

    public IReadOnlyList<ShutdownEvent> ReadSince(DateTime sinceUtc)
    {
        var folder = Environment.GetEnvironmentVariable(FolderVariable);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return [];
        }

        var events = new List<ShutdownEvent>();
        foreach (var file in Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal))
        {
            var text = File.ReadAllText(file).TrimStart();
            events.AddRange(text.StartsWith('[')
                ? JsonSerializer.Deserialize<ShutdownEvent[]>(text) ?? []
                : [JsonSerializer.Deserialize<ShutdownEvent>(text) ?? throw new InvalidDataException($"{file} : événement vide.")]);
        }

        return [.. events.Where(item => item.TimeUtc >= sinceUtc).OrderBy(item => item.TimeUtc)];
    }
}
