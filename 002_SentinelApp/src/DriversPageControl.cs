/*
 * Builds a WPF page that reads the installed-driver inventory, searches for driver updates,
 * installs confirmed candidates through a batch pipeline, tracks drivers waiting for a reboot,
 * checks them after the reboot, and shows an operation history. Almost all visible state lives in
 * private fields. Click handlers and async methods change those fields and then call Render, which
 * rebuilds every dynamic panel from them. The flags _loading, _searching, _operationRunning and
 * _verifying stop a second run of the same work from starting while the first is still going. The
 * host drives loading through RefreshAsync and VerifyAfterRebootAsync. An install goes through
 * three steps: a pending confirmation, then RunPendingAsync, then recording of any pending reboot
 * and a forced refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sentinel.App.Drivers;
using Sentinel.App.Localization;
using Sentinel.Core.Drivers;

namespace Sentinel.App
{
    /// <summary>
    /// Страница «Драйверы»: отчёт об установленных драйверах, проверка обновлений Центра обновления Windows
    /// и установка выбранного пакета.
    /// </summary>
    public partial class DriversPageControl : UserControl
    {
        /// <summary>
        /// Every brush is frozen once and shared by all the elements this page builds. A frozen
        /// brush cannot be changed and can be read from any thread.
        /// </summary>
        private static readonly Brush TextBrush = Frozen(244, 245, 247);
        private static readonly Brush MutedBrush = Frozen(144, 148, 163);
        private static readonly Brush HeaderBrush = Frozen(255, 177, 205);
        private static readonly Brush OldBrush = Frozen(240, 180, 76);
        private static readonly Brush RecentBrush = Frozen(111, 208, 140);
        private static readonly Brush OfferBrush = Frozen(255, 46, 136);
        private static readonly Brush ErrorBrush = Frozen(255, 107, 107);

        // Отчёт не протухает в поле: повтор открытия страницы в пределах этого окна её просто
        // перерисовывает.
        private static readonly TimeSpan SnapshotLifetime = TimeSpan.FromMinutes(2);

        // Завершённое задание Windows Update с прошлого запуска попадает в историю только
        // в пределах этого окна.
        private static readonly TimeSpan RecoveryWindow = TimeSpan.FromDays(7);
        /// <summary>
        /// Passed to the restarter as the restart countdown and shown in whole seconds on the
        /// scheduled note, so 30 seconds is displayed as 30.
        /// </summary>
        private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The bundle of stores and sources behind this page. Every read and write of drivers,
        /// exclusions, history and reboot state goes through it.
        /// </summary>
        private readonly DriversPageServices _services;
        /// <summary>
        /// Null until the first successful read. A failed later read keeps the old snapshot and
        /// sets _loadError beside it.
        /// </summary>
        private DriverInventorySnapshot? _snapshot;
        /// <summary>
        /// The time of the last successful read. RefreshAsync compares it with SnapshotLifetime to
        /// decide whether to read again.
        /// </summary>
        private DateTime _snapshotAtUtc;
        /// <summary>
        /// Null means there is no search result to show. It is cleared after every install and
        /// after a reboot check, so the candidates card stays hidden until the next search.
        /// </summary>
        private UpdateScan? _scan;
        private string? _searchError;
        /// <summary>
        /// Exists only while a search runs. It is disposed and set to null when the search ends, so
        /// Cancel_Click does nothing at other times.
        /// </summary>
        private CancellationTokenSource? _searchCancellation;
        private string? _loadError;
        /// <summary>
        /// True while the inventory is being read. It disables Refresh and stops RefreshAsync from
        /// starting a second read.
        /// </summary>
        private bool _loading;
        private bool _searching;
        /// <summary>
        /// Set before the first attempt, so the recovery of a finished Windows Update job runs at
        /// most once per control instance, even if that attempt fails.
        /// </summary>
        private bool _recovered;

        // Карточка очистки истории: подтверждение — отдельный шаг.
        private bool _confirmingHistoryClear;
        /// <summary>
        /// Read once and reused for every due-or-waiting decision. It can legitimately be null, so
        /// _lastBootRead, rather than a null check, tells whether it has been read yet.
        /// </summary>
        private DateTime? _lastBootUtc;
        private bool _lastBootRead;
        /// <summary>
        /// Replaced only by a successful ReloadRebootStateAsync. A failed reload keeps the last
        /// good state.
        /// </summary>
        private PendingRebootState _rebootState = PendingRebootState.Empty;

        // «Не сейчас» скрывает карточку до следующего обновления страницы; следующий установленный
        // драйвер снова покажет её при наличии ожидания.
        private bool _rebootLater;
        /// <summary>
        /// Once a restart is scheduled, the reboot card stays visible even after the user chose
        /// "Not now".
        /// </summary>
        private bool _restartScheduled;
        /// <summary>
        /// A status line under the reboot card. _restartNoteIsError picks the red brush instead of
        /// the muted one.
        /// </summary>
        private string? _restartNote;
        private bool _restartNoteIsError;
        /// <summary>
        /// Stops overlapping calls to VerifyAfterRebootAsync.
        /// </summary>
        private bool _verifying;

        /// <summary>
        /// A candidate set waiting for the user to confirm. It is shown only while _operation is
        /// null.
        /// </summary>
        private PendingAction? _pending;
        /// <summary>
        /// A running or finished install. RenderOperation shows it in preference to _pending.
        /// </summary>
        private OperationState? _operation;
        private CancellationTokenSource? _operationCancellation;
        private bool _operationRunning;

        /// <summary>
        /// The default wiring reads drivers through WMI and offers updates from Windows Update.
        /// </summary>
        public DriversPageControl()
            : this(new WmiDriverSource(), new WindowsUpdateDriverSource(null))
        {
        }

        /// <summary>
        /// Both sources are checked for null here, so the failure names the argument that was
        /// missing.
        /// </summary>
        public DriversPageControl(IDriverSource source, IDriverUpdateSource updates)
            : this(DriversPageServices.CreateDefault(
                source ?? throw new ArgumentNullException(nameof(source)),
                updates ?? throw new ArgumentNullException(nameof(updates))))
        {
        }

        /// <summary>
        /// Shared by both public constructors. The services arrive already built, which lets
        /// callers substitute their own.
        /// </summary>
        internal DriversPageControl(DriversPageServices services)
        {
            _services = services ?? throw new ArgumentNullException(nameof(services));
            InitializeComponent();
            // The language subscription lasts only while the page is loaded, so an unloaded page
            // is not re-rendered or kept referenced by the shared localization instance.
            Loaded += (_, _) =>
            {
                LocalizationService.Current.PropertyChanged += OnLanguageChanged;
                Render();
            };
            Unloaded += (_, _) => LocalizationService.Current.PropertyChanged -= OnLanguageChanged;
            // Runs before any data exists. With no snapshot and no error, the page shows its
            // loading text until the host calls RefreshAsync.
            Render();
        }

        /// <summary>
        /// Builds a solid brush from RGB values and freezes it before returning it.
        /// </summary>
        private static Brush Frozen(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        private void OnLanguageChanged(object? sender, PropertyChangedEventArgs eventArgs)
        {
            // Queues the redraw on the control's dispatcher instead of rendering inside the change
            // notification.
            Dispatcher.InvokeAsync(Render);
        }

        /// <summary>
        /// Draws the verification card first and then the reboot card. Both depend on the same
        /// reboot state and the same last boot time.
        /// </summary>
        private void RenderReboot(LocalizationService loc)
        {
            RenderVerification(loc);

            RebootPanel.Children.Clear();
            // Holds only the items whose installs have not yet been followed by a reboot. Items
            // that are already due belong to the verification step instead.
            var waiting = WaitingForReboot();
            // The && binds tighter than the ||, so "Not now" hides the card only while no restart
            // is scheduled. The card is also hidden when nothing is waiting or while an install
            // runs.
            if (waiting.Count == 0 || _operationRunning || _rebootLater && !_restartScheduled)
            {
                RebootCard.Visibility = Visibility.Collapsed;
                return;
            }

            RebootCard.Visibility = Visibility.Visible;
            var view = DriversRebootPresentation.DescribeRebootCard(waiting, loc);
            RebootPanel.Children.Add(Label(view.Title, 17, TextBrush, new Thickness(0), FontWeights.SemiBold));
            RebootPanel.Children.Add(Label(view.Text, 13, TextBrush, new Thickness(0, 8, 0, 0)));
            foreach (var item in view.Items)
                RebootPanel.Children.Add(Label("• " + item, 12, MutedBrush, new Thickness(0, 4, 0, 0)));

            if (_restartScheduled)
            {
                RebootPanel.Children.Add(Label(DriversRebootPresentation.DescribeScheduled(
                    (int)RestartDelay.TotalSeconds, loc), 13, OldBrush, new Thickness(0, 12, 0, 0), FontWeights.SemiBold));
                // While a restart is scheduled, the only action offered is to cancel it. Otherwise
                // the card offers "Now" and "Not now".
                RebootPanel.Children.Add(SmallButton(view.Cancel, () => CancelRestartAsync(),
                    primary: false, margin: new Thickness(0, 10, 8, 0)));
            }
            else
            {
                var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                actions.Children.Add(SmallButton(view.Now, () => RestartNowAsync(), primary: true));
                actions.Children.Add(SmallButton(view.Later, RebootLater, primary: false));
                RebootPanel.Children.Add(actions);
            }

            if (_restartNote is not null)
                RebootPanel.Children.Add(Label(_restartNote, 12, _restartNoteIsError ? ErrorBrush : MutedBrush, new Thickness(0, 8, 0, 0)));
        }

        /// <summary>
        /// Hides the card until the next RefreshAsync resets the flag. It also drops any earlier
        /// restart note.
        /// </summary>
        private void RebootLater()
        {
            _rebootLater = true;
            _restartNote = null;
            Render();
        }

        /// <summary>
        /// Asks the restarter for a delayed restart with a localized message. The call runs on the
        /// thread pool so the page stays responsive.
        /// </summary>
        private async Task RestartNowAsync()
        {
            // Does nothing when a restart is already scheduled or an install is still running.
            if (_restartScheduled || _operationRunning) return;
            var loc = LocalizationService.Current;
            var message = loc.Get("UI.Drivers.Reboot.WindowsMessage");
            var outcome = await Task.Run(() => _services.Restarter.Restart(RestartDelay, message));
            // On success the note is cleared and the card switches to its scheduled view. On
            // failure the error, or "?" when none was given, becomes a red note.
            _restartScheduled = outcome.Success;
            _restartNoteIsError = !outcome.Success;
            _restartNote = outcome.Success ? null : loc.Format("UI.Drivers.Reboot.Failed", outcome.Error ?? "?");
            Render();
        }

        /// <summary>
        /// Does nothing when no restart is scheduled. A failed cancellation leaves
        /// _restartScheduled true, so the cancel button stays.
        /// </summary>
        private async Task CancelRestartAsync()
        {
            if (!_restartScheduled) return;
            var loc = LocalizationService.Current;
            var outcome = await Task.Run(() => _services.Restarter.CancelRestart());
            if (outcome.Success)
            {
                _restartScheduled = false;
                _restartNoteIsError = false;
                _restartNote = loc.Get("UI.Drivers.Reboot.Cancelled");
            }
            else
            {
                _restartNoteIsError = true;
                _restartNote = loc.Format("UI.Drivers.Reboot.CancelFailed", outcome.Error ?? "?");
            }
            Render();
        }

        /// <summary>
        /// Shows the stored post-reboot report, if there is one. The card border and summary take
        /// the report's overall tone, and each line takes its own tone.
        /// </summary>
        private void RenderVerification(LocalizationService loc)
        {
            VerifyPanel.Children.Clear();
            var report = _rebootState.Report;
            if (report is null)
            {
                VerifyCard.Visibility = Visibility.Collapsed;
                return;
            }

            VerifyCard.Visibility = Visibility.Visible;
            var view = DriversRebootPresentation.DescribeReport(report, loc);
            var tone = ToneBrush(view.Tone);
            VerifyCard.BorderBrush = tone;

            VerifyPanel.Children.Add(Label(view.Title, 17, TextBrush, new Thickness(0), FontWeights.SemiBold));
            VerifyPanel.Children.Add(Label(view.Summary, 13, tone, new Thickness(0, 8, 0, 0)));
            foreach (var line in view.Lines)
                VerifyPanel.Children.Add(Label("• " + line.Text, 12, ToneBrush(line.Tone), new Thickness(0, 4, 0, 0)));

            VerifyPanel.Children.Add(SmallButton(view.Close, () => DismissVerificationAsync(), primary: false, margin: new Thickness(0, 12, 8, 0)));
        }

        /// <summary>
        /// Removes the stored report and then reloads the state, so the card disappears on the next
        /// Render.
        /// </summary>
        private async Task DismissVerificationAsync()
        {
            try
            {
                _services.PendingReboot.DismissReport();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file or access failure returns without reloading or redrawing, so the card
                // stays as it was.
                return;
            }
            await ReloadRebootStateAsync();
            Render();
        }

        /// <summary>
        /// Сверяет после перезагрузки драйверы из карточки перезагрузки с текущим состоянием
        /// и показывает результат.
        /// </summary>
        public async Task VerifyAfterRebootAsync()
        {
            // A second call made while a check is running returns at once instead of checking the
            // same items twice.
            if (_verifying) return;
            _verifying = true;
            try
            {
                await ReloadRebootStateAsync();
                // Selects the items that PendingRebootItems.IsDue judges due against the recorded
                // last boot time. Their complement is what WaitingForReboot keeps on the reboot
                // card.
                var due = _rebootState.Items.Where(item => PendingRebootItems.IsDue(item, _lastBootUtc)).ToArray();
                if (due.Length == 0)
                {
                    Render();
                    return;
                }

                // The check runs on the thread pool and cannot be cancelled.
                var report = await Task.Run(() => _services.Verifier.VerifyAsync(due, CancellationToken.None));
                // Stores the report together with the keys of the checked items. The reload that
                // follows then moves those items off the list and exposes the report to
                // RenderVerification.
                _services.PendingReboot.Complete(due.Select(item => item.Key).ToArray(), report);
                await ReloadRebootStateAsync();
                Render();

                // После перезагрузки установленные драйверы изменились: снимок перечитывается.
                _scan = null;
                // The forced refresh runs before subscribers are told, so handlers of
                // PostRebootVerified see a page built from the re-read inventory.
                await RefreshAsync(force: true);
                PostRebootVerified?.Invoke(report);
            }
            catch
            {
                // Проверка вспомогательная: её ошибка не должна ломать страницу.
            }
            finally
            {
                // Reset in finally, so a failed check does not block later checks.
                _verifying = false;
            }
        }

        /// <summary>Срабатывает после проверки драйверов, ожидавших перезагрузки.</summary>
        public event Action<PostRebootReport>? PostRebootVerified;

        /// <summary>
        /// Returns the items for which IsDue is false, meaning their install has not yet been
        /// followed by the recorded boot.
        /// </summary>
        private IReadOnlyList<PendingRebootItem> WaitingForReboot() =>
            _rebootState.Items.Where(item => !PendingRebootItems.IsDue(item, _lastBootUtc)).ToArray();

        /// <summary>
        /// Reads the boot time only until one read succeeds, and reloads the pending-reboot state
        /// on every call. Both reads run off the UI thread.
        /// </summary>
        private async Task ReloadRebootStateAsync()
        {
            try
            {
                if (!_lastBootRead)
                {
                    // If this throws, _lastBootRead stays false and the read is tried again on the
                    // next call.
                    _lastBootUtc = await Task.Run(() => _services.BootClock.LastBootUtc());
                    _lastBootRead = true;
                }
                // Any failure here keeps the previous _rebootState, because the assignment never
                // happens.
                _rebootState = await Task.Run(() => _services.PendingReboot.Load());
            }
            catch (Exception)
            {
                // Состояние перезагрузки — вспомогательное: ошибка его чтения не должна
                // ломать страницу драйверов.
            }
        }

        private async Task RecordPendingRebootAsync(BatchResult batch)
        {
            try
            {
                // Turns the batch into pending items, naming each one through DeviceNameOf and
                // stamping it with the current UTC time.
                var items = PendingRebootItems.FromBatch(batch, DeviceNameOf, DateTime.UtcNow);
                // A batch that produced no items leaves the earlier choices ("Not now" or a
                // scheduled restart) untouched.
                if (items.Count == 0) return;

                // Adding items resets those choices, so the reboot card asks again for this batch.
                _services.PendingReboot.AddItems(items);
                // Новая установка снова ждёт явного решения: «не сейчас» относилось к прошлой партии.
                _rebootLater = false;
                _restartScheduled = false;
                _restartNote = null;
                await ReloadRebootStateAsync();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Файл состояния не записался: установка уже выполнена, показываем её результат как обычно.
            }
        }

        /// <summary>
        /// Uses the name of the first snapshot entry whose key is among the entries the candidate
        /// covers. When there is no snapshot or no match, it falls back to the candidate's title.
        /// </summary>
        private string DeviceNameOf(UpdateCandidate candidate) =>
            _snapshot?.Entries.FirstOrDefault(entry => candidate.CoveredEntryKeys.Contains(DriverExclusionStore.KeyOf(entry)))?.Name
            ?? candidate.Title;

        /// <summary>
        /// Открыть страницу и при необходимости перечитать снимок. Свежий снимок (меньше
        /// двух минут) не читается повторно.
        /// </summary>
        public async Task RefreshAsync(bool force = false)
        {
            // Every refresh undoes "Not now". The reboot state is reloaded even when the inventory
            // read is then skipped.
            _rebootLater = false;
            await ReloadRebootStateAsync();
            // A read already in progress will redraw the page when it ends, so this call adds
            // nothing.
            if (_loading) return;
            // For example, a snapshot taken 90 seconds ago is under the two-minute limit. Without
            // force, only the reboot card is redrawn and the inventory is not read.
            if (!force && _snapshot is not null && DateTime.UtcNow - _snapshotAtUtc < SnapshotLifetime)
            {
                RenderReboot(LocalizationService.Current);
                return;
            }

            _loading = true;
            // Redraws first so the loading text and the disabled Refresh button appear before the
            // read starts.
            Render();
            try
            {
                // The raw read runs on the thread pool. The snapshot is built and stamped with the
                // same UTC moment at which it is stored.
                var raw = await Task.Run(() => _services.Source.Read());
                _snapshot = DriverInventory.Build(raw, DateTime.UtcNow);
                _snapshotAtUtc = DateTime.UtcNow;
                _loadError = null;
            }
            catch (Exception e)
            {
                // GetBaseException exposes the innermost exception, so the message shown is the
                // root failure rather than a wrapper.
                _loadError = e.GetBaseException().Message;
            }
            finally
            {
                _loading = false;
                // Runs on success and on failure alike. After a failed read, an existing snapshot
                // stays on screen with the error above it.
                Render();
            }

            // Однократно за сеанс: завершённое задание Windows Update с прошлого запуска
            // записывается в историю.
            await RecoverFinishedJobAsync();
        }

        private async Task RecoverFinishedJobAsync()
        {
            // The flag is set before the query, so a failed or empty result is never retried
            // within this control's lifetime.
            if (_recovered) return;
            _recovered = true;
            try
            {
                // The status query runs on the thread pool with no cancellation.
                var job = await Task.Run(() => _services.WindowsUpdateClient.GetStatusAsync(string.Empty, CancellationToken.None));
                // Одно и то же задание в историю повторно не записывается.
                if (job is null || !job.Finished) return;
                // A job without an end time is skipped. A job that ended 8 days ago is outside the
                // 7-day window and is also skipped, while one that ended 6 days ago goes on to the
                // duplicate check.
                if (job.EndedUtc is not { } ended || DateTime.UtcNow - ended >= RecoveryWindow) return;
                // The history store decides whether this job has already been recorded, using its
                // id and end time.
                if (!_services.History.CanRecordFinishedJob(job.JobId, ended)) return;
                // Each recovered job gets a fresh id in the 32-digit "N" format. Its outcome
                // depends on whether it succeeded and whether it required a reboot; an
                // unsuccessful job maps to Failed.
                _services.History.Add(new DriverHistoryEntry(
                    Guid.NewGuid().ToString("N"),
                    job.StartedUtc,
                    ended,
                    DriverOperationKind.WindowsUpdate,
                    "Windows Update",
                    string.Empty,
                    null,
                    null,
                    null,
                    null,
                    job.Succeeded
                        ? (job.RebootRequired ? DriverOperationOutcome.SucceededRebootRequired : DriverOperationOutcome.Succeeded)
                        : DriverOperationOutcome.Failed,
                    job.ErrorCode,
                    RestorePointStatus.NotCreated,
                    null,
                    job.RebootRequired,
                    null,
                    job.JobId));
                // Redraws so the new entry appears in the history list.
                Render();
            }
            catch (Exception)
            {
                // Восстановление исторической записи — вспомогательное: не ломает страницу.
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs eventArgs)
        {
            // Always forces a new read. RefreshAsync handles its own read errors.
            await RefreshAsync(force: true);
        }

        private async void Search_Click(object sender, RoutedEventArgs eventArgs)
        {
            // A search needs a snapshot and cannot start while another search or an install runs.
            if (_searching || _operationRunning || _snapshot is null) return;
            _searching = true;
            _searchError = null;
            _searchCancellation = new CancellationTokenSource();
            var token = _searchCancellation.Token;
            // The scan uses the snapshot captured here, even if a refresh replaces _snapshot while
            // the scan runs.
            var snapshot = _snapshot;
            // Скрытые пользователем устройства передаются поиску как исключённые.
            var excluded = _services.Exclusions.Load().Select(exclusion => exclusion.Key).ToHashSet();
            // This redraw shows the Cancel button and disables Search and Refresh before the scan
            // begins.
            Render();

            try
            {
                // The scan runs on the thread pool and watches the token set up for this search.
                _scan = await Task.Run(() => _services.Scanner.ScanAsync(snapshot, excluded, token));
            }
            catch (Exception e)
            {
                // Any exception from the scan drops the previous result and shows the error in
                // place of the scan status.
                _scan = null;
                _searchError = e.GetBaseException().Message;
            }
            finally
            {
                _searching = false;
                // After disposal the field is set to null, so a late Cancel click finds nothing to
                // cancel.
                _searchCancellation.Dispose();
                _searchCancellation = null;
                Render();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs eventArgs)
        {
            // The null-conditional call makes a click outside a search do nothing.
            _searchCancellation?.Cancel();
        }

        /// <summary>
        /// Reads the exclusion store again on every call. Render and the install paths therefore
        /// always see the current list of hidden devices.
        /// </summary>
        private IReadOnlySet<string> ExcludedKeys() =>
            _services.Exclusions.Load().Select(exclusion => exclusion.Key).ToHashSet();

        /// <summary>
        /// Duplicate entries share one key, so this returns the first of them.
        /// </summary>
        private DriverEntry? EntryByKey(string key) =>
            _snapshot?.Entries.FirstOrDefault(entry => DriverExclusionStore.KeyOf(entry) == key);

        /// <summary>
        /// Rebuilds the whole page from fields. The cards are drawn in a fixed order: toolbar,
        /// update status, candidates, operation, reboot, driver groups, history. History is drawn
        /// on both exit paths.
        /// </summary>
        private void Render()
        {
            var loc = LocalizationService.Current;
            var culture = CultureInfo.CurrentCulture;
            var excluded = ExcludedKeys();

            // Refresh and Search are locked during an install. Search also needs a snapshot.
            RefreshButton.IsEnabled = !_loading && !_operationRunning;
            SearchButton.IsEnabled = !_searching && !_operationRunning && _snapshot is not null;
            CancelButton.Visibility = _searching ? Visibility.Visible : Visibility.Collapsed;

            var scanView = DriversPresentation.DescribeScan(_scan, excluded, _searching, loc, culture);
            // A search error replaces the normal status text and is drawn in the amber brush.
            UpdatesStatusText.Text = _searchError is null ? scanView.Status : loc.Format("UI.Drivers.Updates.Failed", _searchError);
            UpdatesStatusText.Foreground = _searchError is null ? TextBrush : OldBrush;

            // One bullet per update source. A source that failed is drawn in amber.
            UpdatesPanel.Children.Clear();
            foreach (var line in scanView.SourceLines)
                UpdatesPanel.Children.Add(Label("• " + line.Text, 12, line.Failed ? OldBrush : TextBrush, new Thickness(0, 3, 0, 0)));

            RenderCandidates(scanView, loc);
            RenderOperation(loc, culture);
            RenderReboot(loc);

            GroupsPanel.Children.Clear();
            // With no snapshot there are no groups to show. The state line shows either the
            // loading text or the load error.
            if (_snapshot is null)
            {
                SummaryText.Text = string.Empty;
                CaveatText.Text = string.Empty;
                NotListedText.Visibility = Visibility.Collapsed;
                ShowState(_loadError is null ? loc.Get("UI.Drivers.Loading") : loc.Format("UI.Drivers.LoadFailed", _loadError));
                RenderHistory(loc, culture);
                return;
            }

            // With a snapshot present, the state line shows loading during a re-read, the error
            // after a failed read, and is hidden otherwise.
            ShowState(_loading
                ? loc.Get("UI.Drivers.Loading")
                : _loadError is null ? null : loc.Format("UI.Drivers.LoadFailed", _loadError));

            // The scan and the excluded keys are passed in so rows can show offers and ignored
            // badges.
            var view = DriversPresentation.Describe(_snapshot, new DriversCheckContext(_scan, excluded), loc, culture);
            SummaryText.Text = view.Summary;
            CaveatText.Text = view.Caveat;
            NotListedText.Text = view.NotListed ?? string.Empty;
            NotListedText.Visibility = view.NotListed is null ? Visibility.Collapsed : Visibility.Visible;

            foreach (var group in view.Groups)
                GroupsPanel.Children.Add(BuildGroup(group));

            RenderHistory(loc, culture);
        }

        private void ShowState(string? text)
        {
            StateText.Text = text ?? string.Empty;
            // A null or empty text hides the line entirely instead of leaving a blank gap.
            StateText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Fills the candidates card from the scan view.
        /// </summary>
        private void RenderCandidates(DriverScanView view, LocalizationService loc)
        {
            CandidatesPanel.Children.Clear();
            // The card appears only when a finished scan exists.
            var hasScan = _scan is not null && !_searching;
            CandidatesCard.Visibility = hasScan ? Visibility.Visible : Visibility.Collapsed;
            if (!hasScan) return;

            // Install buttons are disabled while an install runs or while a confirmation is
            // already open.
            var enabled = !_operationRunning && _pending is null;
            // "Install all" appears only with two or more candidates. For example, with 3
            // candidates it reads with the count 3; with 1 the row button is enough.
            InstallAllButton.Visibility = view.Candidates.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            InstallAllButton.Content = loc.Format("UI.Drivers.Candidates.InstallAll", view.Candidates.Count);
            InstallAllButton.IsEnabled = enabled;

            if (view.Candidates.Count == 0)
                CandidatesPanel.Children.Add(Label(loc.Get("UI.Drivers.Candidates.Empty"), 13, MutedBrush, new Thickness(0, 4, 0, 0)));
            foreach (var candidate in view.Candidates)
                CandidatesPanel.Children.Add(BuildCandidate(candidate, loc, enabled));

            // Always set, even to an empty string, so text from an older scan does not remain.
            NotCoveredText.Text = view.NotCovered ?? string.Empty;
        }

        /// <summary>
        /// Lays out a candidate as a wide text column and an Install button column sized to fit.
        /// </summary>
        private UIElement BuildCandidate(CandidateView candidate, LocalizationService loc, bool enabled)
        {
            var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            text.Children.Add(Label(candidate.Title, 14, TextBrush, new Thickness(0), FontWeights.SemiBold));
            if (candidate.Versions is not null)
                text.Children.Add(Label(candidate.Versions, 12, OfferBrush, new Thickness(0, 3, 0, 0)));
            text.Children.Add(Label(candidate.Meta, 12, MutedBrush, new Thickness(0, 2, 0, 0)));
            text.Children.Add(Label(candidate.Mode, 11, MutedBrush, new Thickness(0, 2, 0, 0)));
            row.Children.Add(text);

            // The id is copied into a local so the button's handler keeps it.
            var id = candidate.Id;
            var install = SmallButton(loc.Get("UI.Drivers.Candidates.Install"), () => OnCandidateInstall(id), primary: true, margin: new Thickness(14, 0, 0, 0));
            install.IsEnabled = enabled;
            install.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(install, 1);
            row.Children.Add(install);

            return row;
        }

        /// <summary>
        /// Recomputed at click time from the current scan and exclusions, so a candidate hidden
        /// after the last render is not installed.
        /// </summary>
        private IReadOnlyList<UpdateCandidate> VisibleCandidates() =>
            DriversPresentation.VisibleCandidates(_scan, ExcludedKeys());

        /// <summary>
        /// Opens a confirmation for one candidate.
        /// </summary>
        private void OnCandidateInstall(string id)
        {
            if (_operationRunning) return;
            // An id that is not among the visible candidates leaves everything unchanged.
            var candidate = VisibleCandidates().FirstOrDefault(item => item.Id == id);
            if (candidate is null) return;
            // Clears any finished result, because RenderOperation shows _operation ahead of
            // _pending.
            _operation = null;
            // A single-candidate action carries the candidate's title as the device name used in
            // the operation title.
            _pending = new PendingAction([candidate], candidate.Title, null);
            Render();
        }

        private void InstallAll_Click(object sender, RoutedEventArgs eventArgs)
        {
            if (_operationRunning) return;
            // Confirms every candidate that is currently visible, not the list that was last
            // drawn.
            var visible = VisibleCandidates();
            if (visible.Count == 0) return;
            _operation = null;
            // The device name is left empty because a multi-candidate run takes its title from the
            // batch text.
            _pending = new PendingAction(visible, string.Empty, null);
            Render();
        }

        /// <summary>
        /// Wraps a group title and its rows in a card styled from the "CardBorder" resource.
        /// </summary>
        private UIElement BuildGroup(DriverGroupView group)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = group.Title, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = HeaderBrush });
            foreach (var row in group.Rows)
                panel.Children.Add(BuildRow(row));

            // FindResource throws when the style cannot be found.
            var border = new Border { Style = (Style)FindResource("CardBorder"), Margin = new Thickness(0, 0, 14, 14) };
            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Builds one driver row: name and count, vendor and detail, offers, a note and action
        /// buttons on the left, with age and badge aligned to the right.
        /// </summary>
        private UIElement BuildRow(DriverRowView row)
        {
            var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock { Text = row.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = TextBrush, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            if (row.Count is not null)
                nameRow.Children.Add(new TextBlock { Text = "  " + row.Count, FontSize = 12, Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center });
            text.Children.Add(nameRow);
            text.Children.Add(Label(row.Vendor + " · " + row.Detail, 12, MutedBrush, new Thickness(0, 2, 0, 0)));
            foreach (var offer in row.Offers)
                text.Children.Add(Label("↑ " + offer, 12, OfferBrush, new Thickness(0, 3, 0, 0)));
            if (row.Note is not null)
                text.Children.Add(Label(row.Note, 12, MutedBrush, new Thickness(0, 3, 0, 0)));
            // Each action button is wired through OnRowAction with its own row and action.
            if (row.Actions.Count > 0)
            {
                var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                foreach (var action in row.Actions)
                {
                    var capturedRow = row;
                    var capturedAction = action;
                    actions.Children.Add(SmallButton(action.Label, () => OnRowAction(capturedRow, capturedAction), primary: false));
                }
                text.Children.Add(actions);
            }
            grid.Children.Add(text);

            var age = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(14, 0, 0, 0) };
            age.Children.Add(new TextBlock
            {
                Text = row.Age,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = row.AgeBand == DriverAgeBand.Old ? OldBrush : TextBrush,
            });
            // The badge colour follows its tone. Any tone without an explicit case falls back to
            // green.
            if (row.Badge is not null)
                age.Children.Add(new TextBlock
                {
                    Text = row.Badge,
                    Margin = new Thickness(0, 2, 0, 0),
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Foreground = row.BadgeTone switch
                    {
                        DriverBadgeTone.UpdateAvailable => OfferBrush,
                        DriverBadgeTone.Old => OldBrush,
                        DriverBadgeTone.Ignored => MutedBrush,
                        _ => RecentBrush,
                    },
                });
            Grid.SetColumn(age, 1);
            grid.Children.Add(age);

            return grid;
        }

        /// <summary>
        /// Every row action is blocked while an install runs.
        /// </summary>
        private void OnRowAction(DriverRowView row, DriverRowActionView action)
        {
            if (_operationRunning) return;
            // Дубликаты одного устройства имеют один ключ: исключение и возврат действуют на него целиком.
            var entry = EntryByKey(row.Key);
            switch (action.Action)
            {
                case DriverRowAction.Ignore when entry is not null:
                    _services.Exclusions.Add(entry);
                    Render();
                    break;
                case DriverRowAction.Unignore:
                    // Removes the key carried by the action, or the row's own key when the action
                    // carries none.
                    _services.Exclusions.Remove(action.Argument ?? row.Key);
                    Render();
                    break;
                // Goes through the same confirmation path as the candidate card. An id not among
                // the visible candidates does nothing.
                case DriverRowAction.Install:
                    OnCandidateInstall(action.Argument ?? string.Empty);
                    break;
            }
        }

        /// <summary>
        /// A running or finished operation always wins over a pending confirmation.
        /// </summary>
        private void RenderOperation(LocalizationService loc, CultureInfo culture)
        {
            OperationPanel.Children.Clear();
            var state = _operation;
            if (state is not null)
            {
                OperationCard.Visibility = Visibility.Visible;
                OperationPanel.Children.Add(Label(state.Title, 17, TextBrush, new Thickness(0), FontWeights.SemiBold));

                // While running, the card shows the phase text, a progress bar and, when allowed,
                // a Cancel button.
                if (state.Running)
                {
                    OperationPanel.Children.Add(Label(state.PhaseText, 13, TextBrush, new Thickness(0, 8, 0, 0)));
                    // The bar is indeterminate at zero or below. For example, 0 gives an animated
                    // bar and 45 fills 45 of 100.
                    OperationPanel.Children.Add(new ProgressBar
                    {
                        Height = 6,
                        Margin = new Thickness(0, 8, 0, 0),
                        Minimum = 0,
                        Maximum = 100,
                        Value = state.Percent,
                        IsIndeterminate = state.Percent <= 0,
                        Foreground = OfferBrush,
                        Background = Frozen(36, 38, 48),
                        BorderThickness = new Thickness(0),
                    });
                    // The Cancel button only signals the operation's token. Whether the pipeline
                    // stops depends on the step that is running.
                    if (state.CanCancel)
                        OperationPanel.Children.Add(SmallButton(loc.Get("UI.Drivers.Confirm.Cancel"),
                            () => _operationCancellation?.Cancel(), primary: false, margin: new Thickness(0, 10, 0, 0)));
                }
                else if (state.Batch is { } batch)
                {
                    // A finished multi-item run shows the batch view, which is checked before the
                    // single-result view.
                    OperationPanel.Children.Add(Label(batch.Title, 13, ToneBrush(batch.Tone), new Thickness(0, 8, 0, 0)));
                    foreach (var line in batch.Lines)
                        OperationPanel.Children.Add(Label("• " + line.Text, 12, ToneBrush(line.Tone), new Thickness(0, 4, 0, 0)));
                    if (batch.StopNote is not null)
                        OperationPanel.Children.Add(Label(batch.StopNote, 12, OldBrush, new Thickness(0, 8, 0, 0)));
                    if (batch.RestorePoint is not null)
                        OperationPanel.Children.Add(Label(batch.RestorePoint, 12, MutedBrush, new Thickness(0, 8, 0, 0)));
                    OperationPanel.Children.Add(CloseButton(loc));
                }
                else if (state.Result is { } result)
                {
                    OperationPanel.Children.Add(Label(result.Title, 13, ToneBrush(result.Tone), new Thickness(0, 8, 0, 0)));
                    if (result.Detail is not null)
                        OperationPanel.Children.Add(Label(result.Detail, 12, MutedBrush, new Thickness(0, 4, 0, 0)));
                    if (result.RestorePoint is not null)
                        OperationPanel.Children.Add(Label(result.RestorePoint, 12, MutedBrush, new Thickness(0, 4, 0, 0)));
                    OperationPanel.Children.Add(CloseButton(loc));
                }
                // The early return keeps a pending confirmation from being drawn under an
                // operation.
                return;
            }

            // With neither an operation nor a pending action, the card is hidden.
            var pending = _pending;
            if (pending is null)
            {
                OperationCard.Visibility = Visibility.Collapsed;
                return;
            }

            OperationCard.Visibility = Visibility.Visible;

            // Точку восстановления создать не удалось: конвейер просит явное подтверждение.
            if (pending.RestoreDecisionReason is { } reason)
            {
                // Shown when a run stopped because no restore point could be made. Continuing
                // starts the same candidates again with proceedWithoutRestorePoint set.
                OperationPanel.Children.Add(Label(loc.Get("UI.Drivers.Confirm.NoRestoreTitle"), 17, TextBrush, new Thickness(0), FontWeights.SemiBold));
                OperationPanel.Children.Add(Label(loc.Format("UI.Drivers.Confirm.NoRestoreBody",
                    DriversPresentation.DescribeReason(reason, null, loc)), 13, OldBrush, new Thickness(0, 8, 0, 0)));
                OperationPanel.Children.Add(Label(loc.Get("UI.Drivers.Restore.Hint"), 12, MutedBrush, new Thickness(0, 4, 0, 0)));
                var noRestoreActions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                noRestoreActions.Children.Add(SmallButton(loc.Get("UI.Drivers.Confirm.NoRestoreContinue"), () => RunPendingAsync(proceedWithoutRestorePoint: true), primary: true));
                noRestoreActions.Children.Add(SmallButton(loc.Get("UI.Drivers.Confirm.Cancel"), CancelPending, primary: false));
                OperationPanel.Children.Add(noRestoreActions);
                return;
            }

            // The normal confirmation lists the items, numbers the steps from 1, and gives the
            // first step a larger top margin.
            var view = DriversPresentation.DescribeCandidateConfirmation(pending.Candidates, loc, culture);
            OperationPanel.Children.Add(Label(view.Title, 17, TextBrush, new Thickness(0), FontWeights.SemiBold));
            foreach (var item in view.Items ?? [])
                OperationPanel.Children.Add(Label("• " + item, 12, OfferBrush, new Thickness(0, 4, 0, 0)));
            for (var index = 0; index < view.Steps.Count; index++)
                OperationPanel.Children.Add(Label($"{index + 1}. {view.Steps[index]}", 13, TextBrush, new Thickness(0, index == 0 ? 10 : 6, 0, 0)));
            OperationPanel.Children.Add(Label(view.Warning, 12, OldBrush, new Thickness(0, 10, 0, 0)));

            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            actions.Children.Add(SmallButton(view.Confirm, () => RunPendingAsync(proceedWithoutRestorePoint: false), primary: true));
            actions.Children.Add(SmallButton(view.Cancel, CancelPending, primary: false));
            OperationPanel.Children.Add(actions);
        }

        /// <summary>
        /// Any tone without an explicit case uses the normal text brush.
        /// </summary>
        private static Brush ToneBrush(OperationTone tone) => tone switch
        {
            OperationTone.Success => RecentBrush,
            OperationTone.Error => ErrorBrush,
            OperationTone.Warning => OldBrush,
            _ => TextBrush,
        };

        private Button CloseButton(LocalizationService loc) =>
            SmallButton(loc.Get("UI.Drivers.Result.Close"), () =>
            {
                // Clears only the finished result. The pending action was already cleared when the
                // run ended.
                _operation = null;
                Render();
            }, primary: false, margin: new Thickness(0, 10, 0, 0));

        /// <summary>
        /// Drops the confirmation without running anything.
        /// </summary>
        private void CancelPending()
        {
            _pending = null;
            Render();
        }

        /// <summary>
        /// Runs the pending candidates through the batch pipeline, shows its progress, and then
        /// either asks about running without a restore point or shows the result.
        /// </summary>
        private async Task RunPendingAsync(bool proceedWithoutRestorePoint)
        {
            var pending = _pending;
            // Returns when nothing is pending or another install is already running.
            if (pending is null || _operationRunning) return;

            var loc = LocalizationService.Current;
            _operationRunning = true;
            _operationCancellation = new CancellationTokenSource();
            var token = _operationCancellation.Token;
            // More than one candidate selects the batch title and batch progress texts; exactly
            // one selects the per-device title.
            var batch = pending.Candidates.Count > 1;
            var title = batch
                ? loc.Get("UI.Drivers.Batch.Operation.Title")
                : loc.Format("UI.Drivers.Operation.Title", pending.DeviceName);
            // The reason is cleared while the run proceeds. If the run stops for a missing restore
            // point again, a new reason is stored on the same candidates.
            _pending = pending with { RestoreDecisionReason = null };
            // The card starts in the restore-point phase at 0 percent with cancelling disabled,
            // until the pipeline reports otherwise.
            _operation = new OperationState(title, DriversPresentation.DescribePhase(new DriverInstallProgress(DriverInstallPhase.CreatingRestorePoint, 0), loc),
                0, Running: true, CanCancel: false, Result: null, Batch: null);
            Render();

            // Progress reports are queued onto the UI thread.
            var batchReporter = new DispatcherProgress<BatchProgress>(Dispatcher, progress =>
            {
                // Отчёт прибывает асинхронно и может прийти уже после завершения операции.
                if (_operation is not { Running: true } current) return;
                // Cancelling is allowed only for vendor or software-package candidates, and only
                // outside the download and install phases, as decided by CanCancelStep.
                _operation = current with
                {
                    PhaseText = batch
                        ? DriversPresentation.DescribeBatchProgress(progress, LocalizationService.Current)
                        : DriversPresentation.DescribePhase(progress.Step, LocalizationService.Current),
                    Percent = progress.Step.Percent,
                    CanCancel = CanCancelStep(progress.Step,
                        progress.Candidate.Source is CandidateSource.Vendor or CandidateSource.SoftwarePackage),
                };
                // Only the operation card is redrawn for each report, not the whole page.
                RenderOperation(LocalizationService.Current, CultureInfo.CurrentCulture);
            });

            // Установка идёт через пакетный конвейер; его сбой превращается в результат с отказом.
            BatchResult? batchResult = null;
            DriverInstallResult? installResult = null;
            // A crash of the pipeline becomes a Failed result with no restore point, so the page
            // still shows an outcome.
            try
            {
                batchResult = await Task.Run(() => _services.Batch.RunAsync(
                    pending.Candidates, proceedWithoutRestorePoint, batchReporter, token));
            }
            catch (Exception e)
            {
                installResult = new DriverInstallResult(
                    DriverInstallStatus.Failed, null, e.GetBaseException().Message,
                    new RestorePointOutcome(RestorePointStatus.NotCreated));
            }

            // The running flag is cleared before either branch below redraws, so the buttons are
            // enabled again.
            _operationRunning = false;
            _operationCancellation.Dispose();
            _operationCancellation = null;

            // Остановка партии до общей точки восстановления равносильна запросу конвейера о
            // решении: тот же явный подтверждаемый путь без точки, целевые действия ещё не шли.
            if (batchResult?.Stop == BatchStop.RestorePointUnavailable || installResult?.Status == DriverInstallStatus.RestorePointUnavailable)
            {
                // The run stopped before any driver work. The candidates stay pending with a
                // reason, taken from the batch stop reason first, then the install reason, then
                // "unknown", and the no-restore prompt appears.
                _operation = null;
                _pending = pending with
                {
                    RestoreDecisionReason = batchResult?.StopReason ?? installResult?.ReasonCode ?? "unknown",
                };
                Render();
                return;
            }

            // From here on the run is over, so the confirmation is dropped.
            _pending = null;
            if (batchResult is not null)
            {
                // Pending reboot items are stored before the result is drawn, so the reboot card
                // appears together with the result.
                await RecordPendingRebootAsync(batchResult);
                // A batch with exactly one item that has a result shows the single-result view.
                // Anything else shows the batch summary.
                _operation = batchResult.Items.Count == 1 && batchResult.Items[0].Result is { } single
                    ? new OperationState(title, string.Empty, 100, Running: false, CanCancel: false,
                        Result: DriversPresentation.DescribeResult(single, pending.DeviceName, loc), Batch: null)
                    : new OperationState(title, string.Empty, 100, Running: false, CanCancel: false,
                        Result: null, Batch: DriversPresentation.DescribeBatchResult(batchResult, loc));
            }
            else
            {
                _operation = new OperationState(title, string.Empty, 100, Running: false, CanCancel: false,
                    Result: DriversPresentation.DescribeResult(installResult!, pending.DeviceName, loc), Batch: null);
            }
            // Installed drivers may have changed, so the old scan is dropped and the forced
            // refresh re-reads the inventory.
            _scan = null;
            Render();

            await RefreshAsync(force: true);
        }

        /// <summary>
        /// Reads the history store on every render and shows at most 15 entries. For example, with
        /// 40 stored entries, only the first 15 in the order the store returns them are shown.
        /// </summary>
        private void RenderHistory(LocalizationService loc, CultureInfo culture)
        {
            HistoryPanel.Children.Clear();
            var history = _services.History.Load();
            HistoryEmptyText.Text = history.Count == 0 ? loc.Get("UI.Drivers.History.Empty") : string.Empty;
            HistoryEmptyText.Visibility = history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // A confirmation in progress is abandoned when the history is empty or an install is
            // running.
            if (history.Count == 0 || _operationRunning)
                _confirmingHistoryClear = false;

            // While the confirmation is open, the Clear button is replaced by the confirmation
            // panel.
            HistoryClearButton.Visibility = history.Count > 0 && !_confirmingHistoryClear ? Visibility.Visible : Visibility.Collapsed;
            HistoryClearButton.IsEnabled = !_operationRunning;
            HistoryClearConfirmPanel.Visibility = _confirmingHistoryClear ? Visibility.Visible : Visibility.Collapsed;

            foreach (var entry in history.Take(15))
            {
                var row = DriversPresentation.DescribeHistoryEntry(entry, loc, culture);
                var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
                panel.Children.Add(Label(row.Title, 13, TextBrush, new Thickness(0), FontWeights.SemiBold));
                panel.Children.Add(Label(row.Detail, 12, MutedBrush, new Thickness(0, 2, 0, 0)));
                // The outcome line joins the outcome with the restore-point and rollback texts
                // using " · ", skipping any that are null.
                var outcome = row.Outcome
                    + (row.RestorePoint is null ? string.Empty : " · " + row.RestorePoint)
                    + (row.RolledBack is null ? string.Empty : " · " + row.RolledBack);
                // Unlike ToneBrush, a neutral tone here uses the muted brush.
                var tone = row.Tone switch
                {
                    OperationTone.Success => RecentBrush,
                    OperationTone.Error => ErrorBrush,
                    OperationTone.Warning => OldBrush,
                    _ => MutedBrush,
                };
                panel.Children.Add(Label(outcome, 12, tone, new Thickness(0, 2, 0, 0)));
                HistoryPanel.Children.Add(panel);
            }
        }

        /// <summary>
        /// The first step of clearing history only opens the confirmation panel.
        /// </summary>
        private void HistoryClear_Click(object sender, RoutedEventArgs eventArgs)
        {
            if (_operationRunning) return;
            _confirmingHistoryClear = true;
            Render();
        }

        private void HistoryClearCancel_Click(object sender, RoutedEventArgs eventArgs)
        {
            _confirmingHistoryClear = false;
            Render();
        }

        private void HistoryClearConfirm_Click(object sender, RoutedEventArgs eventArgs)
        {
            // The confirmation must still be open and no install may be running.
            if (!_confirmingHistoryClear || _operationRunning) return;
            _confirmingHistoryClear = false;
            try
            {
                _services.History.Clear(null);
                Render();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Render runs first because it resets the empty-history text. The failure message
                // is then written over it and stays until the next render.
                Render();
                HistoryEmptyText.Text = LocalizationService.Current.Format("UI.Drivers.History.ClearFailed", e.Message);
                HistoryEmptyText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds a wrapping text label. The weight defaults to normal when none is given.
        /// </summary>
        private static TextBlock Label(string text, double size, Brush foreground, Thickness margin, FontWeight? weight = null) =>
            new()
            {
                Text = text,
                FontSize = size,
                Foreground = foreground,
                Margin = margin,
                FontWeight = weight ?? FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
            };

        /// <summary>
        /// Only primary buttons get the accent border. The default margin leaves room to the right
        /// and below for buttons placed in a WrapPanel.
        /// </summary>
        private static Button SmallButton(string text, Action click, bool primary, Thickness? margin = null)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = margin ?? new Thickness(0, 0, 8, 4),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            if (primary)
                button.BorderBrush = OfferBrush;
            // Each click calls the given action directly on the UI thread.
            button.Click += (_, _) => click();
            return button;
        }

        /// <summary>
        /// DeviceName is empty for multi-candidate runs. A non-null RestoreDecisionReason means the
        /// run is waiting for consent to go on without a restore point.
        /// </summary>
        private sealed record PendingAction(
            IReadOnlyList<UpdateCandidate> Candidates, string DeviceName, string? RestoreDecisionReason);

        /// <summary>
        /// When Running is true, PhaseText, Percent and CanCancel are used. When it is false, Batch
        /// or Result holds the finished view.
        /// </summary>
        private sealed record OperationState(
            string Title, string PhaseText, int Percent, bool Running, bool CanCancel,
            OperationResultView? Result, BatchResultView? Batch);

        /// <summary>Передаёт отчёты о ходе работы в поток интерфейса.</summary>
        private sealed class DispatcherProgress<T>(System.Windows.Threading.Dispatcher dispatcher, Action<T> report) : IProgress<T>
        {
            /// <summary>
            /// Returns without waiting for the callback. A report can therefore run after the
            /// operation has finished, which is why the reporter in RunPendingAsync checks Running.
            /// </summary>
            public void Report(T value) => dispatcher.InvokeAsync(() => report(value));
        }

        /// <summary>Можно ли отменить установку на этом шаге.</summary>
        internal static bool CanCancelStep(DriverInstallProgress step, bool vendor) =>
            vendor && step.Phase is not (DriverInstallPhase.Downloading or DriverInstallPhase.Installing);
    }
}
