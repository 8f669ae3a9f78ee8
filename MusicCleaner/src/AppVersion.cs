/*
 * Computes the version string once, on first use of the class, preferring the informational
 * version, then the assembly version, then "1.0.0".
 */
using System.Reflection;

namespace MusicCleaner;

internal static class AppVersion
{
    public static string DisplayVersion { get; } = ResolveDisplayVersion();

    private static string ResolveDisplayVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?
            .Trim();

        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational;
        }

        return assembly.GetName().Version?.ToString() ?? "1.0.0";
    }
}
