/*
 * Gives each test its own uniquely named folder under the system temp path. Path joins parts onto
 * Root, and File writes files of a chosen size, content and age.
 */
namespace Sentinel.Tests.Cleaning;

/// <summary>A temp folder for one test, removed afterwards.</summary>
internal sealed class TempTree : IDisposable
{
    public TempTree()
    {
        Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sentinel-cleaning-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string File(string relative, int bytes, byte seed = 1, int ageDays = 0)
    {
        var path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Byte i is i times seed, wrapped to a byte, so seed 3 gives 0, 3, 6 and so on, and equal
        // size and seed give equal contents.
        System.IO.File.WriteAllBytes(path, Enumerable.Range(0, bytes).Select(i => (byte)(i * seed)).ToArray());
        if (ageDays > 0)
        {
            System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        }

        return path;
    }

    public void Dispose()
    {
        // A folder that cannot be removed is left behind rather than failing the test.
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
