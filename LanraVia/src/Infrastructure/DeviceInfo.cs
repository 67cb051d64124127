/*
 * Produces one code per machine. It reads the Win32_ComputerSystemProduct UUID through WMI, falls
 * back to the registry MachineGuid when that value is missing or a placeholder, and passes the
 * string it got to Core.DeviceIdentity.Code.
 */
using System.Management;
using Microsoft.Win32;

namespace LanraVia.Infrastructure;

public static class DeviceInfo
{
    /// <summary>
    /// Computed once in the type initializer; it stays null for the whole process if neither source
    /// gives a value.
    /// </summary>
    public static string Code { get; } = Read();

    private static string Read()
    {
        var hardware = HardwareUuid();
        // Dashes are stripped before the test, so an all-zero or all-F UUID such as
        // FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF counts as unusable and is replaced.
        if (hardware is null || hardware.Replace("-", "").All(c => c is '0') || hardware.Replace("-", "").All(c => c is 'F' or 'f'))
        {
            hardware = MachineGuid();
        }

        return hardware is null ? null : Core.DeviceIdentity.Code(hardware);
    }

    private static string HardwareUuid()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            foreach (var item in searcher.Get())
            {
                if (item["UUID"] is string value && value.Length > 0) return value;
            }
        }
        catch (Exception exception) when (exception is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException) { }

        return null;
    }

    private static string MachineGuid()
    {
        try
        {
            // Registry64 reads the 64-bit view even from a 32-bit process; a missing key or a
            // non-string value gives null.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;
        }
    }
}
