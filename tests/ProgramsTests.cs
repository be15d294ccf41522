/*
 * End-to-end tests that run the built starter and updater under mono. They lay out fake
 * installations in temporary folders and use small shell scripts in place of the app. They check
 * the exit codes and the files the scripts write. Built locates build outputs under the repository
 * root, and ApiStubServer uses it too.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

namespace BraleDex.Tests;

/// <summary>
/// The starter and the updater run as their users run them: built net48 programs under Mono, on
/// the X display that .ci/run provides (xvfb-run). Message boxes are closed with xdotool.
/// </summary>
public class ProgramsTests
{
    internal static readonly string RepoRoot = FindRepoRoot();

    /// <summary>
    /// Walks up from the test binary's folder until it reaches the folder that holds BraleDex.sln.
    /// </summary>
    private static string FindRepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "BraleDex.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>
    /// Searches every configuration under bin and takes the first hit. First throws when the
    /// program was not built.
    /// </summary>
    internal static string Built(string project, string exe) =>
        Directory.GetFiles(Path.Combine(RepoRoot, project, "bin"), exe, SearchOption.AllDirectories).First();

    private static Process RunMono(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    /// <summary>
    /// The shebang and the user-execute bit let the script be started in place of the app; the
    /// scripts record pwd so the tests can check the working directory.
    /// </summary>
    private static void WriteScript(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static int ExitCode(Process process)
    {
        // Gives the program 60 seconds, then fails the test instead of hanging.
        Assert.True(process.WaitForExit(60000), "the program did not exit");
        return process.ExitCode;
    }

    /// <summary>The program must show a message box and block; Return closes it.</summary>
    private static int CloseMessageBox(Process process, string title)
    {
        // Polls every half second, about 30 seconds in all, for a window with that title. It waits
        // another half second before pressing Return. If the window never appears, the process
        // still gets ExitCode's 60-second wait.
        for (var i = 0; i < 60 && !process.HasExited; i++)
        {
            Thread.Sleep(500);
            var search = Process.Start(new ProcessStartInfo("xdotool", $"search --name \"{title}\"") { RedirectStandardOutput = true })!;
            var found = search.StandardOutput.ReadToEnd().Trim();
            search.WaitForExit();
            if (found.Length == 0) continue;
            Thread.Sleep(500);
            Process.Start("xdotool", "key Return")!.WaitForExit();
            break;
        }
        return ExitCode(process);
    }

    private static string TempDir() => Directory.CreateTempSubdirectory("bdx-prog-").FullName;

    [Fact]
    public void StarterStartsTheAppInItsSourceFolder()
    {
        var root = TempDir();
        File.Copy(Built("BraleDex/launcher", "IxroVex.exe"), Path.Combine(root, "IxroVex.exe"));
        // The fake app writes its working directory one level up, into root/started.txt.
        WriteScript(Path.Combine(root, "source", "IxroVex.exe"), "pwd > ../started.txt");

        Assert.Equal(0, ExitCode(RunMono(Path.Combine(root, "IxroVex.exe"))));
        var started = Path.Combine(root, "started.txt");
        // The starter can exit before the app has run, so the file is polled for up to about 5
        // seconds.
        for (var i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.Equal(Path.Combine(root, "source"), File.ReadAllText(started).Trim());
    }

    [Fact]
    public void StarterWithoutTheAppShowsAMessageAndFails()
    {
        var root = TempDir();
        // Without source/IxroVex.exe, the starter is expected to show a box titled IxroVex and
        // exit with 1.
        File.Copy(Built("BraleDex/launcher", "IxroVex.exe"), Path.Combine(root, "IxroVex.exe"));

        Assert.Equal(1, CloseMessageBox(RunMono(Path.Combine(root, "IxroVex.exe")), "IxroVex"));
    }

    [Fact]
    public void UpdaterReplacesTheFolderAndLaunchesTheNewStarter()
    {
        var root = TempDir();
        var package = Path.Combine(root, "package", "IxroVex");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(package, "source")).FullName, "app.txt"), "new");
        File.WriteAllText(Path.Combine(package, "IxroVex.exe"), "new starter");
        var zip = Path.Combine(root, "update.zip");
        // Zipping the parent puts everything under an IxroVex folder, so the updater has to find
        // the package root one level down.
        ZipFile.CreateFromDirectory(Path.Combine(root, "package"), zip);
        var target = Path.Combine(root, "target");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(target, "old")).FullName, "stale.txt"), "old");
        var launch = Path.Combine(root, "launch.sh");
        // The updater starts the script in the script's own folder, so the recorded directory is
        // root.
        WriteScript(launch, $"pwd > '{root}/launched.txt'");

        // No process is expected to have pid 999999, so GetProcessById fails and the updater only
        // sleeps before replacing the folder.
        var code = ExitCode(RunMono(Built("IxroVexUpdater", "IxroVexUpdater.exe"), "--zip", zip, "--target", target, "--launch", launch, "--pid", "999999"));

        Assert.Equal(0, code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "source", "app.txt")));
        Assert.False(Directory.Exists(Path.Combine(target, "old")));
        var launched = Path.Combine(root, "launched.txt");
        for (var i = 0; i < 50 && !File.Exists(launched); i++) Thread.Sleep(100);
        Assert.Equal(root, File.ReadAllText(launched).Trim());
    }

    /// <summary>A file that cannot be deleted (here immutable, as a running app's file is on Windows) stops the update.</summary>
    [Fact]
    public void UpdaterThatCannotDeleteAFileKeepsTheOldInstallation()
    {
        var root = TempDir();
        var package = Path.Combine(root, "package");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(package, "source")).FullName, "app.txt"), "new");
        File.WriteAllText(Path.Combine(package, "IxroVex.exe"), "new starter");
        var zip = Path.Combine(root, "update.zip");
        // This time the package files sit at the archive root.
        ZipFile.CreateFromDirectory(package, zip);
        var target = Path.Combine(root, "target");
        var source = Directory.CreateDirectory(Path.Combine(target, "source")).FullName;
        File.WriteAllText(Path.Combine(target, "IxroVex.exe"), "old starter");
        File.WriteAllText(Path.Combine(source, "app.txt"), "old");
        var locked = Path.Combine(source, "locked.dll");
        File.WriteAllText(locked, "in use");
        // chattr +i makes locked.dll immutable, so deleting it fails as a file in use would.
        Assert.Equal(0, ExitCode(Process.Start("chattr", $"+i \"{locked}\"")!));
        try
        {
            var updater = RunMono(Built("IxroVexUpdater", "IxroVexUpdater.exe"), "--zip", zip, "--target", target, "--launch", Path.Combine(root, "launch.sh"));

            // Top-level files are deleted first, so the old starter is already gone when deleting
            // source stops at locked.dll. The restore copies back the starter and any deleted
            // app.txt from the backup, and the box and exit code 1 follow.
            Assert.Equal(1, CloseMessageBox(updater, "IxroVex Updater"));
            Assert.Equal("old starter", File.ReadAllText(Path.Combine(target, "IxroVex.exe")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(source, "app.txt")));
        }
        finally
        {
            // Clears the flag so that the file can be removed afterwards.
            ExitCode(Process.Start("chattr", $"-i \"{locked}\"")!);
        }
    }

    [Fact]
    public void UpdaterWithoutArgumentsShowsAMessageAndFails() =>
        Assert.Equal(1, CloseMessageBox(RunMono(Built("IxroVexUpdater", "IxroVexUpdater.exe")), "IxroVex Updater"));
}
