// Stand-ins for the eight game launchers' install records (registry keys and launcher manifest files of Windows).
namespace Sentinel.Core.GameLibrary.Providers;

public sealed class SteamGameLibraryProvider : IGameLibraryProvider { public string LauncherName => "Steam"; }

public sealed class EpicGameLibraryProvider : IGameLibraryProvider { public string LauncherName => "Epic Games"; }

public sealed class RockstarGameLibraryProvider : IGameLibraryProvider { public string LauncherName => "Rockstar Games"; }

public sealed class EaGameLibraryProvider : IGameLibraryProvider { public string LauncherName => "EA app"; }

public sealed class UbisoftGameLibraryProvider : IGameLibraryProvider { public string LauncherName => "Ubisoft Connect"; }

public sealed class GogGameLibraryProvider : IGameLibraryProvider { public string LauncherName => "GOG Galaxy"; }

public sealed class BattleNetGameLibraryProvider : IGameLibraryProvider { public string LauncherName => "Battle.net"; }

public sealed class WindowsStoreGameLibraryProvider : IGameLibraryProvider { public string LauncherName => "Microsoft Store"; }
