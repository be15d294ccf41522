using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Starts IxroVex.exe from the "source" folder beside this starter and exits at once without
/// waiting for it; exit code 0 means the process was started, 1 means it was missing or failed to
/// start.
/// </summary>
internal static class IxroVexLauncher
{
    private const string AppFolderName = "source";
    private const string AppExecutableName = "IxroVex.exe";

    [STAThread]
    private static int Main()
    {
        // BaseDirectory is the starter's own folder, so the result does not depend on the current
        // directory it was launched from.
        string rootDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string appDirectory = Path.Combine(rootDirectory, AppFolderName);
        string appExecutablePath = Path.Combine(appDirectory, AppExecutableName);

        if (!File.Exists(appExecutablePath))
        {
            MessageBox.Show(
                "Khong tim thay source\\IxroVex.exe. Vui long giai nen day du goi IxroVex roi chay lai.",
                "IxroVex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = appExecutablePath;
            // The working directory is the app's own folder, so relative paths inside IxroVex
            // resolve there rather than beside the starter.
            startInfo.WorkingDirectory = appDirectory;
            startInfo.UseShellExecute = false;
            Process.Start(startInfo);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Khong mo duoc IxroVex.\n\n" +
                "Vui long giai nen day du file zip vao mot thu muc rieng, sau do chay lai IxroVex.exe.\n" +
                "Neu Windows hien canh bao bao mat, chon More info > Run anyway.\n\n" +
                "Chi tiet: " + ex.Message,
                "IxroVex",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
