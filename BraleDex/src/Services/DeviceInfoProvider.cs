/*
 * Builds the identity this machine reports to the server. It uses the registry MachineGuid as a
 * stable ID, falling back to the machine name. It also supplies a display name and a JSON
 * description of the OS, memory, process architecture and app version that license calls send as
 * their payload.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace BraleDex.Services;

public static class DeviceInfoProvider
{
    public static string GetDeviceId()
    {
        try
        {
            // Any exception from the registry read, including a missing key, is swallowed so the
            // machine name can still be returned.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        catch
        {
        }
        return Environment.MachineName;
    }

    public static string GetDeviceName(string? explicitName = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            return explicitName;
        }

        // With no explicit name, a machine called "OFFICE-PC" reports "OFFICE-PC - Windows".
        return Environment.MachineName + " - Windows";
    }

    public static JsonObject GetDeviceInfo(string? explicitName = null)
    {
        var availableMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // This is the memory the GC reports as available, rounded to whole GiB with a floor of 1.
        // For example, 8.4 GiB gives "8 GB" and 0.3 GiB gives "1 GB".
        var ram = Math.Max(1, (int)Math.Round(availableMemory / 1024d / 1024d / 1024d));
        return new JsonObject
        {
            ["device_id"] = GetDeviceId(),
            ["device_name"] = GetDeviceName(explicitName),
            ["device_type"] = "windows",
            ["os_name"] = "Windows",
            ["os_version"] = Environment.OSVersion.VersionString,
            ["hostname"] = Environment.MachineName,
            ["app_version"] = "2.0.6",
            ["ram"] = $"{ram} GB",
            ["device_info"] = new JsonObject
            {
                ["framework"] = ".NET",
                ["process_architecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
                ["os_architecture"] = RuntimeInformation.OSArchitecture.ToString()
            }
        };
    }
}
