/*
 * Integration tests for Updater that write the installed version under HKEY_LOCAL_MACHINE and
 * serve replies from local listeners. Each test passes the port-1 URL, where nothing listens, as
 * the first address, so only the second address can succeed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using LordaBex;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        const string Key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Garmefen";
        const string Closed = "http://127.0.0.1:1/";

        static void SetInstalled(string version)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("DisplayVersion", version);
            }
        }

        static string Serve(byte[] body)
        {
            // Binding port 0 lets the OS pick a free port, and stopping the listener frees that
            // port for HttpListener.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Answers every request with the same body for as long as the process runs.
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return url;
        }

        /// <summary>
        /// The first case expects 1.10.0 to count as newer than 1.9.0, so versions must compare as
        /// numbers, not text. The second case expects null when the server's version is older.
        /// </summary>
        [Theory]
        [InlineData("1.9.0", "1.10.0", "1.10.0")]
        [InlineData("1.10.0", "1.9.0", null)]
        public async Task CheckReturnsNewerServerVersionThroughFallback(string installed, string server, string? expected)
        {
            SetInstalled(installed);
            string url = Serve(System.Text.Encoding.ASCII.GetBytes(server + "\n"));
            Assert.Equal(expected, await Updater.Check(Closed, url));
        }

        [Fact]
        public void InstallUpdateDownloadsRunsAndDeletesSetup()
        {
            SetInstalled("0.9.0");
            string url = Serve(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe")));
            Assert.True(Updater.InstallUpdate(Closed, url));
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(Key))
            {
                // The served Setup.exe writes DisplayVersion itself, so 1.0.0 replacing 0.9.0
                // shows that the downloaded installer ran.
                Assert.Equal("1.0.0", key?.GetValue("DisplayVersion"));
            }
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "D35644.exe")));
        }

        [Fact]
        public void InstallUpdateDoesNotRunStaleSetupWhenDownloadIsCancelled()
        {
            SetInstalled("0.9.0");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"), Path.Combine(Path.GetTempPath(), "D35644.exe"), true);
            // The OS accepts connections into this listener's backlog, but nothing ever answers
            // them, so the download stalls until the form closes.
            var stalled = new TcpListener(IPAddress.Loopback, 0);
            stalled.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)stalled.LocalEndpoint).Port}/";
            // Waits for the first visible form and closes it on its own UI thread through
            // BeginInvoke, as a user cancelling would.
            Task.Run(async () =>
            {
                Form? form;
                while ((form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible)) == null)
                {
                    await Task.Delay(100);
                }
                form.BeginInvoke(new Action(form.Close));
            });
            Assert.False(Updater.InstallUpdate(url, url));
            // Keeps the stalled listener reachable until InstallUpdate has returned.
            GC.KeepAlive(stalled);
        }
    }
}
