using Sentinel.Core.Ipc;
using Sentinel.Core.Services;

namespace Sentinel.Core.Startup;

public enum StartupActionStatus
{
    Succeeded,
    Refused,
    NotFound,
    Failed
}

public sealed record StartupActionResult(StartupActionStatus Status, string Message)
{
    public bool Succeeded => Status == StartupActionStatus.Succeeded;
}

/// <summary>
/// Which entries the user's session cannot change itself: machine-wide entries and tasks that run
/// with administrator rights go through the Sentinel service, which refuses the protected ones.
/// </summary>
public static class StartupAdminPolicy
{
    public static bool NeedsService(StartupItem item) =>
        item.Source != StartupItemSource.WindowsService && (item.Scope == StartupItemScope.AllUsers || item.RequiresAdministrator);

    /// <summary>Why the service refuses to change the entry, or null when it accepts.</summary>
    public static string? ServiceRefusal(StartupItem item) =>
        item.Source == StartupItemSource.WindowsService ? "Les services Windows se gèrent depuis la console des services."
        : StartupOptimizationService.IsProtected(item) ? "Entrée protégée : composant de Windows, de sécurité ou de Sentinel."
        : null;
}

/// <summary>
/// Turns an entry on or off without deleting it. Entries of the user's session are changed here;
/// the ones <see cref="StartupAdminPolicy"/> reserves for the service go through the admin client.
/// </summary>
public sealed class StartupActionService(StartupSources? sources, SentinelStartupAdminClient? adminClient)
{
    private readonly StartupSources _sources = sources ?? StartupSources.Default;

    public StartupActionResult SetEnabled(StartupItem item, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Source == StartupItemSource.WindowsService)
            return new StartupActionResult(StartupActionStatus.Refused, StartupAdminPolicy.ServiceRefusal(item)!);
        if (!StartupAdminPolicy.NeedsService(item)) return Apply(_sources, item, enabled);
        if (StartupAdminPolicy.ServiceRefusal(item) is { } refusal) return new StartupActionResult(StartupActionStatus.Refused, refusal);
        return adminClient?.SetEnabled(item.Id, enabled)
            ?? new StartupActionResult(StartupActionStatus.Failed, "Cette entrée demande le service Sentinel (droits administrateur).");
    }

    internal static StartupActionResult Apply(StartupSources sources, StartupItem item, bool enabled)
    {
        if (sources.Find(item)?.SetEnabled(item.Name, enabled) != true)
            return new StartupActionResult(StartupActionStatus.NotFound, $"{item.Name} n'existe plus dans {item.Location}.");
        return new StartupActionResult(StartupActionStatus.Succeeded, enabled
            ? $"{item.Name} sera lancé à l'ouverture de session."
            : $"{item.Name} ne sera plus lancé au démarrage ; l'entrée est conservée.");
    }
}

/// <summary>
/// The service side of the admin entries: it reads the entry again from its own locations and
/// applies the same policy, so a request can only change an entry that needs the service and is
/// not protected.
/// </summary>
public sealed class StartupAdminActionService(StartupSources? sources = null)
{
    private readonly StartupSources _sources = sources ?? StartupSources.Default;

    public StartupActionResult SetEnabled(string id, bool enabled)
    {
        var item = new StartupInventoryReader(_sources).Read(includeSignatures: false, includeHistory: false).Items.FirstOrDefault(candidate => candidate.Id == id);
        if (item is null) return new StartupActionResult(StartupActionStatus.NotFound, "Entrée de démarrage introuvable.");
        if (!StartupAdminPolicy.NeedsService(item))
            return new StartupActionResult(StartupActionStatus.Refused, "Entrée de la session de l'utilisateur : l'application la modifie elle-même.");
        if (StartupAdminPolicy.ServiceRefusal(item) is { } refusal) return new StartupActionResult(StartupActionStatus.Refused, refusal);
        return StartupActionService.Apply(_sources, item, enabled);
    }
}

public static class StartupAdminCommands
{
    public const string SetEnabled = "startup-admin.set-enabled";
}

public sealed class StartupAdminIpcHandler : SentinelIpcCommandHandler
{
    public StartupAdminIpcHandler(StartupAdminActionService service)
    {
        On(StartupAdminCommands.SetEnabled, request => request.ReadPayload<SetEnabledRequest>() is { Id.Length: > 0, Enabled: { } enabled } payload
            ? IpcResponse.Ok(service.SetEnabled(payload.Id, enabled))
            : IpcResponse.Fail("invalid_payload", "'id' et 'enabled' sont requis."));
    }

    private sealed record SetEnabledRequest(string? Id, bool? Enabled);
}
