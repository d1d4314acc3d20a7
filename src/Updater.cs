/*
 * Checks whether a newer version is available and installs it. Check reads the installed version
 * from the 32-bit uninstall entry under HKLM, fetches a version string from the first URL or,
 * failing that, the second, and returns the server version only when it parses as greater.
 * InstallUpdate shows a modal download dialog that targets a fixed temp path, waits for its
 * Closing handler to set the shared flag, runs the downloaded setup elevated through the "runas"
 * verb, and deletes the file afterwards. Failures are shown in message boxes and returned as null
 * or false instead of thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using BriveNix;

namespace LordaBex
{
    static class Updater
    {
        /// <summary>
        /// Set by the Closing handler; InstallUpdate resets it before each download so a value left
        /// from an earlier run cannot end the wait early.
        /// </summary>
        public static bool _isDownloaderClosed = false;

        public static async Task<string?> Check(string url1, string url2)
        {
            string? localVersion = GetInstalledVersion();
            // With no installed version (missing key or value, or a registry error), nothing is
            // compared and null is returned.
            if (localVersion is not null)
            {
                string? serverVersion = await GetServerVersion(url1, url2);
                // A response that is empty or only whitespace ends up empty after Trim and is
                // treated like a failed fetch.
                if (!string.IsNullOrEmpty(serverVersion))
                {
                    // Versions compare by component, so local "1.2.0" and server "1.10.0" give an
                    // update because 10 > 2; an equal or older server version returns null.
                    if (IsUpdateRequired(localVersion, serverVersion))
                    {
                        return serverVersion;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    MessageBox.Show("Unable to check version on server.", "Error 148");
                    return null;
                }
            }
            return null;
        }

        static string? GetInstalledVersion()
        {
            try
            {
                string registryKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Garmefen";
                using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(registryKey))
                {
                    if (key != null)
                    {
                        object? value = key.GetValue("DisplayVersion");
                        if (value != null)
                            return value.ToString();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error 146");
                return null;
            }
        }

        static async Task<string?> GetServerVersion(string url1, string url2)
        {
            try
            {
                using var client = new HttpClient();
                // Trim removes surrounding whitespace such as a trailing newline, so the text can
                // parse as a Version.
                return (await client.GetStringAsync(url1)).Trim();
            }
            catch
            {
                // Any exception from the first URL, including a non-success status, falls through
                // to the second; only the second URL's error is shown.
                try
                {
                    using var client = new HttpClient();
                    return (await client.GetStringAsync(url2)).Trim();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error 147");
                    return null;
                }
            }
        }

        static bool IsUpdateRequired(string localVersion, string serverVersion)
        {
            try
            {
                // The Version constructor throws on text such as "1" or "v1.2", so malformed
                // versions show an error and never trigger an update.
                Version local = new Version(localVersion);
                Version server = new Version(serverVersion);
                return server > local;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error 152");
                return false;
            }
        }

        public static bool InstallUpdate(string url1, string url2)
        {
            _isDownloaderClosed = false;
            string setupPath = Path.Combine(Path.GetTempPath(), "D35644.exe");

            var downloadResult = DownloadUpdate(url1, url2, setupPath);

            // Polls every 100 ms on the calling thread until the flag is set, and only when the
            // download reported success.
            while (downloadResult && !_isDownloaderClosed)
            {
                Thread.Sleep(100);
            }

            if (downloadResult)
            {
                try
                {
                    Process process = new Process()
                    {
                        StartInfo =
                        {
                            FileName = setupPath,
                            Verb = "runas",
                            UseShellExecute = true
                        }
                    };
                    process.Start();
                    // The setup file is deleted only after the process exits, since it cannot be
                    // removed while running.
                    process.WaitForExit();

                    File.Delete(setupPath);

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error 150");
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        static bool DownloadUpdate(string url1, string url2, string setupPath)
        {
            try
            {
                DownloaderForm downloader = new DownloaderForm()
                {
                    URL1 = url1,
                    URL2 = url2,
                    TargetPath = setupPath
                };
                downloader.Closing += DownloaderForm_Closing;
                downloader.ShowDialog();
                // Success rests only on the dialog result being OK; any other close returns false
                // and skips installation.
                return downloader.DialogResult == DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error 149");
                return false;
            }
        }

        private static void DownloaderForm_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            _isDownloaderClosed = true;
        }
    }
}
