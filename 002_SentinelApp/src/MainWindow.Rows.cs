/*
 * Adds display and sort properties to MaintenanceRow, each read from its Snapshot, and declares
 * the records for drive rows, issues and diagnostic history results. The sort properties return
 * raw numbers so that columns order numerically, while the text properties format the same values
 * for display.
 */
using System.Globalization;
using Sentinel.App.Localization;

namespace Sentinel.App;

public partial class MainWindow
{
    public sealed partial class MaintenanceRow
    {
        public string DisplayName => Snapshot.DisplayName;

        public string Location => Snapshot.Location;

        public long SizeSort => Snapshot.ReclaimableBytes;

        public int FileCountSort => Snapshot.FileCount;

        /// <summary>
        /// Ranks rows for sorting: 2 when cleanable, 1 when available but not cleanable, 0 when
        /// unavailable. CanClean is checked first, so a cleanable snapshot ranks 2 whatever
        /// IsAvailable says.
        /// </summary>
        public int StateSort
        {
            get
            {
                if (Snapshot.CanClean)
                {
                    return 2;
                }

                return Snapshot.IsAvailable ? 1 : 0;
            }
        }

        public string SizeText => FormatMaintenanceBytes(Snapshot.ReclaimableBytes);

        /// <summary>
        /// N0 adds the current culture's group separators and no decimals; in an English culture,
        /// 12345 becomes "12,345".
        /// </summary>
        public string FileCountText => Snapshot.FileCount.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>
        /// Uses the same order of checks as StateSort, so each rank maps to one label: 2 gives
        /// "Disponible", 0 gives "Indisponible" and 1 gives "Partiel".
        /// </summary>
        public string StateText
        {
            get
            {
                if (Snapshot.CanClean)
                {
                    return LocalizationService.Current.Get("UI.MainWindow.Disponible");
                }

                if (!Snapshot.IsAvailable)
                {
                    return LocalizationService.Current.Get("UI.DeepCleanPageControl.Indisponible");
                }

                return LocalizationService.Current.Get("UI.MainWindow.Partiel");
            }
        }
    }

    public sealed record DriveRow(string Name, string Label, string Detail, double BarWidth);

    private sealed record Issue(string Title, string Detail);

    private sealed record DiagnosticHistoryAnalysis(
        string CpuText,
        string GpuText,
        string RamText,
        string NetworkText,
        string ConclusionTitle,
        string Conclusion,
        string Recommendation,
        string Status);
}
