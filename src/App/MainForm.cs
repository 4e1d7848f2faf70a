/*
 * Builds the main window and wires it to one MailExporter, which holds the queue while the ListBox
 * only mirrors it through FileAdded and FileRemoved. Paths come in by drag and drop or by the two
 * dialogs and go straight to AddPaths. StartExport copies the form's fields into the exporter
 * before each run. The exporter's run events are posted back to the UI thread, where they drive
 * the progress bar, status label and button states.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DirectoryTools;
using FolderSelect;
using MBOXtractor.Compressors;

namespace MBOXtractor
{
    /// <summary>
    /// The main window: the queue of message files and folders, the account and target folder, and
    /// the buttons that drive the exporter.
    /// </summary>
    internal class MainForm : Form
    {
        private MailExporter exporter = new MailExporter();
        private ListBox queue = new ListBox();
        private TextBox userName = new TextBox();
        private TextBox password = new TextBox();
        private TextBox targetFolder = new TextBox();
        private CheckBox useThreads = new CheckBox();
        private Button startButton = new Button();
        private Button stopButton = new Button();
        private ProgressBar progress = new ProgressBar();
        private Label status = new Label();
        /// <summary>
        /// FileFailed events since the last Start. StartExport resets it and the Completed handler
        /// reads it, and both run on the UI thread.
        /// </summary>
        private int failures;

        public MainForm()
        {
            Text = "Mail Importer";
            ClientSize = new System.Drawing.Size(640, 420);

            exporter.OptiPng = new OptiPng();
            exporter.PngOut = new PngOut();
            exporter.DeflOpt = new DeflOpt();
            exporter.DefaultText = Text;
            // Nothing registers the program, so it always runs as the trial.
            exporter.LimitResults = true;
            // These handlers change the list without BeginInvoke, unlike those below; this form
            // triggers them only through AddPaths and RemoveFiles, called from its own UI
            // handlers.
            exporter.FileAdded += (sender, e) => queue.Items.Add(e.FileName);
            exporter.FileRemoved += (sender, e) => queue.Items.Remove(e.FileName);
            // Events after Start come from worker threads.
            exporter.ProgressChanged += (sender, e) => BeginInvoke((Action)(() => ShowProgress(e)));
            exporter.Started += (sender, e) => BeginInvoke((Action)(() => SetRunning(true, "Uploading...")));
            exporter.FileFailed += (sender, e) => BeginInvoke((Action)(() =>
            {
                failures++;
                status.Text = "Failed: " + e.FileName;
            }));
            exporter.Aborted += (sender, e) => BeginInvoke((Action)(() => status.Text = "Stopped."));
            // Status priority is Stop first, then failures, then success: with no stop and 2
            // failures the text is "2 failed.". StartExport resets StopRequested, so a stop in an
            // earlier run does not show here.
            exporter.Completed += (sender, e) => BeginInvoke((Action)(() => SetRunning(false, exporter.StopRequested ? "Stopped." : failures > 0 ? failures + " failed." : "Done.")));

            queue.Dock = DockStyle.Fill;
            // Lets Remove take several entries at once.
            queue.SelectionMode = SelectionMode.MultiExtended;
            queue.HorizontalScrollbar = true;
            queue.AllowDrop = true;
            // Only file drops get the Copy effect; any other data gets None, so DragDrop does not
            // fire for it.
            queue.DragEnter += (sender, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // Files and folders are passed unfiltered; deciding what to queue is left to AddPaths.
            queue.DragDrop += (sender, e) => exporter.AddPaths((string[])e.Data.GetData(DataFormats.FileDrop));

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.Add(NewButton("Add files...", AddFiles));
            buttons.Controls.Add(NewButton("Add folder...", AddFolder));
            // The selection is copied first, because each FileRemoved removes an item from
            // queue.Items and so changes SelectedItems while the exporter works through the paths.
            buttons.Controls.Add(NewButton("Remove", (sender, e) => exporter.RemoveFiles(queue.SelectedItems.Cast<string>().ToArray())));
            buttons.Controls.Add(NewButton("Clear", ClearQueue));

            password.UseSystemPasswordChar = true;
            useThreads.Text = "Use threads";
            var fields = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 2 };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddField(fields, "User name", userName);
            AddField(fields, "Password", password);
            AddField(fields, "Target folder", targetFolder);
            // The check box goes in column 1 of the row after the three fields; RowCount is not
            // raised because no row follows it.
            fields.Controls.Add(useThreads, 1, fields.RowCount);

            startButton.Text = "Start";
            startButton.Click += StartExport;
            stopButton.Text = "Stop";
            stopButton.Enabled = false;
            stopButton.Click += StopExport;
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            actions.Controls.Add(startButton);
            actions.Controls.Add(stopButton);
            progress.Dock = DockStyle.Bottom;
            status.Dock = DockStyle.Bottom;

            // The Fill list is added first: WinForms docks from the end of the collection forward,
            // so status sits lowest, then progress, actions and fields above it, and the list
            // takes only the space left.
            Controls.Add(queue);
            Controls.Add(buttons);
            Controls.Add(fields);
            Controls.Add(actions);
            Controls.Add(progress);
            Controls.Add(status);
        }

        private static Button NewButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private static void AddField(TableLayoutPanel fields, string label, TextBox box)
        {
            box.Dock = DockStyle.Fill;
            // RowCount serves as the next free row: the first call fills row 0 and leaves RowCount
            // at 1.
            fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, fields.RowCount);
            fields.Controls.Add(box, 1, fields.RowCount);
            fields.RowCount++;
        }

        private void AddFiles(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Multiselect = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    exporter.AddPaths(dialog.FileNames);
                }
            }
        }

        private void AddFolder(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(new WindowWrapper(Handle)) == DialogResult.OK)
                {
                    exporter.AddPaths(new[] { dialog.SelectedPath });
                }
            }
        }

        private void ClearQueue(object sender, EventArgs e)
        {
            exporter.ClearFiles();
            // The list is emptied here directly instead of through FileRemoved events.
            queue.Items.Clear();
        }

        private void StartExport(object sender, EventArgs e)
        {
            exporter.strMailUserName = userName.Text;
            exporter.strMailPassword = password.Text;
            exporter.OutputDir = targetFolder.Text;
            exporter.UseThreads = useThreads.Checked;
            // Reset before validation, so that a Stop in the previous run cannot make this run's
            // Completed report "Stopped.".
            exporter.StopRequested = false;
            if (!exporter.ValidateOutput())
            {
                // An invalid target returns before progress, the failure count or the buttons
                // change.
                return;
            }

            progress.Value = 0;
            failures = 0;
            exporter.Start();
            // The current status text is kept; the Started handler replaces it later. Start is
            // disabled at once, so a second click cannot start another run.
            SetRunning(true, status.Text);
        }

        private void StopExport(object sender, EventArgs e)
        {
            // Set before CancelExport, so the Completed handler reports "Stopped." rather than a
            // failure count.
            exporter.StopRequested = true;
            exporter.CancelExport();
        }

        private void ShowProgress(ProgressChangedEventArgs e)
        {
            // The bar's default range is 0 to 100, so any other percentage makes this assignment
            // throw.
            progress.Value = e.ProgressPercentage;
            // UserState has to be a CompressionProgress, or this cast throws.
            status.Text = ((CompressionProgress)e.UserState).Status;
        }

        private void SetRunning(bool running, string text)
        {
            startButton.Enabled = !running;
            // Start and Stop are always in opposite states.
            stopButton.Enabled = running;
            status.Text = text;
        }
    }
}
