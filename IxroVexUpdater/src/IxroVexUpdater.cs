/*
 * Replaces an installed folder with the contents of a zip package and then starts a program again.
 * Main reads the named arguments and waits for the running app to exit. It extracts the zip into a
 * fresh temporary folder and looks for the folder inside it that holds IxroVex.exe next to a
 * source folder. It swaps that folder into the target and launches the given file. Any exception
 * on this path shows a message box and returns exit code 1, while success returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

internal static class IxroVexUpdater
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string zip = GetArg(args, "--zip");
            string targetDir = GetArg(args, "--target");
            string launch = GetArg(args, "--launch");
            string pid = GetArg(args, "--pid");
            if (String.IsNullOrWhiteSpace(zip) || String.IsNullOrWhiteSpace(targetDir) || String.IsNullOrWhiteSpace(launch))
            {
                throw new InvalidOperationException("Thieu tham so cap nhat.");
            }

            // The pid is optional; WaitForAppExit falls back to a short fixed sleep when it is
            // missing or not a number.
            WaitForAppExit(pid);

            // The GUID name gives every run its own extraction folder, so leftovers from an
            // earlier run cannot mix into this package.
            string extractDir = Path.Combine(Path.GetTempPath(), "IxroVexUpdate_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(zip, extractDir);

            // Accepts a package whose files sit at the archive root or one folder down, and
            // returns "" when neither matches.
            string sourceRoot = ResolvePackageRoot(extractDir);
            if (String.IsNullOrWhiteSpace(sourceRoot))
            {
                throw new InvalidOperationException("File cap nhat khong dung cau truc IxroVex portable.");
            }

            ReplaceDirectory(sourceRoot, targetDir);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = launch;
            // The launched file starts in its own folder; the tests check this by having a script
            // record its working directory.
            psi.WorkingDirectory = Path.GetDirectoryName(launch);
            psi.UseShellExecute = true;
            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Cap nhat IxroVex that bai: " + ex.Message, "IxroVex Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string GetArg(string[] args, string name)
    {
        // The loop stops one short of the end, so a name in last place without a value counts as
        // absent. For example, with --zip a.zip --target, asking for --target gives "".
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (String.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return "";
    }

    private static void WaitForAppExit(string pidText)
    {
        int pid;
        // GetArg gives "" for a missing --pid, which fails to parse and takes this sleep path.
        if (!Int32.TryParse(pidText, out pid))
        {
            Thread.Sleep(1500);
            return;
        }

        try
        {
            using (Process p = Process.GetProcessById(pid))
            {
                // Waits at most 30 seconds and then carries on even if the process is still
                // running.
                p.WaitForExit(30000);
            }
        }
        catch
        {
            // GetProcessById throws when no process has that id, for instance because the app
            // already exited, so only the short sleep is left.
            Thread.Sleep(1500);
        }
    }

    private static string ResolvePackageRoot(string extractDir)
    {
        if (IsPackageRoot(extractDir))
        {
            return extractDir;
        }

        // Searches only the immediate subfolders and takes the first match in enumeration order.
        return Directory.GetDirectories(extractDir).FirstOrDefault(IsPackageRoot) ?? "";
    }

    private static bool IsPackageRoot(string path)
    {
        return File.Exists(Path.Combine(path, "IxroVex.exe")) &&
               Directory.Exists(Path.Combine(path, "source"));
    }

    private static void ReplaceDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        // A file that cannot be deleted (the app still running) stops the deletion midway, so the
        // old files are copied aside first and what was already deleted is put back.
        string backupDir = Path.Combine(Path.GetTempPath(), "IxroVexBackup_" + Guid.NewGuid().ToString("N"));
        // The backup is a full copy, made before anything in the target is touched.
        CopyDirectory(targetDir, backupDir);
        try
        {
            foreach (string file in Directory.GetFiles(targetDir))
            {
                File.Delete(file);
            }
            foreach (string dir in Directory.GetDirectories(targetDir))
            {
                Directory.Delete(dir, true);
            }
        }
        catch
        {
            // Without overwrite, only files missing from the target are copied back, so the files
            // that survived the failed deletion are left as they are.
            CopyDirectory(backupDir, targetDir, false);
            throw;
        }
        // The new files are copied only after every old file and folder has been deleted.
        CopyDirectory(sourceDir, targetDir);
        // The backup is removed only when the whole replacement has succeeded.
        Directory.Delete(backupDir, true);
    }

    private static void CopyDirectory(string sourceDir, string targetDir, bool overwrite = true)
    {
        Directory.CreateDirectory(targetDir);
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string targetFile = Path.Combine(targetDir, Path.GetFileName(file));
            // With overwrite off, existing target files are skipped, which is what the restore
            // path relies on.
            if (overwrite || !File.Exists(targetFile))
            {
                File.Copy(file, targetFile, true);
            }
        }
        foreach (string dir in Directory.GetDirectories(sourceDir))
        {
            // Recurses with the same overwrite flag, so the whole tree follows one rule.
            CopyDirectory(dir, Path.Combine(targetDir, Path.GetFileName(dir)), overwrite);
        }
    }
}
