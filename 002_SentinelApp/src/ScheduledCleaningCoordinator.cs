using Sentinel.Core.ScheduledCleaning;

namespace Sentinel.App;

/// <summary>
/// Pont UI ↔ moteur d'automatisation. Le moteur (Sentinel.Core) décide tout ;
/// cette classe ne fait qu'évaluer l'horloge et signaler les lancements à
/// la page.
/// </summary>
internal sealed class ScheduledCleaningCoordinator
{
    public const string NotPro = "not-pro";

    private readonly Func<bool> _proAllowed;
    private readonly Func<Task<bool?>> _safeToRunAsync;
    private readonly Func<TimeSpan> _sinceStart;
    private readonly Func<DateTime> _utcNow;
    private readonly TimeZoneInfo _zone;
    private int _ticking;

    public ScheduledCleaningCoordinator(
        ScheduledCleaningService service,
        Func<bool> proAllowed,
        Func<Task<bool?>> safeToRunAsync,
        Func<TimeSpan> sinceStart,
        Func<DateTime>? utcNow = null,
        TimeZoneInfo? zone = null)
    {
        Service = service ?? throw new ArgumentNullException(nameof(service));
        _proAllowed = proAllowed ?? throw new ArgumentNullException(nameof(proAllowed));
        _safeToRunAsync = safeToRunAsync ?? throw new ArgumentNullException(nameof(safeToRunAsync));
        _sinceStart = sinceStart ?? throw new ArgumentNullException(nameof(sinceStart));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _zone = zone ?? TimeZoneInfo.Local;
    }

    public ScheduledCleaningService Service { get; }

    public TimeZoneInfo Zone => _zone;

    public bool ProAllowed => _proAllowed();

    /// <summary>Levé sur le thread appelant quand un lancement aboutit.</summary>
    public event Action? Changed;

    /// <summary>
    /// Minuterie. Réentrance refusée. La vérification de sûreté n'est
    /// consultée que quand le calendrier est effectivement dû.
    /// </summary>
    public async Task<ScheduledCleaningVerdict> TickAsync()
    {
        // Only the caller that flips the flag from 0 to 1 proceeds. A tick that fires while an
        // earlier one is still awaiting gets AlreadyRunning and never overlaps it.
        if (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0)
        {
            return ScheduledCleaningVerdict.AlreadyRunning;
        }
        try
        {
            var file = Service.Get();

            // 1) Évaluation sans consulter la sûreté : les cas réguliers
            //    (désactivé, pas dû, déjà en cours…) sont tranchés ici.
            var verdict = Evaluate(file, safeToRun: true);
            // The first pass assumes it is safe, so AskSafety can only mean a run is due. Every
            // other verdict returns without calling the safety check.
            if (verdict != ScheduledCleaningVerdict.AskSafety)
            {
                return verdict;
            }

            // 2) Un nettoyage est dû : consultation de la sûreté, puis
            //    réévaluation avec sa réponse.
            var safe = await _safeToRunAsync();
            // This re-evaluates with a fresh clock, Pro state, uptime and IsRunning, because the
            // safety await may take time. The settings and history are still the snapshot read
            // before it.
            verdict = Evaluate(file, safe);
            if (verdict != ScheduledCleaningVerdict.AskSafety)
            {
                return verdict;
            }

            var result = await Service.RunAsync(CleaningRunTrigger.Schedule);
            if (result.Started)
            {
                Changed?.Invoke();
            }

            return verdict;
        }
        finally
        {
            // This releases the flag even when evaluation, the safety check or the run throws, so
            // later ticks are not locked out.
            Volatile.Write(ref _ticking, 0);
        }
    }

    public async Task<ScheduledCleaningRunResult> RunNowAsync()
    {
        // A manual run is refused here with the NotPro reason, before the service is touched.
        if (!_proAllowed())
        {
            return new ScheduledCleaningRunResult(false, NotPro, null);
        }
        var result = await Service.RunAsync(CleaningRunTrigger.Manual);
        if (result.Started)
        {
            Changed?.Invoke();
        }
        return result;
    }

    private ScheduledCleaningVerdict Evaluate(ScheduledCleaningFile file, bool? safeToRun)
    {
        // Each call reads the clock, Pro state, uptime and IsRunning again, so the two evaluations
        // in a tick can differ.
        return ScheduledCleaningPolicy.Evaluate(
            file.Settings,
            file.History,
            _utcNow(),
            _zone,
            _proAllowed(),
            safeToRun,
            _sinceStart(),
            Service.IsRunning);
    }
}
