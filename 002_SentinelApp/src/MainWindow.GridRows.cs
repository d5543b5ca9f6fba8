/*
 * Defines the history-chart series for CPU, GPU, RAM and network, a helper that synchronizes and
 * then reads monitoring samples, and nested row classes that wrap process, alert, storage,
 * startup, diagnostic and maintenance snapshots for display in grids. Each row keeps its source
 * snapshot and adds display text plus separate numeric sort keys. Missing or blank values become
 * placeholders such as "--" or localized text. Missing numbers become low sentinel values, so
 * unknown entries sort together at one end. Some rows fix their strings in the constructor, while
 * others compute them from the snapshot and LocalizationService.Current on every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Sentinel.App.Localization;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Processes;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Startup;
using Sentinel.Core.Storage;
using Sentinel.Core.Services;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A fixed 0–100 range whose labels are formatted as percentages.
    /// </summary>
    private static readonly MonitoringChartScale PercentScale = new(0d, 100d, MonitoringChartValueFormat.Percent);
    /// <summary>
    /// Series labels are resolved through LocalizationService once, when these static fields are
    /// first initialized. Each selector passes the raw sample value through a Valid* helper before
    /// plotting. The frequency series is drawn on the secondary axis, so its MHz values do not
    /// share a scale with the percent and °C series.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> CpuSeries =
    [
        new(LocalizationService.Current.Get("UI.HistoryPageControl.Charge"), Color.FromRgb(255, 46, 136), static sample => ValidPercent(sample.CpuLoadPercent)),
        new(LocalizationService.Current.Get("UI.HistoryPageControl.Temperature.C"), Color.FromRgb(255, 165, 75), static sample => ValidTemperature(sample.CpuTemperatureC)),
        new(LocalizationService.Current.Get("UI.MainWindow.Frequence.620"), Color.FromRgb(109, 215, 168), static sample => ValidFrequency(sample.CpuFrequencyMhz),
            Axis: MonitoringChartAxis.Secondary)
    ];
    /// <summary>
    /// The VRAM series uses the GpuMemoryPercent method group as its selector, where the other
    /// series use inline lambdas over a single sample field.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> GpuSeries =
    [
        new(LocalizationService.Current.Get("UI.HistoryPageControl.Charge"), Color.FromRgb(255, 46, 136), static sample => ValidPercent(sample.GpuLoadPercent)),
        new(LocalizationService.Current.Get("UI.HistoryPageControl.Temperature.C"), Color.FromRgb(255, 165, 75), static sample => ValidTemperature(sample.GpuTemperatureC)),
        new(LocalizationService.Current.Get("UI.MainWindow.VRAM.621"), Color.FromRgb(114, 167, 255), GpuMemoryPercent)
    ];
    private static readonly IReadOnlyList<MonitoringChartSeries> RamSeries =
    [
        new(
            LocalizationService.Current.Get("UI.HistoryPageControl.Utilisation.183"),
            Color.FromRgb(255, 46, 136),
            sample => ValidPercent(sample.MemoryLoadPercent))
    ];
    /// <summary>
    /// Both series plot byte-per-second rates filtered through ValidNonNegative, and neither is
    /// placed on the secondary axis.
    /// </summary>
    private static readonly IReadOnlyList<MonitoringChartSeries> NetworkSeries =
    [
        new(LocalizationService.Current.Get("UI.MainWindow.Telechargement"), Color.FromRgb(255, 46, 136), static sample => ValidNonNegative(sample.DownloadBytesPerSecond)),
        new("Envoi", Color.FromRgb(109, 215, 168), static sample => ValidNonNegative(sample.UploadBytesPerSecond))
    ];
    /// <summary>
    /// One static client is shared by every MainWindow instance instead of being created per
    /// request.
    /// </summary>
    private static readonly HttpClient UpdateHttpClient = new();

    /// <summary>
    /// Synchronization runs before the read, so the returned samples come after any change it made
    /// for the current window. The flag reports whether the synchronization with the service succeeded.
    /// </summary>
    private (bool Synchronized, IReadOnlyList<MonitoringSample> Samples) GetMonitoringViewState()
    {
        // Both calls receive the same _monitoringWindow, so the read covers the range that was
        // just synchronized. The read runs even when synchronization returns false, so the caller
        // still gets whatever samples are already available, along with the failure flag.
        var synchronized = _monitor.SynchronizeMonitoringSamples(_monitoringWindow);
        var samples = _monitor.GetMonitoringSamples(_monitoringWindow);
        return (synchronized, samples);
    }

    /// <summary>
    /// Wraps one ProcessSnapshot for the process grid. Identity strings are trimmed and given
    /// placeholders once in the constructor. Numeric texts and sort keys are recomputed from
    /// Snapshot each time they are read.
    /// </summary>
    public sealed class ProcessRow
    {
        public ProcessRow(ProcessSnapshot snapshot)
        {
            Snapshot = snapshot;
            Name = TextOrPlaceholder(
                snapshot.Name,
                LocalizationService.Current.Get("UI.MainWindow.Processus.sans.nom"));
            UserName = TextOrPlaceholder(snapshot.UserName);
            Publisher = TextOrPlaceholder(snapshot.Publisher);
            ExecutablePath = TextOrPlaceholder(snapshot.ExecutablePath);
            FileDescription = TextOrPlaceholder(snapshot.FileDescription);
            ProductName = TextOrPlaceholder(snapshot.ProductName);
            FileVersion = TextOrPlaceholder(snapshot.FileVersion);
            PriorityText = TextOrPlaceholder(snapshot.Priority);
        }

        public ProcessSnapshot Snapshot { get; }
        public int ProcessId => Snapshot.ProcessId;
        public string Name { get; }
        public string UserName { get; }
        public string Publisher { get; }
        public string ExecutablePath { get; }
        public string FileDescription { get; }
        public string ProductName { get; }
        public string FileVersion { get; }
        public string PriorityText { get; }
        /// <summary>
        /// Only null maps to -1, so a process with no reading sorts below one measured at 0.0 in
        /// ascending order. A non-null value is used as it is, even where the matching text shows
        /// "--".
        /// </summary>
        public double CpuSort => Snapshot.CpuPercent ?? -1d;
        public long MemorySort => Snapshot.WorkingSetBytes ?? -1L;
        public double DiskSort => Snapshot.DiskBytesPerSecond ?? -1d;
        public double NetworkSort => Snapshot.NetworkBytesPerSecond ?? -1d;
        /// <summary>
        /// Only finite, non-negative values are shown: 12.345 becomes "12.3 %", while NaN, infinity
        /// or a negative value becomes "--".
        /// </summary>
        public string CpuText => Snapshot.CpuPercent is { } value && double.IsFinite(value) && value >= 0
            ? $"{value:0.0} %"
            : "--";
        public string MemoryText => OptionalBytes(Snapshot.WorkingSetBytes);
        public string PrivateMemoryText => OptionalBytes(Snapshot.PrivateMemoryBytes);
        public string DiskReadText => OptionalRate(Snapshot.DiskReadBytesPerSecond);
        public string DiskWriteText => OptionalRate(Snapshot.DiskWriteBytesPerSecond);
        public string DiskText => OptionalRate(Snapshot.DiskBytesPerSecond);
        public string NetworkText => OptionalRate(Snapshot.NetworkBytesPerSecond);
        /// <summary>
        /// A negative thread count is treated as unknown. Valid counts use current-culture group
        /// separators, for example 1234 as "1,234" under en-US.
        /// </summary>
        public string ThreadCountText => Snapshot.ThreadCount is { } threads && threads >= 0
            ? threads.ToString("N0", CultureInfo.CurrentCulture)
            : "--";
        /// <summary>
        /// "g" is the current culture's short date plus short time pattern.
        /// </summary>
        public string StartTimeText => Snapshot.StartTime is { } started
            ? started.ToString("g", CultureInfo.CurrentCulture)
            : "--";

        /// <summary>
        /// Null, empty and whitespace-only values all take the placeholder; anything else is
        /// trimmed, so "  svchost " becomes "svchost". The default placeholder is "--", and Name
        /// passes a localized one instead.
        /// </summary>
        private static string TextOrPlaceholder(string? value, string placeholder = "--")
            => string.IsNullOrWhiteSpace(value)
                ? placeholder
                : value.Trim();
    }

    /// <summary>
    /// isCurrentlyActive comes from the caller, separate from the alert record. Source, message and
    /// action are translated on every read, so they follow the current language.
    /// </summary>
    public sealed class AlertRow
    {
        public AlertRow(SentinelAlert alert, bool isCurrentlyActive)
        {
            Alert = alert;
            IsCurrentlyActive = isCurrentlyActive;
        }

        public SentinelAlert Alert { get; }
        public bool IsCurrentlyActive { get; }
        public bool IsAcknowledged => Alert.IsAcknowledged;
        public string Source => LocalizationService.Current.Translate(Alert.Source);
        public string Message => LocalizationService.Current.Translate(Alert.Message);
        public string RecommendedAction =>
            LocalizationService.Current.Translate(Alert.RecommendedAction);
        public int SeveritySort => (int)Alert.Severity;
        public DateTime LastObservedSort => Alert.LastObserved;
        /// <summary>
        /// A missing value maps to double.MinValue, so alerts without a measurement sort first in
        /// ascending order.
        /// </summary>
        public double MetricSort => Alert.Value ?? double.MinValue;
        /// <summary>
        /// Acknowledgement is checked first, so an alert that is both acknowledged and active gets
        /// 1, not 2. Unacknowledged active alerts get 2 and unacknowledged inactive ones get 0.
        /// StateText follows the same precedence.
        /// </summary>
        public int StateSort => IsAcknowledged ? 1 : (IsCurrentlyActive ? 2 : 0);
        public string StateText =>
            IsAcknowledged
                ? LocalizationService.Current.Get("UI.MainWindow.Acquittee")
                : (IsCurrentlyActive
                    ? LocalizationService.Current.Get("UI.MainWindow.En.cours")
                    : LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Terminee"));
        public string SeverityText => MainWindow.Translate(Alert.Severity);
        /// <summary>
        /// Both timestamps are converted to local time and formatted with patterns taken from
        /// localization, so each language controls the layout. The first-observed pattern and the
        /// last-observed pattern are separate localized entries.
        /// </summary>
        public string FirstObservedText => Alert.FirstObserved.ToLocalTime()
            .ToString(LocalizationService.Current.Get("UI.MainWindow.dd.MM.yyyy.HH.mm.ss.1003"), CultureInfo.CurrentCulture);
        public string LastObservedText => Alert.LastObserved.ToLocalTime()
            .ToString(LocalizationService.Current.Get("UI.MainWindow.dd.MM.HH.mm.ss"), CultureInfo.CurrentCulture);
        /// <summary>
        /// A null, NaN or infinite value shows the unavailable text. This check guarantees
        /// BuildMetricText only runs with a finite value, which its null-forgiving access depends
        /// on.
        /// </summary>
        public string MetricText => !Alert.Value.HasValue || !double.IsFinite(Alert.Value.Value)
            ? LocalizationService.Current.Get("UI.MainWindow.Mesure.indisponible")
            : BuildMetricText();

        /// <summary>
        /// With no finite threshold the formatted value is returned alone. Otherwise both the value
        /// and the threshold are formatted with the alert's unit and merged through the
        /// two-argument "seuil" template.
        /// </summary>
        private string BuildMetricText()
        {
            var value = FormatMetric(Alert.Value!.Value, Alert.Unit);
            if (!Alert.Threshold.HasValue || !double.IsFinite(Alert.Threshold.Value))
            {
                return value;
            }

            var threshold = FormatMetric(Alert.Threshold.Value, Alert.Unit);
            return LocalizationService.Current.Format("UI.MainWindow.0.seuil.1", value, threshold);
        }
    }

    /// <summary>
    /// Wraps one physical disk snapshot. Model, firmware, device path and bus type are fixed in the
    /// constructor, while every other text is derived from Snapshot on read.
    /// </summary>
    public sealed class StorageRow
    {
        public StorageRow(StorageSnapshot snapshot)
        {
            Snapshot = snapshot;
            Model = string.IsNullOrWhiteSpace(snapshot.Model)
                ? LocalizationService.Current.Get("UI.MainWindow.Modele.indisponible")
                : snapshot.Model;
            Firmware = string.IsNullOrWhiteSpace(snapshot.Firmware) ? "--" : snapshot.Firmware;
            DevicePath = string.IsNullOrWhiteSpace(snapshot.DevicePath) ? "--" : snapshot.DevicePath;
            BusType = string.IsNullOrWhiteSpace(snapshot.BusType) ? "--" : snapshot.BusType;
        }

        public StorageSnapshot Snapshot { get; }
        public int DriveNumber => Snapshot.PhysicalDriveNumber;
        public string DiskText => LocalizationService.Current.Format("UI.MainWindow.Disque.0", DriveNumber);
        public string Model { get; }
        public string Firmware { get; }
        public string DevicePath { get; }
        public string BusType { get; }
        /// <summary>
        /// Capacity is unsigned, so an unknown capacity becomes 0 and sorts together with a
        /// zero-byte disk. Unknown temperature uses double.MinValue and unknown life uses -1, so
        /// both sort below any real reading.
        /// </summary>
        public ulong CapacitySort => Snapshot.TotalBytes ?? 0;
        public double TemperatureSort => Snapshot.TemperatureCelsius ?? double.MinValue;
        public int LifeSort => Snapshot.RemainingLifePercent ?? -1;
        public int HealthSort => (int)Snapshot.HealthStatus;
        /// <summary>
        /// True as soon as any one of the four SMART-derived fields has a value, even if the other
        /// three are missing.
        /// </summary>
        public bool HasSmartData =>
            Snapshot.TemperatureCelsius.HasValue
            || Snapshot.RemainingLifePercent.HasValue
            || Snapshot.PowerOnHours.HasValue
            || Snapshot.PowerCycleCount.HasValue;
        /// <summary>
        /// Any kind other than the three listed, including an undetermined one, shows "--".
        /// </summary>
        public string KindText => Snapshot.DeviceKind switch
        {
            StorageDeviceKind.Hdd => "HDD",
            StorageDeviceKind.Solid => "SSD",
            StorageDeviceKind.Nvme => "NVMe",
            _ => "--"
        };
        public string CapacityText => FormatStorageBytes(Snapshot.TotalBytes);
        /// <summary>
        /// The "0" format rounds to whole degrees, so 41.6 shows as "42 °C". A non-finite reading
        /// shows "--".
        /// </summary>
        public string TemperatureText => Snapshot.TemperatureCelsius is { } value && double.IsFinite(value)
            ? $"{value:0} °C"
            : "--";
        public string LifeText => Snapshot.RemainingLifePercent is { } value
            ? $"{value} %"
            : "--";
        public string HealthText => Snapshot.HealthStatus switch
        {
            StorageHealthStatus.Healthy => LocalizationService.Current.Get("UI.MainWindow.Sain"),
            StorageHealthStatus.Warning => LocalizationService.Current.Get("UI.MainWindow.Attention"),
            StorageHealthStatus.Critical => LocalizationService.Current.Get("UI.MainWindow.Critique"),
            _ => LocalizationService.Current.Get("UI.MainWindow.Inconnue")
        };
        /// <summary>
        /// Lists only the root paths, for example "C:\, D:\". VolumeDetails below builds the longer
        /// per-volume text with FormatVolume.
        /// </summary>
        public string VolumeSummary => Snapshot.Volumes.Count == 0
            ? "--"
            : string.Join(", ", Snapshot.Volumes.Select(static volume => volume.RootPath));
        public string VolumeDetails => Snapshot.Volumes.Count == 0
            ? "indisponibles"
            : string.Join("  ·  ", Snapshot.Volumes.Select(FormatVolume));
        /// <summary>
        /// Shows the hours along with a whole-day equivalent. For example, 1000 hours gives 1000 /
        /// 24 ≈ 41.67, shown as "1,000 h (42 j)" with en-US separators.
        /// </summary>
        public string PowerOnText => Snapshot.PowerOnHours is { } hours
            ? $"{hours:N0} h ({hours / 24d:0} j)"
            : "--";
        public string PowerCycleText => Snapshot.PowerCycleCount is { } cycles
            ? cycles.ToString("N0", CultureInfo.CurrentCulture)
            : "--";
        /// <summary>
        /// A blank ReadError means the read completed. Otherwise the error text is inserted into
        /// the partial-data message.
        /// </summary>
        public string StatusDetail => string.IsNullOrWhiteSpace(Snapshot.ReadError)
            ? LocalizationService.Current.Get("UI.MainWindow.Lecture.terminee.Les.informations.affichees.proviennent.du")
            : LocalizationService.Current.Format("UI.MainWindow.Donnees.partielles.0", Snapshot.ReadError);

        /// <summary>
        /// Each missing part of a volume is replaced by its own localized fallback before the parts
        /// are joined as "root label · filesystem · free · usage". Free space goes through
        /// FormatStorageBytes, and usage percent goes through a localized template.
        /// </summary>
        private static string FormatVolume(StorageVolumeSnapshot volume)
        {
            var label = string.IsNullOrWhiteSpace(volume.Label)
                ? LocalizationService.Current.Get("UI.MainWindow.sans.nom")
                : volume.Label;
            var fileSystem = string.IsNullOrWhiteSpace(volume.FileSystem)
                ? LocalizationService.Current.Get("UI.MainWindow.FS")
                : volume.FileSystem;
            var free = volume.FreeBytes is null
                ? LocalizationService.Current.Get("UI.MainWindow.libre")
                : LocalizationService.Current.Format("UI.MainWindow.0.libres", FormatStorageBytes(volume.FreeBytes));
            var usage = volume.UsedPercent is { } percent && double.IsFinite(percent)
                ? LocalizationService.Current.Format("UI.MainWindow.0.0.utilise", percent)
                : LocalizationService.Current.Get("UI.MainWindow.utilisation");
            return $"{volume.RootPath} {label} · {fileSystem} · {free} · {usage}";
        }
    }

    /// <summary>
    /// Wraps one startup entry. Name, publisher and command are set once, and impact, state, source
    /// and scope texts are mapped from Snapshot enums on read.
    /// </summary>
    public sealed class StartupRow
    {
        public StartupRow(StartupItem snapshot)
        {
            Snapshot = snapshot;
            Name = string.IsNullOrWhiteSpace(snapshot.Name)
                ? LocalizationService.Current.Get("UI.MainWindow.Entree.sans.nom")
                : snapshot.Name;
            Publisher = string.IsNullOrWhiteSpace(snapshot.Publisher) ? "--" : snapshot.Publisher;
            Command = string.IsNullOrWhiteSpace(snapshot.Command) ? "--" : snapshot.Command;
        }

        public StartupItem Snapshot { get; }
        public string Name { get; }
        public string Publisher { get; }
        public string Command { get; }
        public int ImpactSort => (int)Snapshot.ImpactLevel;
        public string ImpactText => Snapshot.ImpactLevel switch
        {
            StartupImpactLevel.Low => LocalizationService.Current.Get("UI.MainWindow.FAIBLE"),
            StartupImpactLevel.Medium => LocalizationService.Current.Get("UI.MainWindow.MOYEN"),
            StartupImpactLevel.High => LocalizationService.Current.Get("UI.MainWindow.FORT"),
            StartupImpactLevel.Critical => LocalizationService.Current.Get("UI.MainWindow.CRITIQUE"),
            _ => LocalizationService.Current.Get("UI.MainWindow.NON.MESURE.1024")
        };
        /// <summary>
        /// Each impact level maps to a hex colour string, with grey for an unmeasured level.
        /// </summary>
        public string ImpactColor => Snapshot.ImpactLevel switch
        {
            StartupImpactLevel.Low => "#6DD7A8",
            StartupImpactLevel.Medium => "#FFD166",
            StartupImpactLevel.High => "#FF9F43",
            StartupImpactLevel.Critical => "#FF5C5C",
            _ => "#676B78"
        };
        public string ImpactToolTip
        {
            get
            {
                // A tooltip with figures needs all three measurement fields. If any one is null,
                // the "no measurement" text is shown instead.
                if (Snapshot.ImpactCpuMilliseconds is null
                    || Snapshot.ImpactDiskBytes is null
                    || Snapshot.ImpactMeasuredAt is null)
                {
                    return LocalizationService.Current.Get("UI.MainWindow.Aucune.mesure.Windows.disponible.pour.cette.entree");
                }

                // Compared against local DateTime.Now: a measurement taken more than 90 days ago
                // gets the historical label appended, and a newer one gets an empty string.
                var staleLabel = Snapshot.ImpactMeasuredAt.Value < DateTime.Now.AddDays(-90)
                    ? LocalizationService.Current.Get("UI.MainWindow.mesure.historique")
                    : string.Empty;
                return LocalizationService.Current.Format(
                    "UI.MainWindow.CPU.0.0.ms.Disque.1.Mesure.Windows.2.dd.MM.yyyy.3",
                    Snapshot.ImpactCpuMilliseconds.Value,
                    FormatImpactDisk(Snapshot.ImpactDiskBytes.Value),
                    Snapshot.ImpactMeasuredAt.Value,
                    staleLabel);
            }
        }

        /// <summary>
        /// Values of 1 MiB and above go to the MiB template, and smaller ones to the KiB template.
        /// For example, 3,145,728 bytes passes 3 to the MiB template, and 512,000 bytes passes 500
        /// to the KiB template.
        /// </summary>
        private static string FormatImpactDisk(long bytes)
            => bytes >= 1_048_576
                ? LocalizationService.Current.Format("UI.MainWindow.0.0.0.Mio", bytes / 1_048_576d)
                : LocalizationService.Current.Format("UI.MainWindow.0.0.Kio", bytes / 1024d);
        /// <summary>
        /// Unknown state sorts lowest (0), then disabled (1), then enabled (2).
        /// </summary>
        public int StateSort => Snapshot.IsEnabled is null ? 0 : (Snapshot.IsEnabled.Value ? 2 : 1);
        /// <summary>
        /// This key ranks differently from StateSort: a missing executable is 0, an unverifiable
        /// one is 1 and a present one is 2.
        /// </summary>
        public int ExecutableStateSort => Snapshot.ExecutableExists is null ? 1 : (Snapshot.ExecutableExists.Value ? 2 : 0);
        public string StateText => Snapshot.IsEnabled switch
        {
            true => LocalizationService.Current.Get("UI.MainWindow.Activee"),
            false => LocalizationService.Current.Get("UI.MainWindow.Desactivee"),
            null => LocalizationService.Current.Get("UI.MainWindow.Inconnue")
        };
        /// <summary>
        /// Scheduled tasks pick one of two labels depending on RequiresAdministrator. Any unlisted
        /// source shows "--".
        /// </summary>
        public string SourceText => Snapshot.Source switch
        {
            StartupItemSource.RunRegistry => LocalizationService.Current.Get("UI.MainWindow.Registre.Run"),
            StartupItemSource.RunOnceRegistry => LocalizationService.Current.Get("UI.MainWindow.Registre.RunOnce"),
            StartupItemSource.StartupFolder => LocalizationService.Current.Get("UI.MainWindow.Dossier.Demarrage"),

StartupItemSource.ScheduledTask => LocalizationService.Current.Get(
    Snapshot.RequiresAdministrator
        ? "UI.Startup.Source.TaskAdministrator"
        : "UI.Startup.Source.Task"),

StartupItemSource.WindowsService =>
    LocalizationService.Current.Get("UI.Startup.Source.Service"),

_ => "--"
        };

        public string ScopeText => Snapshot.Scope switch
        {
            StartupItemScope.CurrentUser => LocalizationService.Current.Get("UI.Startup.Scope.CurrentUser"),
            StartupItemScope.AllUsers => LocalizationService.Current.Get("UI.MainWindow.Tous.utilisateurs"),
            _ => "--"
        };
        public string ExecutableStateText => Snapshot.ExecutableExists switch
        {
            true => LocalizationService.Current.Get("UI.MainWindow.Present"),
            false => LocalizationService.Current.Get("UI.MainWindow.Introuvable"),
            null => LocalizationService.Current.Get("UI.MainWindow.Non.verifiable")
        };
    }

    /// <summary>
    /// All values are computed once in the constructor and stored, so this row's text does not
    /// change if the language changes after the row is built.
    /// </summary>
    public sealed class DiagnosticFindingRow
    {
        public DiagnosticFindingRow(DiagnosticFinding finding)
        {
            SeverityText = MainWindow.Translate(finding.Severity);
            SeveritySort = (int)finding.Severity;
            Source = string.IsNullOrWhiteSpace(finding.Source) ? "--" : finding.Source;
            Message = finding.Message;
            MetricSort = finding.Value ?? double.MinValue;
            // A null or non-finite value stops early with "--". MetricSort has already been set
            // from the raw value, with null becoming double.MinValue.
            if (finding.Value is not { } value || !double.IsFinite(value))
            {
                MetricText = "--";
                return;
            }

            var metric = MainWindow.FormatMetric(value, finding.Unit);
            // With a finite threshold, the value and threshold share the unit and the "seuil"
            // template used by AlertRow. Without one, only the formatted value is shown.
            if (finding.Threshold is { } threshold && double.IsFinite(threshold))
            {
                MetricText = LocalizationService.Current.Format("UI.MainWindow.0.seuil.1", metric, MainWindow.FormatMetric(threshold, finding.Unit));
                return;
            }

            MetricText = metric;
        }

        public string SeverityText { get; }
        public int SeveritySort { get; }
        public string Source { get; }
        public string Message { get; }
        public string MetricText { get; }
        public double MetricSort { get; }
    }

    public sealed partial class MaintenanceRow
    {
        /// <summary>
        /// A target starts selected only when it can be cleaned and has more than zero reclaimable
        /// bytes. The selection can then be changed through the IsSelected setter.
        /// </summary>
        public MaintenanceRow(MaintenanceTargetSnapshot snapshot)
        {
            Snapshot = snapshot;
            IsSelected = snapshot.CanClean && snapshot.ReclaimableBytes > 0;
        }

        public MaintenanceTargetSnapshot Snapshot { get; }
        public bool IsSelected { get; set; }
    }
}
