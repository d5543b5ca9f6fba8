using Sentinel.Core.Runtime;

namespace Sentinel.Tray;

/// <summary>
/// What the tray shows, as the service last answered. While the service does not answer, the
/// tooltip says so and the two game mode switches are greyed.
/// </summary>
internal sealed record SentinelTrayMenuState(bool ServiceAvailable, string ToolTip, bool GameModeEnabled, bool AutomationEnabled)
{
    public static SentinelTrayMenuState Unavailable() =>
        new(false, Lines(SentinelTrayText.Get("Tray.ToolTip.ServiceUnavailable")), false, false);

    /// <summary>The title, then one line per known reading: CPU, GPU, memory, then the active alerts.</summary>
    public static string DescribeSnapshot(SentinelRuntimeSnapshot snapshot)
    {
        var lines = new List<string>();
        if (snapshot.System is { } system)
        {
            if (system.CpuLoadPercent is not null || system.CpuTemperatureC is not null)
            {
                lines.Add(SentinelTrayText.Format("Tray.ToolTip.Cpu", Reading(system.CpuLoadPercent), Reading(system.CpuTemperatureC)));
            }

            if (system.GpuLoadPercent is not null || system.GpuTemperatureC is not null)
            {
                lines.Add(SentinelTrayText.Format("Tray.ToolTip.Gpu", Reading(system.GpuLoadPercent), Reading(system.GpuTemperatureC)));
            }

            if (system.MemoryLoadPercent is not null)
            {
                lines.Add(SentinelTrayText.Format("Tray.ToolTip.Memory", Reading(system.MemoryLoadPercent)));
            }
        }

        if (snapshot.ActiveAlerts.Count > 0)
        {
            lines.Add(SentinelTrayText.Format("Tray.ToolTip.Alerts", snapshot.ActiveAlerts.Count));
        }

        return Lines([.. lines]);
    }

    private static object Reading(double? value) => value is { } known ? Math.Round(known) : "–";

    private static string Lines(params string[] lines) =>
        string.Join(Environment.NewLine, lines.Prepend(SentinelTrayText.Get("Tray.Title")));
}

/// <summary>
/// The tray menu's work without its controls: reads the state it shows from the service and turns
/// game mode and automatic game mode. A switch sends the opposite of what the service last said.
/// </summary>
internal sealed class SentinelTrayController
{
    private readonly SentinelTrayServiceClient _client;

    public SentinelTrayController(SentinelTrayServiceClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public SentinelTrayMenuState State { get; private set; } = SentinelTrayMenuState.Unavailable();

    /// <summary>A service that answers but has no reading yet gives a waiting tooltip; one that does not answer, the unavailable state.</summary>
    public async Task<SentinelTrayMenuState> RefreshAsync()
    {
        try
        {
            var gameMode = await _client.GetGameModeAsync();
            var automation = await _client.GetGameModeAutomationAsync();
            string toolTip;
            try
            {
                toolTip = SentinelTrayMenuState.DescribeSnapshot(await _client.GetRuntimeSnapshotAsync());
            }
            catch (SentinelTrayServiceException exception) when (exception.Code == "snapshot_unavailable")
            {
                toolTip = SentinelTrayText.Get("Tray.Title") + Environment.NewLine + SentinelTrayText.Get("Tray.ToolTip.Waiting");
            }

            return State = new SentinelTrayMenuState(true, toolTip, gameMode.IsEnabled, automation.Enabled);
        }
        catch (SentinelTrayServiceException)
        {
            return State = SentinelTrayMenuState.Unavailable();
        }
    }

    /// <summary>Throws SentinelTrayServiceException when the service refuses or does not answer; the state is then unchanged.</summary>
    public async Task<SentinelTrayMenuState> ToggleGameModeAsync()
    {
        var policy = await _client.SetGameModeAsync(!State.GameModeEnabled);
        return State = State with { GameModeEnabled = policy.IsEnabled };
    }

    public async Task<SentinelTrayMenuState> ToggleAutomationAsync()
    {
        var automation = await _client.SetGameModeAutomationAsync(!State.AutomationEnabled);
        return State = State with { AutomationEnabled = automation.Enabled };
    }
}
