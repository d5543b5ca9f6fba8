/*
 * Home page code-behind. The host pushes data in through three update methods: live system
 * figures, the last cleaning scan, and the game mode state. Each method only formats values into
 * the tiles' text blocks. A click on a tile parses the tile's `Tag` into a navigation target and
 * raises `NavigationRequested` so the host can switch pages. Missing or non-finite figures show
 * "--" or an empty string.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Sentinel.App.Localization;
using Sentinel.Core.Alerts;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Models;

namespace Sentinel.App;

/// <summary>
/// The home page (Accueil): a summary tile per area, each opening its page through
/// <see cref="NavigationRequested"/>.
/// </summary>
public partial class HomePageControl : UserControl
{
    public HomePageControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised with the target parsed from the clicked tile's `Tag`.
    /// </summary>
    public event Action<HomeNavigationTarget>? NavigationRequested;

    public void UpdateSnapshot(DashboardSnapshot dashboard)
    {
        var system = dashboard.System;
        var localization = LocalizationService.Current;
        CpuValueText.Text = Percent(system.CpuLoadPercent);
        CpuDetailText.Text = Join(system.CpuName, Temperature(system.CpuTemperatureC));
        GpuValueText.Text = Percent(system.GpuLoadPercent);
        GpuDetailText.Text = Join(system.GpuName, Temperature(system.GpuTemperatureC));
        MemoryValueText.Text = Percent(system.MemoryLoadPercent);
        // Left blank unless both the used and the total memory are known.
        MemoryDetailText.Text = system.UsedMemoryGb is double used && system.TotalMemoryGb is double total
            ? string.Format(CultureInfo.CurrentCulture, "{0:0.0} / {1:0.0} GB", used, total)
            : string.Empty;
        StorageValueText.Text = system.Drives.Count.ToString(CultureInfo.CurrentCulture);
        // The free space is the sum across all drives, formatted with a localised pattern.
        StorageDetailText.Text = system.Drives.Count == 0
            ? string.Empty
            : string.Format(CultureInfo.CurrentCulture, localization.Get("UI.Home.Storage.Free"),
                system.Drives.Sum(drive => drive.FreeGb));
        ProcessesValueText.Text = dashboard.Processes.Count.ToString("N0", CultureInfo.CurrentCulture);
        NetworkValueText.Text = $"↓ {Rate(system.DownloadBytesPerSecond)}  ↑ {Rate(system.UploadBytesPerSecond)}";
        // The timestamp is converted to local time before display.
        SummaryText.Text = string.Format(CultureInfo.CurrentCulture, localization.Get("UI.Home.Updated"), system.Timestamp.ToLocalTime());
    }

    public void UpdateCleaningStatus(MaintenanceScanResult? scan)
    {
        var localization = LocalizationService.Current;
        if (scan is null)
        {
            CleaningValueText.Text = "--";
            CleaningDetailText.Text = localization.Get("UI.Home.Cleaning.NotAnalyzed");
            return;
        }

        CleaningValueText.Text = Bytes(scan.ReclaimableBytes);
        CleaningDetailText.Text = string.Format(CultureInfo.CurrentCulture, localization.Get("UI.Home.Cleaning.Files"), scan.FileCount);
    }

    public void UpdateGameModeStatus(bool active)
    {
        GameModeStatusText.Text = LocalizationService.Current.Get(active ? "UI.Home.GameMode.On" : "UI.Home.GameMode.Off");
    }

    private void Tile_MouseLeftButtonUp(object sender, MouseButtonEventArgs eventArgs)
    {
        // The `Tag` must parse as a `HomeNavigationTarget`; any other tag is ignored.
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse<HomeNavigationTarget>(tag, out var target))
        {
            NavigationRequested?.Invoke(target);
        }
    }

    private static string Percent(double? value) => value is double v && double.IsFinite(v) ? $"{v:0} %" : "--";

    /// <summary>
    /// Zero or negative readings count as missing, so `Join` shows only the device name.
    /// </summary>
    private static string Temperature(double? value) => value is double v && double.IsFinite(v) && v > 0 ? $"{v:0} °C" : string.Empty;

    /// <summary>
    /// For example, a name with an empty temperature gives just the name, and a blank name gives
    /// just the temperature.
    /// </summary>
    private static string Join(string? first, string second) =>
        string.IsNullOrWhiteSpace(first) ? second : string.IsNullOrEmpty(second) ? first : $"{first} · {second}";

    private static string Rate(double? bytesPerSecond)
    {
        var value = bytesPerSecond is double v && double.IsFinite(v) && v > 0 ? v : 0;
        // Missing or negative rates count as 0. For example, 1,572,864 B/s shows "1.5 MB/s" and
        // 51,200 B/s shows "50 KB/s".
        return value >= 1024 * 1024 ? $"{value / (1024 * 1024):0.0} MB/s" : $"{value / 1024:0} KB/s";
    }

    /// <summary>
    /// 1 GiB and up shows two decimals in GB; below that, one decimal in MB. For example,
    /// 536,870,912 bytes shows "512.0 MB".
    /// </summary>
    private static string Bytes(long bytes) => bytes >= 1024L * 1024 * 1024
        ? $"{bytes / (1024d * 1024 * 1024):0.00} GB"
        : $"{bytes / (1024d * 1024):0.0} MB";
}
