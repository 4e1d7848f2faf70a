/*
 * Runs the exporter end to end against an IMAP server on this machine and checks the results with
 * MailKit's own client. Each test writes message files with a subject unique to that test, starts
 * the exporter, and waits for its progress events. The ProgressChanged handler collects events
 * under a lock and pulses the monitor that WaitForEnd waits on. Counting by subject keeps results
 * from other runs in the shared INBOX out of the assertions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using DirectoryTools;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MBOXtractor.Compressors;
using Xunit;

namespace MailImporter.Tests
{
    /// <summary>
    /// Uploads to the stand-in IMAP server that stubs/imap-server.sh runs on this machine.
    /// </summary>
    public class UploadTests : IDisposable
    {
        private const string UserName = "importer";
        private const string Password = "importer-secret";
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// A GUID in "N" form has 32 hex digits, so each subject search matches only this test's
        /// messages.
        /// </summary>
        private readonly string subject = Guid.NewGuid().ToString("N");
        private readonly MailExporter exporter = new MailExporter();
        private readonly List<ProgressChangedEventArgs> progress = new List<ProgressChangedEventArgs>();

        public UploadTests()
        {
            Directory.CreateDirectory(dir);
            exporter.OptiPng = new OptiPng();
            exporter.PngOut = new PngOut();
            exporter.DeflOpt = new DeflOpt();
            exporter.strMailUserName = UserName;
            exporter.strMailPassword = Password;
            // Single files go to INBOX itself, and queued folders become subfolders beneath it.
            exporter.OutputDir = "INBOX";
            exporter.ProgressChanged += (sender, e) =>
            {
                // Events come from worker threads; the lock protects the list and PulseAll wakes
                // WaitForEnd.
                lock (progress)
                {
                    progress.Add(e);
                    Monitor.PulseAll(progress);
                }
            };
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string WriteMessage(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Headers end in CRLF, and the empty line separates them from the body.
            File.WriteAllText(path, "From: Sender <sender@example.org>\r\nTo: importer@example.org\r\n" +
                "Subject: " + subject + "\r\nDate: Fri, 5 Mar 2021 09:05:00 +0000\r\n\r\nHello.\r\n");
            return path;
        }

        private static string Status(int percent, int processed, int total)
        {
            // Builds the expected status text from the same pieces: Status(50, 1, 2) joins "50",
            // keys 6572 and 6569, "1", key 6202, "2" and key 5948.
            return percent + ResourceStrings.Get(6572) + ResourceStrings.Get(6569) + processed +
                ResourceStrings.Get(6202) + total + ResourceStrings.Get(5948);
        }

        /// <summary>
        /// Waits for the 100% event of the path that a sequential run sends last.
        /// </summary>
        private List<ProgressChangedEventArgs> WaitForEnd(string lastPath)
        {
            lock (progress)
            {
                // The condition is checked in a loop, so events that arrive before the wait, or
                // between wakeups, are still found.
                while (!progress.Exists(e => e.ProgressPercentage == 100 &&
                    ((CompressionProgress)e.UserState).FileName == lastPath))
                {
                    // Monitor.Wait releases the lock while waiting and returns false after 60
                    // seconds, so the test fails instead of hanging.
                    Assert.True(Monitor.Wait(progress, TimeSpan.FromSeconds(60)), "no 100% event");
                }

                // A copy, so events arriving later cannot change what the assertions see.
                return new List<ProgressChangedEventArgs>(progress);
            }
        }

        private int CountOnServer(string folderName)
        {
            using (var client = new ImapClient())
            {
                // Port 993 with SSL, the standard IMAPS port; the host comes from key 4123.
                client.Connect(ResourceStrings.Get(4123), 993, true);
                client.Authenticate(UserName, Password);
                var folder = client.GetFolder(folderName);
                folder.Open(FolderAccess.ReadOnly);
                return folder.Search(SearchQuery.SubjectContains(subject)).Count;
            }
        }

        [Fact]
        public void UploadsFilesToTargetAndFoldersToServerFolders()
        {
            var folderName = "f" + Path.GetRandomFileName().Replace(".", "");
            var folder = Path.Combine(dir, folderName);
            var messageName = ResourceStrings.Get(5914) + ResourceStrings.Get(6558);
            WriteMessage(Path.Combine(folder, messageName));
            WriteMessage(Path.Combine(folder, "sub", messageName));
            var single = WriteMessage(Path.Combine(dir, "single" + ResourceStrings.Get(1246)));
            // The folder is queued before the single file, so the single file's 100% event marks
            // the end.
            exporter.AddPaths(new[] { folder, single });

            exporter.Start();
            var events = WaitForEnd(single);

            var separator = ResourceStrings.Get(6202);
            Assert.Equal(1, CountOnServer("INBOX"));
            Assert.Equal(1, CountOnServer("INBOX" + separator + folderName));
            // The subfolder on disk is expected to appear one level further down on the server.
            Assert.Equal(1, CountOnServer("INBOX" + separator + folderName + separator + "sub"));
            var folderTexts = events.FindAll(e => ((CompressionProgress)e.UserState).FileName == folder)
                .ConvertAll(e => ((CompressionProgress)e.UserState).Status);
            // Two messages give 50% after 1 of 2, then the 100% text twice.
            Assert.Equal(new[] { Status(50, 1, 2), Status(100, 2, 2), Status(100, 2, 2) }, folderTexts);
            var singleEvent = events.FindLast(e => ((CompressionProgress)e.UserState).FileName == single);
            Assert.Equal(Status(100, 1, 1), ((CompressionProgress)singleEvent.UserState).Status);
        }

        [Fact]
        public void StopRequestedSendsNoMessageOfAFolder()
        {
            var folderName = "s" + Path.GetRandomFileName().Replace(".", "");
            var folder = Path.Combine(dir, folderName);
            WriteMessage(Path.Combine(folder, ResourceStrings.Get(5914) + ResourceStrings.Get(6558)));
            exporter.AddPaths(new[] { folder });
            // Set before Start, so the test expects the folder's message to be skipped.
            exporter.StopRequested = true;

            exporter.Start();
            // The folder still reports 100% even though nothing is sent.
            WaitForEnd(folder);

            Assert.Equal(0, CountOnServer("INBOX" + ResourceStrings.Get(6202) + folderName));
        }

        [Fact]
        public void AFailedUploadRaisesFileFailed()
        {
            var folder = Path.Combine(dir, "box");
            WriteMessage(Path.Combine(folder, ResourceStrings.Get(5914) + ResourceStrings.Get(6558)));
            var single = WriteMessage(Path.Combine(dir, "single" + ResourceStrings.Get(1246)));
            var failed = new List<string>();
            var bothFailed = new ManualResetEventSlim();
            // With the wrong password the login fails, so both queued items are expected to fail,
            // in queue order.
            exporter.strMailPassword = "wrong-password";
            exporter.FileFailed += (sender, e) =>
            {
                failed.Add(e.FileName);
                if (failed.Count == 2)
                {
                    bothFailed.Set();
                }
            };
            exporter.AddPaths(new[] { folder, single });

            exporter.Start();

            Assert.True(bothFailed.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(new[] { folder, single }, failed);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelExportAbortsARun(bool useThreads)
        {
            var aborted = new ManualResetEventSlim();
            exporter.UseThreads = useThreads;
            // Queues the test's temp folder itself.
            exporter.AddPaths(new[] { dir });
            // The run is cancelled as soon as Started fires; the theory checks this with threads
            // on and with threads off.
            exporter.Started += (sender, e) => exporter.CancelExport();
            exporter.Aborted += (sender, e) => aborted.Set();

            exporter.Start();

            Assert.True(aborted.Wait(TimeSpan.FromSeconds(30)));
        }
    }
}
