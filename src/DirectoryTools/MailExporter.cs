/*
 * Queues local mail files and folders, then uploads their messages to an IMAP mailbox on a
 * background task and reports through events. AddPaths filters paths into a unique queue. Start
 * applies the mail library license, creates a cancellation source and runs RunExport, which walks
 * the queue one path at a time or in parallel and hands each path to ExportPath. ExportPath opens
 * its own IMAP connection per path, mirrors a directory's tree as nested server folders under
 * OutputDir and appends each message under 25 MiB, emitting ProgressChanged as it goes. RunExport
 * ends with OnCompleted, which shows result dialogs, may start an external process with the output
 * path, and raises Completed; the event fields are shared across threads and updated by lock-free
 * accessors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MBOXtractor;
using MBOXtractor.Compressors;

namespace DirectoryTools
{
    /// <summary>
    /// Each Start call replaces cancellationSource, so CancelExport only reaches the latest run.
    /// </summary>
    internal class MailExporter
    {
        /// <summary>
        /// Shows message boxes with a temporary top-most owner form so they appear above other
        /// windows; OnCompleted uses it from the export task.
        /// </summary>
        public static class MessageDialog
        {
            /// <summary>
            /// Defaults to an empty caption and an OK button.
            /// </summary>
            public static System.Windows.Forms.DialogResult Show(string text)
            {
                return Show(text, String.Empty,
                    System.Windows.Forms.MessageBoxButtons.OK);
            }

            /// <summary>
            /// Defaults to an OK button.
            /// </summary>
            public static System.Windows.Forms.DialogResult Show(string text,
                string caption)
            {
                return Show(text, caption,
                    System.Windows.Forms.MessageBoxButtons.OK);
            }

            public static System.Windows.Forms.DialogResult Show(string text,
                string caption,
                System.Windows.Forms.MessageBoxButtons buttons)
            {
                // A 1x1 form is created for each call and disposed after the box closes, so it
                // serves only as the box's owner.
                var owner =
                    new System.Windows.Forms.Form();
                owner.Size = new System.Drawing.Size(1, 1);
                owner.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                System.Drawing.Rectangle screen =
                    System.Windows.Forms.SystemInformation.VirtualScreen;
                owner.Location = new System.Drawing.Point(screen.Bottom + 10, screen.Right + 10);
                owner.Show();
                owner.Focus();
                owner.BringToFront();
                // TopMost is set after the form is shown, so the owner, and the modal box parented
                // to it, stay above other windows.
                owner.TopMost = true;
                System.Windows.Forms.DialogResult result =
                    System.Windows.Forms.MessageBox.Show(owner, text, caption,
                        buttons);
                owner.Dispose();
                return result;
            }
        }

        /// <summary>
        /// When set, AddPaths stops queueing after 10 files, ExportPath stops a folder at its 11th
        /// message, and OnCompleted shows an extra notice.
        /// </summary>
        public bool LimitResults;
        /// <summary>
        /// Selects the BuildFileName layout; values 0 to 10 are handled, and any other value yields
        /// an empty name.
        /// </summary>
        public int FileNameFormat;
        /// <summary>
        /// Caption for the dialogs shown by OnCompleted, ValidateOutput and RunExport's error
        /// report.
        /// </summary>
        public string DefaultText;
        public string ReadMeText;
        /// <summary>
        /// Polled by ExportPath before each directory message and read by OnCompleted to pick its
        /// message; setting it does not cancel the token.
        /// </summary>
        public bool StopRequested;
        /// <summary>
        /// Filled by the static constructor with a single extension, the same resource ExportPath
        /// uses to find message files.
        /// </summary>
        public static readonly string[] ExtensionList;
        /// <summary>
        /// Created fresh by each Start; CancelExport cancels only the latest one.
        /// </summary>
        private CancellationTokenSource cancellationSource;
        /// <summary>
        /// Rebuilt by InitCompressors at the start of each run.
        /// </summary>
        private List<Compressor> compressors;
        /// <summary>
        /// Backing delegates for the events below, changed only through their lock-free accessors
        /// and raised by the On* helpers.
        /// </summary>
        private FolderEventHandler fileAdded;
        private FolderEventHandler fileSkipped;
        private FileSizeChangedEventHandler fileSizeChanged;
        private FolderEventHandler fileFailed;
        private FolderEventHandler fileRemoved;
        private FolderEventHandler fileDeferred;
        private EventHandler aborted;
        private EventHandler directoryFound;
        private EventHandler completed;
        private EventHandler started;
        private ProgressChangedEventHandler progressChanged;
        private bool alwaysToPng;
        private DeflOpt deflOpt;
        private OptiPng optiPng;
        /// <summary>
        /// Credentials passed to every ImapClient that ExportPath opens.
        /// </summary>
        private string mailUserName;
        private string mailPassword;
        /// <summary>
        /// Used both as the IMAP root folder for uploads and as a local directory by
        /// GetOutputDirectory, ValidateOutput and OnCompleted.
        /// </summary>
        private string outputDir;
        private bool overwriteFiles;
        private PngOut pngOut;
        private bool useThreads;

        static MailExporter()
        {
            string[] extensions =
            {
                ResourceStrings.Get(
                    6558)
            };
            ExtensionList = extensions;
        }

        /// <summary>
        /// Queue of files and directories, filled by AddPaths and shrunk only by RemoveFile and
        /// ClearFiles; RunExport enumerates it without removing entries.
        /// </summary>
        private UniqueList<string> files = new UniqueList<string>();

        public MailExporter()
        {
        }

        public bool AlwaysToPng
        {
            get => alwaysToPng;
            set => alwaysToPng = value;
        }

        public DeflOpt DeflOpt
        {
            get => deflOpt;
            set => deflOpt = value;
        }

        /// <summary>
        /// Counts queued paths, with each directory counted as a single entry.
        /// </summary>
        public int QueuedCount => files.Count;

        public OptiPng OptiPng
        {
            get => optiPng;
            set => optiPng = value;
        }

        public string strMailUserName
        {
            get => mailUserName;
            set => mailUserName = value;
        }

        public string strMailPassword
        {
            get => mailPassword;
            set => mailPassword = value;
        }

        public string OutputDir
        {
            get => outputDir;
            set => outputDir = value;
        }

        public bool OverwriteFiles
        {
            get => overwriteFiles;
            set => overwriteFiles = value;
        }

        public PngOut PngOut
        {
            get => pngOut;
            set => pngOut = value;
        }

        public bool UseThreads
        {
            get => useThreads;
            set => useThreads = value;
        }

        /// <summary>
        /// Queues each existing directory unconditionally and each other path only if it passes the
        /// suffix filter, raising FileAdded for each entry it queues.
        /// </summary>
        public void AddPaths(string[] paths)
        {
            var added = 0;
            for (var index = 0; index < paths.Length; index++)
            {
                var path = paths[index];
                // Anything that is not an existing directory, including a missing one, goes
                // through the file filter.
                if (!Directory.Exists(path))
                {
                    var extension = Path.GetExtension(path).ToLower();
                    // A path is kept when it ends with the resource 6530 suffix, or when it ends
                    // with the resource 1246 suffix and is not yet queued; matching ignores case
                    // through ToLower. Every other path is skipped silently.
                    if (files.Contains(path) ||
                        !path.ToLower().EndsWith(ResourceStrings.Get(1246)))
                    {
                        if (!(path.ToLower().EndsWith(ResourceStrings.Get(6530))))
                        {
                            continue;
                        }
                    }

                    // added counts only this call, so at most 10 files are queued per call;
                    // returning here also drops any later directories in the array.
                    if (LimitResults && added >= 10)
                    {
                        return;
                    }

                    // Separately, once the whole queue holds 10 entries, directories included, the
                    // rest of the array is skipped. Example: with 7 already queued, a call with 5
                    // files adds 3.
                    if (LimitResults && files != null)
                    {
                        try
                        {
                            if (files.Count >= 10)
                            {
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    added++;
                    files.Add(path);
                    OnFileAdded(path);
                }
                else
                {
                    // Directories bypass the filter and both LimitResults caps; DirectoryFound
                    // fires before the path is queued.
                    directoryFound?.Invoke(this, new EventArgs());
                    files.Add(path);
                    OnFileAdded(path);
                }
            }
        }

        /// <summary>
        /// Requires Start to have run, because Start creates cancellationSource. Cancelling stops
        /// RunExport at its next path check and ExportPath at its next directory message.
        /// </summary>
        public void CancelExport()
        {
            cancellationSource.Cancel();
        }

        /// <summary>
        /// Builds a base name from a message's subject, sender and date parts in the layout chosen
        /// by FileNameFormat. Each part that cannot be read stays empty, so a message without a
        /// subject still gets a name from the other parts.
        /// </summary>
        private string BuildFileName(Aspose.Email.MailMessage message,
            int index, string defaultName)
        {
            var fileName = string.Empty;
            var subject = string.Empty;
            var sender = string.Empty;
            var day = string.Empty;
            var month = string.Empty;
            var year = string.Empty;
            var hour = string.Empty;
            var minute = string.Empty;
            var second = string.Empty;

            #region subject

            // A null subject throws into the empty catch and leaves subject empty.
            try
            {
                if (message.Subject.Length > 0)
                {
                    subject = message.Subject;
                    subject.Trim();
                    // Characters that Windows file names do not allow, plus tab and newline,
                    // become underscores.
                    subject = subject.Replace(':', '_');
                    subject = subject.Replace('*', '_');
                    subject = subject.Replace('?', '_');
                    subject = subject.Replace('>', '_');
                    subject = subject.Replace('<', '_');
                    subject = subject.Replace('|', '_');
                    subject = subject.Replace('"', '_');
                    subject = subject.Replace('\\', '_');
                    subject = subject.Replace('/', '_');
                    subject = subject.Replace('\t', '_');
                    subject = subject.Replace('\n', '_');
                }
            }
            catch
            {
            }

            #endregion

            #region From

            try
            {
                // The sender's string form gets the same replacement; a null From leaves sender
                // empty.
                if (message.From.ToString().Length > 0)
                {
                    sender = message.From.ToString();
                    sender = sender.Replace(':', '_');
                    sender = sender.Replace('*', '_');
                    sender = sender.Replace('?', '_');
                    sender = sender.Replace('>', '_');
                    sender = sender.Replace('<', '_');
                    sender = sender.Replace('|', '_');
                    sender = sender.Replace('"', '_');
                    sender = sender.Replace('\\', '_');
                    sender = sender.Replace('/', '_');
                    sender = sender.Replace('\t', '_');
                    sender = sender.Replace('\n', '_');
                }
            }
            catch
            {
            }

            #endregion

            try
            {
                // Date parts are plain unpadded numbers, so 5 March gives day "5" and month "3".
                day = message.Date.Day.ToString();
                month = message.Date.Month.ToString();
                year = message.Date.Year.ToString();
                hour = message.Date.Hour.ToString();
                minute = message.Date.Minute.ToString();
                second = message.Date.Second.ToString();
            }
            catch
            {
            }

            // Separators come from resources 6552, 2345 and 6555. Format 1 appends the index to a
            // fixed prefix, so index 7 gives that prefix plus "7".
            if (FileNameFormat == 0)
            {
                fileName = defaultName;
            }
            else if (FileNameFormat == 1)
            {
                fileName = ResourceStrings.Get(6539) +
                    index;
            }
            else if (FileNameFormat == 2)
            {
                fileName = subject + ResourceStrings.Get(6552) + day + ResourceStrings.Get(2345) + month + ResourceStrings.Get(2345) + year;
            }
            else if (FileNameFormat == 3)
            {
                fileName = sender + ResourceStrings.Get(6552) + subject + ResourceStrings.Get(6552) + year + ResourceStrings.Get(2345) + month + ResourceStrings.Get(2345) + day;
            }
            else if (FileNameFormat == 4)
            {
                fileName = sender + ResourceStrings.Get(6552) + subject + ResourceStrings.Get(6552) + day + ResourceStrings.Get(2345) + month + ResourceStrings.Get(2345) + year;
            }
            else if (FileNameFormat == 5)
            {
                fileName = day + ResourceStrings.Get(2345) + month + ResourceStrings.Get(2345) + year + ResourceStrings.Get(6552) + sender + ResourceStrings.Get(6552) + subject;
            }
            else if (FileNameFormat == 6)
            {
                fileName = year + ResourceStrings.Get(2345) + month + ResourceStrings.Get(2345) + day + ResourceStrings.Get(6555) + hour + ResourceStrings.Get(6552) + minute + ResourceStrings.Get(6552) + second + ResourceStrings.Get(6552) + sender + ResourceStrings.Get(6552) + subject;
            }
            else if (FileNameFormat == 7)
            {
                // Hour and minute are appended with nothing between them, so 9:05 yields "95" and
                // 19:05 yields "195".
                fileName = year + ResourceStrings.Get(2345) + month + ResourceStrings.Get(2345) + day + ResourceStrings.Get(2345) + hour + minute;
            }
            else if (FileNameFormat == 8)
            {
                fileName = sender + ResourceStrings.Get(6552) + year + ResourceStrings.Get(2345) + month + ResourceStrings.Get(2345) + day + ResourceStrings.Get(2345) + hour + minute;
            }
            else if (FileNameFormat == 9)
            {
                fileName = month + ResourceStrings.Get(2345) + day + ResourceStrings.Get(2345) + year + ResourceStrings.Get(6552) + subject + ResourceStrings.Get(6552) + sender;
            }
            else if (FileNameFormat == 10)
            {
                fileName = year + ResourceStrings.Get(2345) + month + ResourceStrings.Get(2345) + day + ResourceStrings.Get(6552) + sender + ResourceStrings.Get(6552) + subject;
            }

            // Any FileNameFormat outside 0 to 10 leaves the initial empty string.
            return fileName;
        }

        /// <summary>
        /// Imports one queued path and always ends with a progress event at 100. A directory is
        /// scanned recursively, its tree is recreated under OutputDir on the server, and each
        /// message file is appended to its matching folder. A single file is appended to
        /// targetFolder. The method returns false when an append fails or an exception escapes the
        /// outer try, for example when File.GetAttributes fails on a path that no longer exists.
        /// Failures on folders are swallowed and never change the result.
        /// </summary>
        private bool ExportPath(string targetFolder,
            string path, CancellationToken token)
        {
            // total starts at 1 so that a single file reports 1 of 1; the directory branch
            // replaces it with the file count.
            var succeeded = true;
            var total = 1;
            var processed = 0;
            try
            {
                // Throws for a missing path, which the outer catch turns into a false result.
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    // Each ExportPath call opens its own client to the host from resource 4123 on
                    // port 993, so parallel runs use one client per path.
                    var client =
                        new Aspose.Email.Clients.Imap.ImapClient(
                            ResourceStrings.Get(4123), 993, strMailUserName,
                            strMailPassword);
                    var baseName = string.Empty;
                    var separatorIndex = path.LastIndexOf(Path.DirectorySeparatorChar);
                    if (separatorIndex != -1)
                    {
                        baseName = path.Substring(separatorIndex + 1);
                        separatorIndex = baseName.LastIndexOf('.');
                        if (separatorIndex != -1)
                        {
                            baseName = baseName.Substring(0, separatorIndex);
                        }
                    }

                    // rootLength lets each found file's path be cut down to the part below the
                    // queued directory.
                    var rootLength = path.Length;
                    var rootPath = path;
                    var countInFolder = 0;
                    var lastFolder = string.Empty;
                    var extension = ResourceStrings.Get(6558);
                    // The search pattern is a prefix resource plus the extension from
                    // ExtensionList, applied through all subdirectories.
                    var messageFiles = Directory.GetFiles(path,
                        ResourceStrings.Get(5914) + extension,
                        SearchOption.AllDirectories);
                    // With no matching files, total becomes 0 and the final progress event carries
                    // an empty status.
                    total = messageFiles.Length;
                    for (var fileIndex = 0; fileIndex < messageFiles.Length; fileIndex++)
                    {
                        try
                        {
                            // folder is rebuilt from OutputDir for every file, so ExistFolder is
                            // queried again for each level of each message.
                            var folder = OutputDir;
                            var rootName = string.Empty;
                            var slashIndex = rootPath.LastIndexOf(Path.DirectorySeparatorChar);
                            if (slashIndex != -1)
                            {
                                rootName = rootPath.Substring(slashIndex + 1);
                                try
                                {
                                    // The queued directory's own name becomes the first level
                                    // under OutputDir; creation errors are swallowed and the
                                    // append still targets the folder.
                                    folder = folder + ResourceStrings.Get(6202) + rootName;
                                    if (!client.ExistFolder(folder))
                                    {
                                        client.CreateFolder(folder);
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // Example: queued C:\mail\Inbox and file C:\mail\Inbox\x\y\m.eml give
                            // "x\y\m.eml", with Inbox already added as the first level.
                            var relativePath = messageFiles[fileIndex].Substring(rootLength + 1);
                            slashIndex = rootPath.LastIndexOf(Path.DirectorySeparatorChar);
                            if (slashIndex != -1)
                            {
                                // Each segment before a separator becomes one nested server
                                // folder, created if absent, and is then cut off the relative
                                // path. For example, "x\y\m.eml" adds "x", then "y", and leaves
                                // "m.eml". The loop condition is re-evaluated against
                                // relativePath, not rootPath.
                                while (slashIndex != -1)
                                {
                                    slashIndex = relativePath.IndexOf(Path.DirectorySeparatorChar);
                                    if (slashIndex == -1)
                                    {
                                        break;
                                    }

                                    var subFolder = relativePath.Substring(0, slashIndex);
                                    folder = folder + ResourceStrings.Get(6202) + subFolder;
                                    try
                                    {
                                        if (!client.ExistFolder(folder))
                                        {
                                            client.CreateFolder(folder);
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    relativePath = relativePath.Remove(0, slashIndex + 1);
                                }
                            }

                            var currentFolder = string.Empty;
                            // countInFolder counts consecutive files that share a parent directory
                            // and resets to 1 when the directory changes. Example: a\1, a\2, b\1
                            // give 1, 2, 1.
                            var lastSlash = messageFiles[fileIndex].LastIndexOf(Path.DirectorySeparatorChar);
                            if (lastSlash != -1)
                            {
                                currentFolder = messageFiles[fileIndex].Substring(0, lastSlash);
                                if (currentFolder == lastFolder || lastFolder.Length == 0)
                                {
                                    countInFolder++;
                                }
                                else
                                {
                                    countInFolder = 1;
                                }

                                lastFolder = currentFolder;
                            }
                            else
                            {
                                // This is reached only for a file path with no separator, where
                                // the loop index stands in for the count.
                                countInFolder = fileIndex;
                            }

                            System.IO.FileInfo fi = new System.IO.FileInfo(messageFiles[fileIndex]);
                            // Files of 25 MiB (26,214,400 bytes) or more are neither loaded nor
                            // appended, yet still count as processed below and do not mark a
                            // failure.
                            if (fi.Length < (25 * 1024 * 1024))
                            {
                                // A load failure jumps to the per-file catch, which skips the
                                // progress update and leaves the result unchanged.
                                var mm = Aspose.Email.MailMessage.Load(messageFiles[fileIndex]);
                                try
                                {
                                    // Body encoding is forced to UTF-8 before upload; a failure to
                                    // set it is ignored.
                                    mm.BodyEncoding = System.Text.Encoding.UTF8;
                                }
                                catch
                                {
                                }

                                try
                                {
                                    // A break here leaves the whole file loop, not just this
                                    // message. Once StopRequested is set or the export is
                                    // cancelled, or a trial run reaches the 11th file in one
                                    // folder, the rest of the tree is skipped.
                                    if (StopRequested || token.IsCancellationRequested)
                                    {
                                        break;
                                    }

                                    if (LimitResults && countInFolder > 10)
                                    {
                                        break;
                                    }

                                    try
                                    {
                                        // Only a failed append marks the path as failed; the loop
                                        // goes on with the next file.
                                        client.AppendMessage(folder, mm);
                                    }
                                    catch
                                    {
                                        succeeded = false;
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // Example: the 3rd of 8 files gives 37.5, which is reported as 37
                            // after the int cast.
                            processed++;
                            var percent = 100 * ((processed * 1d) / messageFiles.Length);
                            var status = new StringBuilder()
                                .Append(ResourceStrings.Get(6569)).Append(processed)
                                .Append(ResourceStrings.Get(6202)).Append(messageFiles.Length)
                                .Append(ResourceStrings.Get(5948))
                                .ToString();
                            // The status holds the whole percent, a resource separator, then the
                            // processed-of-total text.
                            status = ((int)percent + ResourceStrings.Get(6572) + status);
                            OnProgressChanged((int)percent,
                                //fileName
                                path,
                                //status
                                status);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        // Disposal errors are ignored so they cannot change the result.
                        client.Dispose();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    var client =
                        new Aspose.Email.Clients.Imap.ImapClient(
                            ResourceStrings.Get(4123), 993, strMailUserName,
                            strMailPassword);
                    var baseName = string.Empty;
                    var separatorIndex = path.LastIndexOf(Path.DirectorySeparatorChar);
                    if (separatorIndex != -1)
                    {
                        baseName = path.Substring(separatorIndex + 1);
                        separatorIndex = baseName.LastIndexOf('.');
                        if (separatorIndex != -1)
                        {
                            baseName = baseName.Substring(0, separatorIndex);
                        }
                    }

                    processed = 0;

                    var fileInfo = new System.IO.FileInfo(path);
                    if (fileInfo.Length < (25 * 1024 * 1024))
                    {
                        var message = Aspose.Email.MailMessage.Load(path);
                        try
                        {
                            message.BodyEncoding = Encoding.UTF8;
                        }
                        catch
                        {
                        }

                        // The converted MAPI message is only tested for null; the original
                        // MailMessage is what gets appended.
                        var mapiMessage =
                            Aspose.Email.Mapi.MapiMessage.FromMailMessage(message, Aspose.Email.Mapi.MapiConversionOptions.UnicodeFormat);
                        if (mapiMessage != null && client != null)
                        {
                            try
                            {
                                // A single file goes straight into targetFolder, which RunExport
                                // passes as OutputDir, with no subfolder for its name.
                                client.AppendMessage(targetFolder, message);
                            }
                            catch
                            {
                                succeeded = false;
                            }

                            processed++;
                            // total is still 1 here, so this always reports 100.
                            var percent = 100 * ((processed * 1d) / total);
                            var status = new StringBuilder()
                                .Append(ResourceStrings.Get(6569)).Append(processed)
                                .Append(ResourceStrings.Get(6202)).Append(total)
                                .Append(ResourceStrings.Get(5948)).ToString();
                            status = ((int)percent + ResourceStrings.Get(6572) + status);
                            OnProgressChanged((int)percent,
                                //fileName
                                path,
                                //status
                                status);
                        }
                    }

                    try
                    {
                        client.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Anything that escapes ends here, such as a failure in File.GetAttributes,
                // Directory.GetFiles or loading a single file.
                succeeded = false;
            }

            var summary = string.Empty;

            // The summary is recomputed from the final counts; for a directory stopped early it
            // shows the partial count while the percent argument is 100.
            if (total > 0)
            {
                var percent = 100 * ((processed * 1d) / total);
                var status = new StringBuilder()
                    .Append(ResourceStrings.Get(6569)).Append(processed)
                    .Append(ResourceStrings.Get(6202)).Append(total)
                    .Append(ResourceStrings.Get(5948)).ToString();
                summary = ((int)percent + ResourceStrings.Get(6572) + status);
            }

            OnProgressChanged(100,
                //fileName
                path,
                //status
                summary);

            return succeeded;
        }

        /// <summary>
        /// Writes the file as PNG to destination. Images with more than one frame along their first
        /// frame dimension are rejected with an ArgumentException before anything is saved.
        /// </summary>
        private void ConvertToPng(FileInfo file, string destination)
        {
            var image = Image.FromFile(file.FullName);
            if (
                image.GetFrameCount(new System.Drawing.Imaging.FrameDimension(image.FrameDimensionsList[0])) >
                1)
                throw new System.ArgumentException(ResourceStrings.Get(6577));

            image.Save(destination, ImageFormat.Png);
        }

        /// <summary>
        /// Raises FileRemoved only when the path was queued; unknown paths are ignored.
        /// </summary>
        public void RemoveFile(string path)
        {
            if (files.Contains(path))
            {
                files.Remove(path);
                OnFileRemoved(path);
            }
        }

        public void RemoveFiles(string[] paths)
        {
            for (var index = 0;
                index < paths.Length;
                index++)
            {
                RemoveFile(paths[index]);
            }
        }

        /// <summary>
        /// Uses the same frame test that ConvertToPng applies to reject images, returned here as a
        /// flag.
        /// </summary>
        private bool IsAnimated(FileInfo file)
        {
            var image = Image.FromFile(file.FullName);
            var dimension = new FrameDimension(image.FrameDimensionsList[0]);

            return
                image.GetFrameCount(dimension) >
                1;
        }

        /// <summary>
        /// With OverwriteFiles set, returns the directory from resource 6618 without any checks.
        /// Otherwise OutputDir must parse and exist; on failure the user is told, Aborted is raised
        /// and null is returned, so callers must check for null.
        /// </summary>
        private DirectoryInfo GetOutputDirectory()
        {
            var directory = new DirectoryInfo(ResourceStrings.Get(6618));
            if (!OverwriteFiles)
            {
                try
                {
                    directory = new DirectoryInfo(OutputDir);
                }
                catch (ArgumentException)
                {
                    ShowInvalidOutputDirectory();
                    OnAborted();
                    return null;
                }

                if (!directory.Exists)
                {
                    ShowInvalidOutputDirectory();
                    OnAborted();
                    return null;
                }

                return directory;
            }

            return directory;
        }

        private FileInfo CreateTempPng(FileInfo file)
        {
            // The temp name gets the extension from resource 6621. A source with exactly that
            // extension, compared case-sensitively, is copied over any existing file; anything
            // else is converted.
            var tempPath = Path.ChangeExtension(Path.GetTempFileName(), ResourceStrings.Get(6621));
            if (file.Extension == ResourceStrings.Get(6621))
            {
                file.CopyTo(tempPath, true);
            }
            else
            {
                ConvertToPng(file, tempPath);
            }

            return new FileInfo(tempPath);
        }

        /// <summary>
        /// Raises FileAdded with the path wrapped in FileEventArgs when any handler is attached;
        /// the other On* helpers follow the same shape.
        /// </summary>
        private void OnFileAdded(string path)
        {
            if (fileAdded != null)
            {
                fileAdded(this, new FileEventArgs(path));
            }
        }

        private void OnFileSkipped(string path)
        {
            if (fileSkipped != null)
            {
                fileSkipped(this, new FileEventArgs(path));
            }
        }

        private void OnFileFailed(string path)
        {
            if (fileFailed != null)
            {
                fileFailed(this, new FileEventArgs(path));
            }
        }

        private void OnFileRemoved(string path)
        {
            if (fileRemoved != null)
            {
                fileRemoved(this, new FileEventArgs(path));
            }
        }

        private void OnFileDeferred(string path)
        {
            if (fileDeferred != null)
            {
                fileDeferred(this, new FileEventArgs(path));
            }
        }

        private void OnAborted()
        {
            if (aborted != null)
            {
                aborted(this, new EventArgs());
            }
        }

        /// <summary>
        /// All completion UI depends on having a Completed handler: without one, no dialogs are
        /// shown and no process starts. The message uses resource 6630 when StopRequested is set
        /// and 6669 otherwise; CancelExport does not set StopRequested.
        /// </summary>
        private void OnCompleted()
        {
            if (completed != null)
            {
                var mes = "";
                if (StopRequested)
                {
                    mes = ResourceStrings.Get(6630);
                }
                else
                {
                    mes = ResourceStrings.Get(6669);
                }

                mes += ResourceStrings.Get(6738) + OutputDir.Trim();

                var outputPath = OutputDir;
                // The dialogs are modal, so Completed is raised only after the user closes them.
                MessageDialog.Show(mes, DefaultText);
                if (LimitResults)
                {
                    mes = ResourceStrings.Get(6872);
                    MessageDialog.Show(mes, DefaultText);
                }

                if (Directory.Exists(outputPath))
                {
                    // Starts an external process with the output path as its argument, and only
                    // when OutputDir names an existing local directory.
                    System.Diagnostics.Process.Start(ResourceStrings.Get(7114), outputPath);
                }

                completed(this, new EventArgs());
            }
        }

        private void OnStarted()
        {
            if (started != null)
            {
                started(this, new EventArgs());
            }
        }

        /// <summary>
        /// The event's user state is a CompressionProgress with the status text and the source path.
        /// </summary>
        private void OnProgressChanged(int percent, string fileName,
            string status)
        {
            if (progressChanged != null)
            {
                var handler = progressChanged;
                var progress = new CompressionProgress
                {
                    Status = status,
                    FileName = fileName
                };
                // percent is passed through unchanged; ExportPath keeps it within 0 to 100.
                handler(this, new ProgressChangedEventArgs(percent, progress));
            }
        }

        /// <summary>
        /// Runs on the task started by Start. Names the thread once, builds the compressor list,
        /// raises Started, exports the queued paths and ends in OnCompleted whether the loop
        /// finishes, is cancelled or throws.
        /// </summary>
        protected void RunExport(CancellationToken token)
        {
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name =
                    ResourceStrings.Get(7139);
            }
            InitCompressors();
            OnStarted();
            try
            {
                if (!UseThreads)
                {
                    foreach (var path in files)
                    {
                        // Checked only between paths; a directory that is already exporting stops
                        // through the token check inside ExportPath.
                        token.ThrowIfCancellationRequested();
                        if (!ExportPath(OutputDir, path, token))
                        {
                            OnFileFailed(path);
                        }
                    }
                }
                else
                {
                    // Up to one path per processor exports at a time, each with its own IMAP
                    // client; events are raised from worker threads, so UI handlers have to
                    // marshal to the UI thread themselves.
                    var options = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Environment.ProcessorCount,
                        CancellationToken = token
                    };

                    Parallel.ForEach(files, options, path =>
                    {
                        if (!ExportPath(OutputDir, path,
                            token))
                        {
                            OnFileFailed(path);
                        }
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation raises Aborted, and OnCompleted still follows.
                OnAborted();
            }
            catch (Exception ex)
            {
                // Other failures, including an AggregateException from Parallel.ForEach, are
                // reported with OutputDir in the message.
                DirectoryPrompt.ShowError(ex,
                    string.Format(ResourceStrings.Get(7172),
                        OutputDir), DefaultText);
            }

            OnCompleted();
        }

        /// <summary>
        /// Shows a box naming OutputDir between two resource texts, with no caption or icon.
        /// </summary>
        private void ShowInvalidOutputDirectory()
        {
            MessageBox.Show(
                ResourceStrings.Get(7259) + OutputDir +
                ResourceStrings.Get(7296));
        }

        /// <summary>
        /// Empties the queue without raising FileRemoved for any entry.
        /// </summary>
        public void ClearFiles()
        {
            files.Clear();
        }

        /// <summary>
        /// Orders the compressors as OptiPng if enabled, then PngOut, then DeflOpt if enabled;
        /// PngOut is always included. OptiPng and DeflOpt must be set before a run, because their
        /// Enabled flags are read unconditionally.
        /// </summary>
        private void InitCompressors()
        {
            compressors = new List<Compressor>
            {
                PngOut
            };
            if (OptiPng.Enabled)
                compressors.Insert(0, OptiPng);
            if (DeflOpt.Enabled)
                compressors.Add(DeflOpt);
        }

        /// <summary>
        /// Loads an Aspose.Email license from a Base64 resource; the decoded bytes are turned into
        /// a UTF-8 string and re-encoded before being passed as a stream. Any failure is ignored
        /// and the export proceeds.
        /// </summary>
        private void ApplyLicense()
        {
            try
            {
                System.String licenceEncrypted = ResourceStrings.Get(7331);

                byte[] decbuffData = System.Convert.FromBase64String(licenceEncrypted);
                System.String data =
                    System.Text.Encoding.UTF8.GetString(decbuffData);

                byte[] byteArray = Encoding.UTF8.GetBytes(data);

                MemoryStream stream = new MemoryStream(byteArray);
                Aspose.Email.License license = new Aspose.Email.License();
                license.SetLicense(stream);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns at once and runs the export on a thread-pool task. Because the token is also
        /// given to StartNew, a cancel before the task begins means RunExport, and so Completed,
        /// never runs.
        /// </summary>
        public void Start()
        {
            ApplyLicense();
            cancellationSource = new CancellationTokenSource();
            var token = cancellationSource.Token;
            Task.Factory.StartNew(() => { RunExport(token); }, token);
        }

        /// <summary>
        /// With OverwriteFiles set, no check is made. Otherwise an empty OutputDir warns and fails,
        /// and a missing one returns the user's answer from DirectoryPrompt.ConfirmCreateDirectory.
        /// </summary>
        internal bool ValidateOutput()
        {
            if (!OverwriteFiles)
            {
                if (string.IsNullOrEmpty(OutputDir))
                {
                    MessageBox.Show(
                        ResourceStrings.Get(10013),
                        DefaultText, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return false;
                }

                if (!Directory.Exists(OutputDir))
                {
                    return DirectoryPrompt.ConfirmCreateDirectory(OutputDir);
                }
            }

            return true;
        }

        /// <summary>
        /// Raised by AddPaths for each queued path. The accessors read the current delegate, build
        /// the combined list, and publish it with CompareExchange only if no other thread changed
        /// the field meanwhile; otherwise they retry with the newer value, so concurrent
        /// subscriptions are not lost.
        /// </summary>
        public event FolderEventHandler FileAdded
        {
            add
            {
                var current = fileAdded;
                FolderEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FolderEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref fileAdded, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = fileAdded;
                FolderEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FolderEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref fileAdded, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Uses the same lock-free accessors as FileAdded.
        /// </summary>
        public event FolderEventHandler FileSkipped
        {
            add
            {
                var current = fileSkipped;
                FolderEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FolderEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref fileSkipped, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = fileSkipped;
                FolderEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FolderEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref fileSkipped, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Uses the same lock-free accessors as FileAdded, typed for size-change handlers.
        /// </summary>
        public event FileSizeChangedEventHandler FileSizeChanged
        {
            add
            {
                var current = fileSizeChanged;
                FileSizeChangedEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FileSizeChangedEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref fileSizeChanged, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = fileSizeChanged;
                FileSizeChangedEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FileSizeChangedEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref fileSizeChanged, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised by RunExport, possibly from parallel workers, when ExportPath returns false.
        /// </summary>
        public event FolderEventHandler FileFailed
        {
            add
            {
                var current = fileFailed;
                FolderEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FolderEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref fileFailed, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = fileFailed;
                FolderEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FolderEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref fileFailed, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised by RemoveFile only for paths that were queued.
        /// </summary>
        public event FolderEventHandler FileRemoved
        {
            add
            {
                FolderEventHandler current = fileRemoved
                                                      , previous;
                do
                {
                    previous = current;
                    FolderEventHandler combined =
                        (FolderEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref fileRemoved, combined, previous);
                } while (current != previous);
            }
            remove
            {
                FolderEventHandler current = fileRemoved
                                                      , previous;
                do
                {
                    previous = current;
                    FolderEventHandler combined =
                        (FolderEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref fileRemoved, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Uses the same lock-free accessors as FileAdded.
        /// </summary>
        public event FolderEventHandler FileDeferred
        {
            add
            {
                var current = fileDeferred;
                FolderEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FolderEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref fileDeferred, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = fileDeferred;
                FolderEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (FolderEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref fileDeferred, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised on cancellation in RunExport and by GetOutputDirectory when OutputDir is
        /// unusable.
        /// </summary>
        public event EventHandler Aborted
        {
            add
            {
                var current = aborted;
                EventHandler previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref aborted, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = aborted;
                EventHandler previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref aborted, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised by AddPaths just before a directory is queued, with empty EventArgs, so handlers
        /// cannot tell which directory was found.
        /// </summary>
        public event EventHandler DirectoryFound
        {
            add
            {
                var current = directoryFound;
                EventHandler previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref directoryFound, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = directoryFound;
                EventHandler previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref directoryFound, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised last by OnCompleted, after its dialogs close.
        /// </summary>
        public event EventHandler Completed
        {
            add
            {
                var current = completed;
                EventHandler previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref completed, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = completed;
                EventHandler previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref completed, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised by RunExport after the compressor list is built and before any path is exported.
        /// </summary>
        public event EventHandler Started
        {
            add
            {
                var current = started;
                EventHandler previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref started, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = started;
                EventHandler previous;
                do
                {
                    previous = current;
                    var combined = (EventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref started, combined, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raised by ExportPath after each handled message file and once more at 100 when each path
        /// ends.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                var current = progressChanged;
                ProgressChangedEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (ProgressChangedEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref progressChanged, combined, previous);
                } while (current != previous);
            }
            remove
            {
                var current = progressChanged;
                ProgressChangedEventHandler previous;
                do
                {
                    previous = current;
                    var combined = (ProgressChangedEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref progressChanged, combined, previous);
                } while (current != previous);
            }
        }

        private delegate void ExportCallback();
    }
}
