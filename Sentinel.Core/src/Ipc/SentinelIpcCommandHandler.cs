namespace Sentinel.Core.Ipc;

/// <summary>
/// One domain's commands. The router asks each handler it was given, in order, whether it
/// serves a command, and hands the request to the first that does.
/// </summary>
public interface ISentinelIpcCommandHandler
{
    bool CanHandle(string command);

    Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// A handler built from a table of commands: a derived class registers each command it serves
/// with <see cref="On(string, Func{IpcRequest, IpcResponse})"/>.
/// </summary>
public abstract class SentinelIpcCommandHandler : ISentinelIpcCommandHandler
{
    private readonly Dictionary<string, Func<IpcRequest, CancellationToken, Task<IpcResponse>>> _commands = new(StringComparer.Ordinal);

    public IReadOnlyCollection<string> Commands => _commands.Keys;

    public bool CanHandle(string command) => _commands.ContainsKey(command);

    public Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _commands.TryGetValue(request.Command, out var handler)
            ? handler(request, cancellationToken)
            : Task.FromResult(SentinelIpcCommandRouter.UnknownCommand(request.Command));
    }

    protected void On(string command, Func<IpcRequest, CancellationToken, Task<IpcResponse>> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        _commands.Add(command, handler ?? throw new ArgumentNullException(nameof(handler)));
    }

    protected void On(string command, Func<IpcRequest, IpcResponse> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        On(command, (request, _) => Task.FromResult(handler(request)));
    }
}
