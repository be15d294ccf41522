// Points HOME (and so the app-data and My Videos folders) at a fresh temp folder, so no test
// touches the real profile. Tests run one at a time because HOME is process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BraleDex.Tests;

internal sealed class TempHome : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("bdx-home-").FullName;
    public string AppData => Path.Combine(Root, ".config", "IxroVex");
    public string DefaultVideoRoot => Path.Combine(Root, "Videos", "Ixrovex");

    public TempHome()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // GetFolderPath answers "" for a folder that does not exist, as a real profile has both.
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Directory.CreateDirectory(Path.Combine(Root, "Videos"));
    }

    public void Dispose() => Directory.Delete(Root, true);
}
