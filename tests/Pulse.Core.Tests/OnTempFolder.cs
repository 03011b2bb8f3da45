using Pulse.Stubs;

namespace Pulse.Core.Tests;

/// <summary>A test class's own temp folder and stand-in Windows, the folder removed afterwards.</summary>
public abstract class OnTempFolder : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("pulse-test-").FullName;
    protected readonly MemorySystem Machine = new();

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>Writes a file of so many zero bytes under Root, making its folders; its full path.</summary>
    protected string Put(string relative, int bytes = 0)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }
}
