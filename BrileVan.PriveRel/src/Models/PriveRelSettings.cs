namespace BrileVan.PriveRel.Models;

/// <summary>
/// Values read from PriveRel.ini. The executable paths are already resolved against
/// BaseDirectory.
/// </summary>
public sealed class PriveRelSettings
{
    public string MutexName { get; init; } = string.Empty;

    public string LanguageCode { get; init; } = string.Empty;

    public string BaseDirectory { get; init; } = string.Empty;

    public int MaxInstances { get; init; }

    public string MainExecutableName { get; init; } = string.Empty;

    public string MainExecutablePath { get; init; } = string.Empty;

    public string ChatClientExecutableName { get; init; } = string.Empty;

    public string ChatClientExecutablePath { get; init; } = string.Empty;

    public string ChatServerHost { get; init; } = string.Empty;

    public int ChatServerPort { get; init; }

    public string ChatWindowTitle { get; init; } = string.Empty;
}
