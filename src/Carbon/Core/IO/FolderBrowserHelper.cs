using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Carbon.Core.IO
{
    /// <summary>
    /// Shows a folder in the desktop's file browser.
    /// </summary>
    public static class FolderBrowserHelper
    {
        /// <summary>
        /// Opens the folder with the platform's opener (explorer, open or xdg-open). Where there is
        /// no file browser (no opener, or on Linux no graphical session) nothing happens, and the
        /// caller goes on.
        /// </summary>
        public static void OpenFolder(string path)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
                && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
            {
                return;
            }

            string opener = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "explorer"
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "open"
                : "xdg-open";
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(opener);
                startInfo.ArgumentList.Add(path);
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process process = Process.Start(startInfo))
                {
                }
            }
            catch (Exception)
            {
                // No opener on this machine.
            }
        }
    }
}
