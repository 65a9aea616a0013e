/*
 * Updates a local program named by CCPROCESS. On a worker thread it reads the latest version
 * string from a server and appends it to downloadurl to form the zip address. It then kills
 * running processes of that name and downloads the zip next to the executable. When the download
 * finishes, DownloadCompleted extracts every entry into the base directory, shows progress in the
 * window, deletes the zip, starts the program and closes the window. Every UI change goes through
 * Dispatcher.Invoke because the work runs off the UI thread, and UpdateFailed only writes a
 * message, leaving the window open.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ccupdater
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// app_update appends the trimmed version and ".zip", so a response of "1.2\n" gives
        /// ".../download/1.2.zip".
        /// </summary>
        String downloadurl = "http://updates.example/app/assets/download/";
        const String CCPROCESS = "cc2";
        /// <summary>
        /// This path is both the download target and the extraction source, and it is deleted after
        /// extraction.
        /// </summary>
        readonly String ZipPath = AppDomain.CurrentDomain.BaseDirectory + "\\Release.zip";

        public MainWindow()
        {
            InitializeComponent();
        }

        private void app_update()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    var version = wc.DownloadString("http://updates.example/app/latest_version.txt");
                    downloadurl = downloadurl + version.Trim() + ".zip";
                }
            }
            catch (WebException ex)
            {
                UpdateFailed(ex.Message);
                return;
            }

            // Running copies are killed before the download so their files can be overwritten
            // during extraction; a process that cannot be killed is skipped.
            Process[] processes = Process.GetProcessesByName(CCPROCESS);
            foreach(Process p in processes)
            {
                try
                {
                    p.Kill();
                }
                catch(Exception)
                {

                }
            }

            using (WebClient webClient = new WebClient())
            {
                webClient.DownloadProgressChanged += UpdateProgress;
                webClient.DownloadFileCompleted += DownloadCompleted;

                // This call returns at once; the update continues in DownloadCompleted, and
                // UpdateProgress is called as bytes arrive.
                webClient.DownloadFileAsync(new Uri(downloadurl), ZipPath);

            }
        }

        private void UpdateProgress(object sender , DownloadProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                progressbar_install.Value = e.ProgressPercentage;
            });
        }

        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download stops here; on cancel, Error may be null, so the
            // reason shown may be null.
            if (e.Error != null || e.Cancelled)
            {
                UpdateFailed(e.Error?.Message);
                return;
            }
            this.Dispatcher.Invoke(() =>
            {
                progressbar_install.Value = 0;
                textblock_status.Text = "압축을 해제합니다.";
            });
            string extractPath = AppDomain.CurrentDomain.BaseDirectory;
            

            using (ZipArchive archive = ZipFile.OpenRead(ZipPath))
            {
                int sum = 1;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // GetFullPath resolves any ".." in the entry name, so the check below compares
                    // against the real target.
                    string destinationPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(extractPath, entry.FullName));
                    string dirPath = System.IO.Path.GetDirectoryName(destinationPath);

                    // An entry that resolves outside the base directory aborts the whole
                    // extraction; entries already written stay on disk and the zip is not deleted.
                    if (!destinationPath.StartsWith(extractPath, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateFailed(entry.FullName);
                        return;
                    }

                    if(!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }

                    string filename = System.IO.Path.GetFileName(destinationPath);
                    // For a directory entry ending in a separator, GetFileName returns an empty
                    // string, so only the folder is created.
                    if (!String.IsNullOrEmpty(filename))
                    {
                        entry.ExtractToFile(destinationPath, true);
                    }

                    this.Dispatcher.Invoke(() =>
                    {
                        // This is the percent of entries handled so far; for example, entry 3 of
                        // 12 gives 25.
                        progressbar_install.Value = (double)sum / archive.Entries.Count * 100;
                        textblock_status.Text = String.Format("압축을 해제합니다.\n ( {0} / {1})", sum, archive.Entries.Count);
                    });
                    sum++;
                    Thread.Sleep(10);

                }
            }

            Thread.Sleep(1000);
            // The zip is removed before the updated executable is launched from the base
            // directory.
            File.Delete(ZipPath);
            Process.Start(System.IO.Path.Combine(extractPath, CCPROCESS + ".exe"));

            this.Dispatcher.Invoke(() =>
            {
                this.Close();
            });
        }

        private void UpdateFailed(String reason)
        {
            this.Dispatcher.Invoke(() =>
            {
                textblock_status.Text = "업데이트에 실패했습니다.\n" + reason;
            });
        }

        private void application_loaded(object sender, RoutedEventArgs e)
        {
            // A separate thread keeps the synchronous version fetch and the process kills off the
            // UI thread.
            Thread thread = new Thread(app_update);
            thread.Start();
        }
    }
}
