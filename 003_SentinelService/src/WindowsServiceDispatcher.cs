using System.ServiceProcess;
using Sentinel.Core;

namespace Sentinel.Service;

/// <summary>
/// Hands the process to the Windows service dispatcher, which runs the runtime host between the
/// SCM's start and stop. The host may ask for its own stop (service.stop). Off Windows there is no
/// dispatcher, and Run throws PlatformNotSupportedException.
/// </summary>
internal sealed class WindowsServiceDispatcher
{
    private readonly SentinelServiceOptions _options;
    private readonly SentinelServiceLog _log;

    public WindowsServiceDispatcher(SentinelServiceOptions options, SentinelServiceLog log)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public void Run()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Le gestionnaire de services Windows (SCM) n'est pas disponible sur ce système : utiliser --console.");
        }

        using var service = new SentinelWindowsService(_options, _log);
        ServiceBase.Run(service);
    }

    private sealed class SentinelWindowsService : ServiceBase
    {
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(60);
        private readonly SentinelServiceOptions _options;
        private readonly SentinelServiceLog _log;
        private SentinelServiceRuntimeHost? _host;

        public SentinelWindowsService(SentinelServiceOptions options, SentinelServiceLog log)
        {
            _options = options;
            _log = log;
            ServiceName = SentinelProductNames.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _host = new SentinelServiceRuntimeHost(_options, _log, Stop);
                _host.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                _log.Error("Démarrage du service impossible.", exception);
                throw;
            }
        }

        protected override void OnStop() => StopHost();

        protected override void OnShutdown() => StopHost();

        private void StopHost()
        {
            var host = Interlocked.Exchange(ref _host, null);
            if (host is null) return;
            RequestAdditionalTime((int)StopTimeout.TotalMilliseconds);
            try
            {
                host.DisposeAsync().AsTask().Wait(StopTimeout);
            }
            catch (Exception exception)
            {
                _log.Error("Arrêt du service incomplet.", exception);
            }
        }
    }
}
