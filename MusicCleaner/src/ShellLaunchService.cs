using System.Diagnostics;

namespace MusicCleaner;

/// <summary>
/// Hands web pages, folders and file locations to the Windows shell. Failures are thrown to the
/// caller, which shows its own message.
/// </summary>
internal sealed class ShellLaunchService
{
    public void OpenExternalUrl(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public void OpenFolder(string folderPath)
    {
        Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Opens the file's folder in Explorer with the file selected.
    /// </summary>
    public void OpenFileLocation(string filePath)
    {
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
    }
}
