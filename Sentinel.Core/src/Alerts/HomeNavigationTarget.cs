namespace Sentinel.Core.Alerts;

/// <summary>The page a home tile opens; the tiles name it in their tag.</summary>
public enum HomeNavigationTarget
{
    Monitoring,
    Cpu,
    Gpu,
    Memory,
    Storage,
    Processes,
    Ventilateurs,
    GameModeActive,
    Cleaning
}
