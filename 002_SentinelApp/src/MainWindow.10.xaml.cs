/*
 * Declares small record types used by the main window, and a maintenance row that wraps a
 * cleaning-target snapshot. The row exposes raw numeric values for sorting and matching localized
 * text for display, both derived from the same snapshot.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Sentinel.App.Localization;
using Sentinel.Core.Alerts;
using Sentinel.Core.AppCloser;
using Sentinel.Core.Benchmark;
using Sentinel.Core.Capture;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.Gpu;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Models;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Network;
using Sentinel.Core.PerformanceLab;
using Sentinel.Core.Processes;
using Sentinel.Core.HardwareMonitoring;
using Sentinel.Core.Recommendations;
using Sentinel.Core.Sensors;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;
using Sentinel.Core.System;
using Sentinel.Core.Appearance;
using Sentinel.Core.Tray;
using Sentinel.Core.SystemIntegration;
using Sentinel.Core.Support;
using Sentinel.Core.Integrations;
using Sentinel.Core.Telemetry;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    public sealed record DriveRow(string Name, string Label, string Detail, double BarWidth);
    private sealed record Issue(string Title, string Detail);
    /// <summary>
    /// Bundles one history analysis: a text for each resource, plus a conclusion, a recommendation
    /// and a status string.
    /// </summary>
    private sealed record DiagnosticHistoryAnalysis(string CpuText, string GpuText, string RamText, string NetworkText, string ConclusionTitle, string Conclusion, string Recommendation, string Status);

    public sealed partial class MaintenanceRow
    {
        /// <summary>
        /// Every display and sort property below reads through this snapshot.
        /// </summary>
        public MaintenanceTargetSnapshot Snapshot { get; }
        /// <summary>
        /// Selection is kept on the row, apart from the snapshot.
        /// </summary>
        public bool IsSelected { get; set; }

        public string DisplayName => Snapshot.DisplayName;
        public string Location => Snapshot.Location;
        /// <summary>
        /// Raw values sort numerically, so rows are not ordered by their formatted strings.
        /// </summary>
        public long SizeSort => Snapshot.ReclaimableBytes;
        public int FileCountSort => Snapshot.FileCount;
        /// <summary>
        /// Three tiers: cleanable is 2, available but not cleanable is 1, otherwise 0. CanClean is
        /// checked first, so a cleanable target ranks 2 even if IsAvailable is false.
        /// </summary>
        public int StateSort => Snapshot.CanClean ? 2 : (Snapshot.IsAvailable ? 1 : 0);
        public string SizeText => FormatMaintenanceBytes(Snapshot.ReclaimableBytes);
        /// <summary>
        /// "N0" uses group separators and no decimals, so under en-US a count of 12345 shows as
        /// "12,345".
        /// </summary>
        public string FileCountText => Snapshot.FileCount.ToString("N0", CultureInfo.CurrentCulture);
        /// <summary>
        /// Follows the same three tiers and order as StateSort, using localized labels.
        /// </summary>
        public string StateText => Snapshot.CanClean
            ? LocalizationService.Current.Get("UI.MainWindow.Disponible")
            : (Snapshot.IsAvailable ? LocalizationService.Current.Get("UI.MainWindow.Partiel") : LocalizationService.Current.Get("UI.DeepCleanPageControl.Indisponible"));
    }
}
