/*
 * Derives a stable machine identifier. It reads the Windows MachineGuid and falls back to machine
 * name, domain and OS version when that value is missing or blank. It then returns the SHA-256 of
 * the UTF-8 bytes as 64 uppercase hex characters.
 */
using Microsoft.Win32;

using System.Security.Cryptography;

using System.Text;

namespace MusicCleaner.Infrastructure.Licensing;

internal static class MachineIdentityProvider
{
    public static string GetMachineId()
    {
        var machineGuid = GetWindowsMachineGuid();
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            machineGuid = $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.OSVersion.VersionString}";
        }

        var bytes = Encoding.UTF8.GetBytes(machineGuid);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    private static string? GetWindowsMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same key.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptographyKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptographyKey?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
