/*
 * Describes the monitoring charts and wraps the app's snapshot records in row models the UI can
 * display. Four static series lists tell the CPU, GPU, RAM and network history charts which
 * MonitoringSample value to plot, with what label, colour and axis. Each value passes through a
 * validation helper first. ReadMonitoringSamples synchronizes the sample store for the current
 * window and then reads it. Each row class exposes ready-to-show text plus a numeric sort key for
 * each column. Missing or non-finite values become "--" or a localized placeholder in the text,
 * and -1, 0 or double.MinValue in the sort keys, so those rows gather at one end when sorted.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Brushes = System.Windows.Media.Brushes;
using Sentinel.App.Localization;
using ListBox = System.Windows.Controls.ListBox;
using WpfViewResources = System.Windows.Resources;
using SentinelCore = Sentinel.Core;
using Sentinel.Core.Processes;
using Sentinel.Core.Settings;
using Sentinel.Core.Monitoring;
using Sentinel.Core.Services;
using Sentinel.Core.Storage;
using Sentinel.Core.Alerts;
using Sentinel.Core.Startup;
using Sentinel.Core.Uninstall;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.Jeux;
using Sentinel.Core.Tray;
using Sentinel.Core.FanControl;
using Sentinel.Core.WinApi;
using Sentinel.Core.Optimization;
using Forms = System.Windows.Forms;
using Sentinel.Core.Updates;

namespace Sentinel.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A fixed 0–100 scale with percent formatting, created once and shared by every window
        /// instance.
        /// </summary>
        private static readonly MonitoringChartScale PercentScale = new(0, 100, MonitoringChartValueFormat.Percent);
        /// <summary>
        /// Load and temperature share the primary axis; frequency is on the secondary axis, so its
        /// MHz values are scaled separately. The series labels are looked up once, when the static
        /// fields are initialized, and kept as they were at that moment.
        /// </summary>
        private static readonly IReadOnlyList<MonitoringChartSeries> CpuSeries = new[] { new MonitoringChartSeries(LocalizationService.Current.Get("UI.HistoryPageControl.Charge"), System.Windows.Media.Color.FromRgb(255, 46, 136), sample => ValidPercent(sample.CpuLoadPercent), MonitoringChartAxis.Primary), new MonitoringChartSeries(LocalizationService.Current.Get("UI.HistoryPageControl.Temperature.C"), System.Windows.Media.Color.FromRgb(255, 165, 75), sample => ValidTemperature(sample.CpuTemperatureC), MonitoringChartAxis.Primary), new MonitoringChartSeries(LocalizationService.Current.Get("UI.MainWindow.Frequence.620"), System.Windows.Media.Color.FromRgb(109, 215, 168), sample => ValidFrequency(sample.CpuFrequencyMhz), MonitoringChartAxis.Secondary) };
        /// <summary>
        /// All three GPU series share the primary axis. The VRAM series passes GpuMemoryPercent
        /// directly as its selector, while load and temperature go through ValidPercent and
        /// ValidTemperature.
        /// </summary>
        private static readonly IReadOnlyList<MonitoringChartSeries> GpuSeries = new[] { new MonitoringChartSeries(LocalizationService.Current.Get("UI.HistoryPageControl.Charge"), System.Windows.Media.Color.FromRgb(255, 46, 136), sample => ValidPercent(sample.GpuLoadPercent), MonitoringChartAxis.Primary), new MonitoringChartSeries(LocalizationService.Current.Get("UI.HistoryPageControl.Temperature.C"), System.Windows.Media.Color.FromRgb(255, 165, 75), sample => ValidTemperature(sample.GpuTemperatureC), MonitoringChartAxis.Primary), new MonitoringChartSeries(LocalizationService.Current.Get("UI.MainWindow.VRAM.621"), System.Windows.Media.Color.FromRgb(114, 167, 255), GpuMemoryPercent, MonitoringChartAxis.Primary) };
        /// <summary>
        /// RAM has a single series, memory load as a percentage, in the same pink used for load on
        /// the CPU and GPU charts.
        /// </summary>
        private static readonly IReadOnlyList<MonitoringChartSeries> RamSeries = new[] { new MonitoringChartSeries(LocalizationService.Current.Get("UI.HistoryPageControl.Utilisation.183"), System.Windows.Media.Color.FromRgb(255, 46, 136), sample => ValidPercent(sample.MemoryLoadPercent), MonitoringChartAxis.Primary) };
        /// <summary>
        /// Download and upload rates both go through ValidNonNegative and share the primary axis.
        /// The upload label is a fixed string, while the download label comes from localization.
        /// </summary>
        private static readonly IReadOnlyList<MonitoringChartSeries> NetworkSeries = new[] { new MonitoringChartSeries(LocalizationService.Current.Get("UI.MainWindow.Telechargement"), System.Windows.Media.Color.FromRgb(255, 46, 136), sample => ValidNonNegative(sample.DownloadBytesPerSecond), MonitoringChartAxis.Primary), new MonitoringChartSeries("Envoi", System.Windows.Media.Color.FromRgb(109, 215, 168), sample => ValidNonNegative(sample.UploadBytesPerSecond), MonitoringChartAxis.Primary) };
        /// <summary>
        /// A single HttpClient held for the lifetime of the process and shared by every MainWindow
        /// instance.
        /// </summary>
        private static readonly HttpClient UpdateHttpClient = new();

        /// <summary>
        /// Synchronization runs before the read, and both use the same _monitoringWindow. The tuple
        /// returns the synchronization flag unchanged next to the samples, so the caller gets both
        /// from one call.
        /// </summary>
        private (bool Synchronized, IReadOnlyList<MonitoringSample> Samples) ReadMonitoringSamples()
        {
            var synchronized = _monitor.SynchronizeMonitoringSamples(_monitoringWindow);
            var samples = _monitor.GetMonitoringSamples(_monitoringWindow);
            return (synchronized, samples);
        }

        /// <summary>
        /// Text columns are cleaned once in the constructor. Numeric columns are formatted from the
        /// snapshot each time they are read, so they always match the snapshot held in Snapshot.
        /// </summary>
        public sealed class ProcessRow
        {
            public ProcessRow(ProcessSnapshot snapshot)
            {
                Snapshot = snapshot;
                // Only the name gets a localized placeholder when it is blank. Every other text
                // column falls back to the default "--".
                Name = TextOrPlaceholder(snapshot.Name, LocalizationService.Current.Get("UI.MainWindow.Processus.sans.nom"));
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
            /// A missing value sorts as -1, below any real measurement. For example, a process with
            /// no CPU figure sorts under one that measured 0.0 %.
            /// </summary>
            public double CpuSort => Snapshot.CpuPercent ?? -1;
            public long MemorySort => Snapshot.WorkingSetBytes ?? -1;
            public double DiskSort => Snapshot.DiskBytesPerSecond ?? -1;
            public double NetworkSort => Snapshot.NetworkBytesPerSecond ?? -1;
            /// <summary>
            /// Null, negative, NaN and infinite values all show "--". Otherwise the value gets one
            /// decimal in the current culture, so 12.345 is shown as "12.3 %" (or "12,3 %" with a
            /// comma culture).
            /// </summary>
            public string CpuText => Snapshot.CpuPercent is null or < 0 or double.NaN or double.PositiveInfinity or double.NegativeInfinity ? "--" : $"{Snapshot.CpuPercent.Value:0.0} %";
            public string MemoryText => OptionalBytes(Snapshot.WorkingSetBytes);
            public string PrivateMemoryText => OptionalBytes(Snapshot.PrivateMemoryBytes);
            public string DiskReadText => OptionalRate(Snapshot.DiskReadBytesPerSecond);
            public string DiskWriteText => OptionalRate(Snapshot.DiskWriteBytesPerSecond);
            public string DiskText => OptionalRate(Snapshot.DiskBytesPerSecond);
            public string NetworkText => OptionalRate(Snapshot.NetworkBytesPerSecond);
            /// <summary>
            /// A negative thread count is treated like a missing one. Valid counts use "N0", so
            /// 1500 is shown with the culture's group separator, e.g. "1,500".
            /// </summary>
            public string ThreadCountText => Snapshot.ThreadCount.HasValue && Snapshot.ThreadCount.Value >= 0
                ? Snapshot.ThreadCount.Value.ToString("N0", CultureInfo.CurrentCulture)
                : "--";
            /// <summary>
            /// "g" is the general pattern: short date plus short time in the current culture.
            /// </summary>
            public string StartTimeText => Snapshot.StartTime.HasValue
                ? Snapshot.StartTime.Value.ToString("g", CultureInfo.CurrentCulture)
                : "--";

            /// <summary>
            /// Whitespace-only text counts as missing. Real text is trimmed, so padding from the
            /// snapshot never reaches the grid.
            /// </summary>
            private static string TextOrPlaceholder(string value, string placeholder = "--") => string.IsNullOrWhiteSpace(value) ? placeholder : value.Trim();
        }


        /// <summary>
        /// Whether the alert is still active is decided by the caller and fixed when the row is
        /// built. Acknowledgement is read live from the wrapped alert.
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
            public string Source => Alert.Source;
            public string Message => Alert.Message;
            public string RecommendedAction => Alert.RecommendedAction;
            public int SeveritySort => (int)Alert.Severity;
            public DateTime LastObservedSort => Alert.LastObserved;
            /// <summary>
            /// An alert without a value sorts as double.MinValue, so it falls below every measured
            /// alert.
            /// </summary>
            public double MetricSort => Alert.Value ?? double.MinValue;
            /// <summary>
            /// Three states ordered for sorting: active and unacknowledged = 2, acknowledged = 1
            /// (whether or not still active), ended = 0. StateText uses the same order of checks:
            /// acknowledged is tested first.
            /// </summary>
            public int StateSort => IsCurrentlyActive && !IsAcknowledged ? 2 : IsAcknowledged ? 1 : 0;
            public string StateText => IsAcknowledged ? LocalizationService.Current.Get("UI.MainWindow.Acquittee") : IsCurrentlyActive ? LocalizationService.Current.Get("UI.MainWindow.En.cours") : LocalizationService.Current.Get("UI.AutoCalibrationPresentation.Terminee");
            public string SeverityText => Translate(Alert.Severity);
            /// <summary>
            /// The timestamp is converted to local time and formatted with a pattern taken from the
            /// localization resources, so the date layout can change with the language.
            /// LastObservedText uses a shorter pattern.
            /// </summary>
            public string FirstObservedText => Alert.FirstObserved.ToLocalTime().ToString(LocalizationService.Current.Get("UI.MainWindow.dd.MM.yyyy.HH.mm.ss.1003"), CultureInfo.CurrentCulture);
            public string LastObservedText => Alert.LastObserved.ToLocalTime().ToString(LocalizationService.Current.Get("UI.MainWindow.dd.MM.HH.mm.ss"), CultureInfo.CurrentCulture);
            /// <summary>
            /// There are three outcomes. With no usable value (null, NaN or infinite), a localized
            /// "unavailable" text is shown. With a value but no usable threshold, only the
            /// formatted value is shown. With both, they are combined through the "value /
            /// threshold" template, e.g. 92 and 85 in the same unit.
            /// </summary>
            public string MetricText => Alert.Value is null || double.IsNaN(Alert.Value.Value) || double.IsInfinity(Alert.Value.Value)
                ? LocalizationService.Current.Get("UI.MainWindow.Mesure.indisponible")
                : Alert.Threshold is null || double.IsNaN(Alert.Threshold.Value) || double.IsInfinity(Alert.Threshold.Value)
                    ? FormatMetric(Alert.Value.Value, Alert.Unit)
                    : LocalizationService.Current.Format("UI.MainWindow.0.seuil.1", FormatMetric(Alert.Value.Value, Alert.Unit), FormatMetric(Alert.Threshold.Value, Alert.Unit));
        }

        /// <summary>
        /// Text fields are filled once in the constructor with a placeholder when blank. The model
        /// gets a localized placeholder; firmware, device path and bus type get "--".
        /// </summary>
        public sealed class StorageRow
        {
            public StorageRow(StorageSnapshot snapshot)
            {
                Snapshot = snapshot;
                Model = string.IsNullOrWhiteSpace(snapshot.Model) ? LocalizationService.Current.Get("UI.MainWindow.Modele.indisponible") : snapshot.Model;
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
            /// Sort fallbacks differ by column: unknown capacity sorts as 0, unknown temperature as
            /// double.MinValue, and unknown remaining life as -1.
            /// </summary>
            public ulong CapacitySort => Snapshot.TotalBytes ?? 0;
            public double TemperatureSort => Snapshot.TemperatureCelsius ?? double.MinValue;
            public int LifeSort => Snapshot.RemainingLifePercent ?? -1;
            public int HealthSort => (int)Snapshot.HealthStatus;
            /// <summary>
            /// True as soon as any one of temperature, remaining life, power-on hours or
            /// power-cycle count is present. ReadError is not considered here.
            /// </summary>
            public bool HasSmartData => Snapshot.TemperatureCelsius is not null || Snapshot.RemainingLifePercent is not null || Snapshot.PowerOnHours is not null || Snapshot.PowerCycleCount is not null;
            public string KindText => Snapshot.DeviceKind switch
            {
                StorageDeviceKind.Hdd => "HDD",
                StorageDeviceKind.Ssd => "SSD",
                StorageDeviceKind.Nvme => "NVMe",
                _ => "--"
            };
            public string CapacityText => FormatStorageBytes(Snapshot.TotalBytes);
            /// <summary>
            /// NaN and infinite temperatures show "--". Others are rounded to whole degrees, e.g.
            /// 41.6 becomes "42 °C".
            /// </summary>
            public string TemperatureText => Snapshot.TemperatureCelsius is { } value && !double.IsNaN(value) && !double.IsInfinity(value) ? $"{Snapshot.TemperatureCelsius.Value:0} °C" : "--";
            public string LifeText => Snapshot.RemainingLifePercent is null ? "--" : $"{Snapshot.RemainingLifePercent.Value} %";
            public string HealthText => Snapshot.HealthStatus switch
            {
                StorageHealthStatus.Healthy => LocalizationService.Current.Get("UI.MainWindow.Sain"),
                StorageHealthStatus.Warning => LocalizationService.Current.Get("UI.MainWindow.Attention"),
                StorageHealthStatus.Critical => LocalizationService.Current.Get("UI.MainWindow.Critique"),
                _ => LocalizationService.Current.Get("UI.MainWindow.Inconnue")
            };
            /// <summary>
            /// Lists only the root paths, comma-separated (e.g. "C:\, D:\"). VolumeDetails gives
            /// the full per-volume text.
            /// </summary>
            public string VolumeSummary => Snapshot.Volumes.Count == 0
                ? "--"
                : string.Join(", ", Snapshot.Volumes.Select(volume => volume.RootPath));
            /// <summary>
            /// Each volume is formatted by FormatVolume and joined with a spaced middle dot. With
            /// no volumes, a fixed French word is shown instead.
            /// </summary>
            public string VolumeDetails => Snapshot.Volumes.Count == 0
                ? "indisponibles"
                : string.Join("  ·  ", Snapshot.Volumes.Select(FormatVolume));
            /// <summary>
            /// Shows hours and the equivalent whole days. For example, 12000 hours gives "12,000 h
            /// (500 j)", since 12000 / 24 = 500.
            /// </summary>
            public string PowerOnText => Snapshot.PowerOnHours is null
                ? "--"
                : $"{Snapshot.PowerOnHours.Value:N0} h ({Snapshot.PowerOnHours.Value / 24d:0} j)";
            public string PowerCycleText => Snapshot.PowerCycleCount.HasValue
                ? Snapshot.PowerCycleCount.Value.ToString("N0", CultureInfo.CurrentCulture)
                : "--";
            /// <summary>
            /// A blank ReadError means the read finished and the completion message is shown.
            /// Otherwise the error text is inserted into the "partial data" message.
            /// </summary>
            public string StatusDetail => string.IsNullOrWhiteSpace(Snapshot.ReadError)
                ? LocalizationService.Current.Get("UI.MainWindow.Lecture.terminee.Les.informations.affichees.proviennent.du")
                : LocalizationService.Current.Format("UI.MainWindow.Donnees.partielles.0", Snapshot.ReadError);

            /// <summary>
            /// Each missing part of a volume gets its own localized placeholder. A UsedPercent that
            /// is null, NaN or infinite gets the "usage" placeholder instead of a number. The
            /// result reads "root label · file system · free · used".
            /// </summary>
            private static string FormatVolume(StorageVolumeSnapshot volume)
            {
                var label = string.IsNullOrWhiteSpace(volume.Label) ? LocalizationService.Current.Get("UI.MainWindow.sans.nom") : volume.Label;
                var fileSystem = string.IsNullOrWhiteSpace(volume.FileSystem) ? LocalizationService.Current.Get("UI.MainWindow.FS") : volume.FileSystem;
                var free = volume.FreeBytes.HasValue ? LocalizationService.Current.Format("UI.MainWindow.0.libres", FormatStorageBytes(volume.FreeBytes)) : LocalizationService.Current.Get("UI.MainWindow.libre");
                var used = volume.UsedPercent is null or double.NaN or double.PositiveInfinity or double.NegativeInfinity
                    ? LocalizationService.Current.Get("UI.MainWindow.utilisation")
                    : LocalizationService.Current.Format("UI.MainWindow.0.0.utilise", volume.UsedPercent.Value);
                return $"{volume.RootPath} {label} · {fileSystem} · {free} · {used}";
            }
        }

        /// <summary>
        /// Name, publisher and command are cleaned once when the row is built. Impact, state,
        /// source and scope texts are computed on each access from the snapshot's enums.
        /// </summary>
        public sealed class StartupRow
        {
            public StartupRow(StartupItem snapshot)
            {
                Snapshot = snapshot;
                Name = string.IsNullOrWhiteSpace(snapshot.Name) ? LocalizationService.Current.Get("UI.MainWindow.Entree.sans.nom") : snapshot.Name;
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
            /// Same cases as ImpactText, returned as hex colour strings from green (low) to red
            /// (critical). An unmeasured impact falls back to grey.
            /// </summary>
            public string ImpactColor => Snapshot.ImpactLevel switch
            {
                StartupImpactLevel.Low => "#6DD7A8",
                StartupImpactLevel.Medium => "#FFD166",
                StartupImpactLevel.High => "#FF9F43",
                StartupImpactLevel.Critical => "#FF5C5C",
                _ => "#676B78"
            };
            /// <summary>
            /// The detailed tooltip needs all three measurements (CPU milliseconds, disk bytes and
            /// measurement time); if any is missing, the "no measurement" text is shown. A
            /// measurement older than 90 days, compared with local DateTime.Now, gets an extra
            /// "historical" note.
            /// </summary>
            public string ImpactToolTip => Snapshot.ImpactCpuMilliseconds is { } cpuMs && Snapshot.ImpactDiskBytes is { } diskBytes && Snapshot.ImpactMeasuredAt is { } measuredAt
                ? LocalizationService.Current.Format("UI.MainWindow.CPU.0.0.ms.Disque.1.Mesure.Windows.2.dd.MM.yyyy.3", cpuMs, FormatImpactDisk(diskBytes), measuredAt, measuredAt < DateTime.Now.AddDays(-90) ? LocalizationService.Current.Get("UI.MainWindow.mesure.historique") : string.Empty)
                : LocalizationService.Current.Get("UI.MainWindow.Aucune.mesure.Windows.disponible.pour.cette.entree");

            /// <summary>
            /// Sizes from 1 MiB (1,048,576 bytes) up are shown in MiB, smaller ones in KiB. For
            /// example, 3,145,728 bytes gives 3 MiB and 512,000 bytes gives 500 KiB.
            /// </summary>
            private static string FormatImpactDisk(long bytes) => bytes >= 1024 * 1024
                ? LocalizationService.Current.Format("UI.MainWindow.0.0.0.Mio", bytes / (1024d * 1024d))
                : LocalizationService.Current.Format("UI.MainWindow.0.0.Kio", bytes / 1024d);
            /// <summary>
            /// IsEnabled is a nullable bool: enabled sorts 2, disabled 1 and unknown 0.
            /// </summary>
            public int StateSort => Snapshot.IsEnabled switch
            {
                true => 2,
                false => 1,
                _ => 0
            };
            /// <summary>
            /// Unlike StateSort, "unknown" (1) sits between present (2) and missing (0), so entries
            /// whose executable could not be checked sort between the two.
            /// </summary>
            public int ExecutableStateSort => Snapshot.ExecutableExists switch
            {
                true => 2,
                false => 0,
                _ => 1
            };
            public string StateText => Snapshot.IsEnabled switch
            {
                true => LocalizationService.Current.Get("UI.MainWindow.Activee"),
                false => LocalizationService.Current.Get("UI.MainWindow.Desactivee"),
                _ => LocalizationService.Current.Get("UI.MainWindow.Inconnue")
            };
            /// <summary>
            /// Scheduled tasks get a different label when they need administrator rights. Any
            /// source not listed shows "--".
            /// </summary>
            public string SourceText => Snapshot.Source switch
            {
                StartupItemSource.RunRegistry => LocalizationService.Current.Get("UI.MainWindow.Registre.Run"),
                StartupItemSource.RunOnceRegistry => LocalizationService.Current.Get("UI.MainWindow.Registre.RunOnce"),
                StartupItemSource.StartupFolder => LocalizationService.Current.Get("UI.MainWindow.Dossier.Demarrage"),
                StartupItemSource.TaskScheduler => LocalizationService.Current.Get(Snapshot.RequiresAdministrator ? "UI.Startup.Source.TaskAdministrator" : "UI.Startup.Source.Task"),
                StartupItemSource.Service => LocalizationService.Current.Get("UI.Startup.Source.Service"),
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
                _ => LocalizationService.Current.Get("UI.MainWindow.Non.verifiable")
            };
        }

        /// <summary>
        /// Every value is computed once in the constructor, unlike AlertRow, which works them out
        /// on each access. The metric text follows the same three-way logic as AlertRow.MetricText,
        /// but shows "--" when there is no usable value.
        /// </summary>
        public sealed class DiagnosticFindingRow
        {
            public DiagnosticFindingRow(DiagnosticFinding finding)
            {
                SeverityText = Translate(finding.Severity);
                SeveritySort = (int)finding.Severity;
                Source = string.IsNullOrWhiteSpace(finding.Source) ? "--" : finding.Source;
                Message = finding.Message;
                // A finding without a value sorts as double.MinValue, below every measured
                // finding.
                MetricSort = finding.Value ?? double.MinValue;
                MetricText = finding.Value is null || double.IsNaN(finding.Value.Value) || double.IsInfinity(finding.Value.Value)
                    ? "--"
                    : finding.Threshold is null || double.IsNaN(finding.Threshold.Value) || double.IsInfinity(finding.Threshold.Value)
                        ? FormatMetric(finding.Value.Value, finding.Unit)
                        : LocalizationService.Current.Format("UI.MainWindow.0.seuil.1", FormatMetric(finding.Value.Value, finding.Unit), FormatMetric(finding.Threshold.Value, finding.Unit));
            }

            public string SeverityText { get; }
            public int SeveritySort { get; }
            public string Source { get; }
            public string Message { get; }
            public string MetricText { get; }
            public double MetricSort { get; }
        }

        // Modèle UI d'une ligne de la maintenance : ajoute un état de sélection
        // (IsSelected) au snapshot immuable. Sélectionnée par défaut quand la cible peut
        // être nettoyée et contient de l'espace libérable — l'utilisateur peut tout décocher.
        public sealed partial class MaintenanceRow
        {
            public MaintenanceRow(MaintenanceTargetSnapshot snapshot)
            {
                Snapshot = snapshot;
                // A target that can be cleaned but reports 0 reclaimable bytes starts unchecked,
                // as does any target with CanClean false.
                IsSelected = snapshot.CanClean && snapshot.ReclaimableBytes > 0;
            }
        }
    }
}
