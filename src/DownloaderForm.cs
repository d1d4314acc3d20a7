/*
 * Shows a small progress window that, once visible, downloads URL1 into TargetPath, retries with
 * URL2 if that throws, and then closes itself. Data is streamed in 80 KB chunks, and the bar shows
 * a percentage whenever the server sends a length. Set the three properties before showing the
 * form, because the Shown handler reads them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BriveNix
{
    public class DownloaderForm : Form
    {
        private readonly ProgressBar progressBar = new ProgressBar() { Dock = DockStyle.Fill };

        public string URL1 { get; set; } = "";
        public string URL2 { get; set; } = "";
        public string TargetPath { get; set; } = "";

        public DownloaderForm()
        {
            Text = "Downloading update";
            ClientSize = new System.Drawing.Size(300, 30);
            Controls.Add(progressBar);
            // An exception from the URL2 attempt goes to the outer catch, so DialogResult is set
            // to OK only after one of the two downloads finishes.
            Shown += async (sender, e) =>
            {
                try
                {
                    try
                    {
                        await Download(URL1);
                    }
                    catch
                    {
                        await Download(URL2);
                    }
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error 151");
                }
                Close();
            };
        }

        private async Task Download(string url)
        {
            using var client = new HttpClient();
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? 0;
            using var source = await response.Content.ReadAsStreamAsync();
            // File.Create truncates the file, so the URL2 attempt overwrites whatever the failed
            // URL1 attempt wrote.
            using var target = File.Create(TargetPath);
            byte[] buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await target.WriteAsync(buffer, 0, read);
                if (total > 0)
                {
                    // Bytes written as a percentage: 40960 of 81920 gives 50. With no
                    // Content-Length, total is 0 and the bar stays at 0.
                    progressBar.Value = (int)(target.Length * 100 / total);
                }
            }
        }
    }
}
