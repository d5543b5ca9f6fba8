/*
 * Holds the main window's state and its custom title-bar handlers. The constants and fields keep
 * auto-calibration progress, busy and page-visibility flags, cached snapshots, timers and
 * timestamps. The caption handlers change WindowState directly. Window_StateChanged then calls
 * UpdateCaptionState, so the maximize/restore glyph and tooltip follow every state change,
 * including ones made outside these buttons.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Sentinel.App.Rgb;
using Sentinel.App.Updating;
using Sentinel.Core.Alerts;
using Sentinel.Core.Diagnostics;
using Sentinel.Core.GameMode;
using Sentinel.Core.Integrations;
using Sentinel.Core.Maintenance;
using Sentinel.Core.Ipc;
using Sentinel.Core.Licensing;
using Sentinel.Core.Localization;
using Sentinel.Core.Models;
using Sentinel.Core.Processes;
using Sentinel.Core.Updating;
using Microsoft.Win32;
using Path = System.IO.Path;
using Window = System.Windows.Window;

namespace Sentinel.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Auto-calibration durations in seconds; the final validation value of 300 is five minutes.
    /// </summary>
    private const double AutoCalibrationBaselineSeconds = 30d;
    private const double AutoCalibrationSearchStepSeconds = 15d;
    private const double AutoCalibrationFinalValidationSeconds = 300d;

    private RgbIntegration? _rgbIntegration;
    private bool _autoCalibrationRunning;
    private bool _autoCalibrationCancelRequested;
    private string? _autoCalibrationId;
    private string? _autoCalibrationBaselineSessionId;
    private double _autoCalibrationProgressHighWaterMark;
    private DispatcherTimer? _autoCalibrationElapsedTimer;
    private DateTime _autoCalibrationStartedAtUtc;
    private readonly SentinelStartupUpdateCoordinator _startupUpdateCoordinator;

    private bool _updateOperationBusy;

    /// <summary>
    /// DispatcherTimer ticks run on the dispatcher thread that owns the timer, so tick handlers can
    /// touch these UI-thread fields directly.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private readonly ICollectionView _processView;
    private readonly ICollectionView _alertView;
    private readonly ICollectionView _startupView;
    private DashboardSnapshot? _lastDashboard;
    private bool _monitoringPageVisible;
    private bool _processPageVisible;
    private bool _alertsPageVisible;
    private bool _storagePageVisible;
    private bool _startupPageVisible;
    private bool _maintenancePageVisible;
    private bool _diagnosticPageVisible;
    private bool _gameModePageVisible;
    private bool _integrationsPageVisible;
    private bool _settingsPageVisible;
    private bool _renderingSettings;
    private bool _integrationsBusy;
    private StreamDeckIntegrationSnapshot? _lastStreamDeckIntegration;
    private bool _gameModeBusy;
    private GameModePolicy? _lastGameModePolicy;
    private GameModeAutomationStatus? _lastGameModeAutomation;
    private FanGameBoostModeStatus? _lastFanModeStatus;
    private GameModeSessionStatus? _lastGameModeSession;
    private bool _diagnosticBusy;
    private bool _diagnosticHistoryBusy;
    /// <summary>
    /// Nullable timestamps such as this one are null until first assigned, so readers must handle a
    /// missing value.
    /// </summary>
    private DateTime? _lastDiagnosticHistoryRefreshUtc;
    private bool _maintenanceBusy;
    private bool _synchronizingHistory;
    private bool _refreshingAlertHistory;
    private bool _refreshing;
    private DateTime? _lastProcessDataTimestampUtc;
    private DateTime? _lastAlertHistoryRefreshUtc;
    private DateTime? _lastStorageTimestamp;
    private DateTime? _lastStartupTimestamp;
    private MaintenanceScanResult? _lastMaintenanceScan;
    /// <summary>
    /// A TaskCompletionSource lets one method await a bool result that another handler supplies
    /// later by completing it.
    /// </summary>
    private TaskCompletionSource<bool>? _maintenanceDialogCompletion;
    private DispatcherTimer? _displayNameSaveTimer;
    private bool _updateAvailableNotificationShownThisSession;
    private bool _autoInstallInProgress;
    private DispatcherTimer? _autoUpdateTimer;
    private bool _remoteAlertsBusy;
    private Sentinel.Core.RemoteAlerts.RemoteAlertState? _remoteAlertState;
    private ScheduledCleaningCoordinator? _scheduledCleaning;
    private DispatcherTimer? _scheduledCleaningTimer;
    // The cleaning half of the maintenance service: Analyze scans, Execute cleans the categories.
    private readonly MaintenanceCleaner _maintenanceCleaner = new();

    private void MinimizeWindow_Click(object sender, RoutedEventArgs eventArgs)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeRestoreWindow_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Only Maximized goes to Normal. Normal and Minimized both go to Maximized, so from
        // Minimized this button maximizes.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseWindow_Click(object sender, RoutedEventArgs eventArgs)
    {
        // Hide only makes the window invisible and keeps the instance, so these fields keep their
        // state and the same window can be shown again.
        Hide();
    }

    private void Window_StateChanged(object? sender, EventArgs eventArgs)
    {
        UpdateCaptionState();
    }

    private void UpdateCaptionState()
    {
        // Named XAML elements are still null before the markup is loaded. If a state change
        // arrives that early, the method returns instead of throwing.
        if (MaximizeRestoreButton is null ||
            MaximizeIcon is null ||
            RestoreIcon is null)
        {
            return;
        }

        var maximized = WindowState == WindowState.Maximized;
        // Exactly one of the two glyphs is visible at a time. A maximized window shows the restore
        // glyph, and any other state shows the maximize glyph.
        MaximizeIcon.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        RestoreIcon.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
        // The tooltip names the action a click will take, not the current state: "Restaurer" when
        // maximized, "Agrandir" otherwise.
        MaximizeRestoreButton.ToolTip = maximized ? "Restaurer" : "Agrandir";
    }
}
