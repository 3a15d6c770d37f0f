namespace PacketlossMonitor.Tests;

/// <summary>A fresh temp folder per test class instance, removed afterwards.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected readonly string Folder =
        Path.Combine(Path.GetTempPath(), "pktmon-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, recursive: true);
    }
}
