/*
 * Asks the user whether to create a missing directory, creates it on agreement and reports any
 * failure. ConfirmCreateDirectory shows the Yes/No prompt and calls CreateDirectory only on Yes.
 * CreateDirectory turns any exception into a call to ShowError and a false result. Both
 * ConfirmCreateDirectory and ShowError use a TaskDialog where the platform supports it and a
 * MessageBox otherwise. The caller gets true only when the user agreed and the directory was
 * created.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.IO;

namespace DirectoryTools
{
    internal static class DirectoryPrompt
    {
        /// <summary>
        /// Returns true when Directory.CreateDirectory completes; any exception is shown to the
        /// user through ShowError and becomes false, so callers never see the exception.
        /// </summary>
        static bool CreateDirectory(string directoryPath)
        {
            try
            {
                Directory.CreateDirectory(directoryPath);
                return true;
            }
            catch (Exception e)
            {
                ShowError(e, string.Format(ResourceStrings.GetString(11071), directoryPath), ResourceStrings.GetString(11144));
                return false;
            }
        }

        /// <summary>
        /// Without TaskDialog support, the message and the exception are formatted together into
        /// the MessageBox body. Otherwise the exception's full ToString is kept in a collapsed
        /// details section, so the main text shows only message.
        /// </summary>
        public static void ShowError(Exception exception, string message, string title)
        {
            if (!TaskDialog.IsPlatformSupported)
            {
                MessageBox.Show(string.Format(ResourceStrings.GetString(11197), message, exception), title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Microsoft.WindowsAPICodePack.Dialogs.TaskDialog dialog = new Microsoft.WindowsAPICodePack.Dialogs.TaskDialog();
            dialog.Caption = ResourceStrings.GetString(11214);
            dialog.InstructionText = title;
            dialog.Text = message;
            dialog.Icon = Microsoft.WindowsAPICodePack.Dialogs.TaskDialogStandardIcon.Error;
            dialog.Cancelable = false;
            dialog.DetailsExpanded = false;
            dialog.DetailsCollapsedLabel = ResourceStrings.GetString(11249);
            dialog.DetailsExpandedLabel = ResourceStrings.GetString(11286);
            dialog.DetailsExpandedText = exception.ToString();
            dialog.Show();
        }

        /// <summary>
        /// Returns false when the user declines or closes the prompt, and also when creation fails
        /// after the user agreed.
        /// </summary>
        public static bool ConfirmCreateDirectory(string directoryPath)
        {
            string caption;
            string text;

            caption = ResourceStrings.GetString(11323);
            text = String.Format(ResourceStrings.GetString(11372), directoryPath);

            if (!TaskDialog.IsPlatformSupported)
            {
                // TaskDialogs are not supported, so just use older style MessageBoxes

                if (MessageBox.Show(text + ResourceStrings.GetString(11449), caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    // Any result other than Yes, including closing the box, counts as a refusal,
                    // and nothing is created.
                    return false;
                }

                return CreateDirectory(directoryPath);
            }

            // Create the buttons for the dialog
            Microsoft.WindowsAPICodePack.Dialogs.TaskDialogButton yes = new
                Microsoft.WindowsAPICodePack.Dialogs.TaskDialogButton(
                ResourceStrings.GetString(11510),
                ResourceStrings.GetString(11541));

            Microsoft.WindowsAPICodePack.Dialogs.TaskDialogButton no =
            new Microsoft.WindowsAPICodePack.Dialogs.TaskDialogButton(
                ResourceStrings.GetString(11574),
                ResourceStrings.GetString(11599));

            // Stays false unless Yes is clicked and creation succeeds. The click handlers run
            // while Show blocks and close the dialog, so answer is only read after Show returns.
            bool answer = false;
            // Creation runs inside the click handler, so a failure's error dialog appears before
            // this prompt closes.
            yes.Click += delegate(object sender, EventArgs e)
            {
                answer = CreateDirectory(directoryPath);
                ((TaskDialog)((TaskDialogButton)sender).HostingDialog).Close();
            };
            no.Click += delegate(object sender, EventArgs e)
            {
                ((TaskDialog)((TaskDialogButton)sender).HostingDialog).Close();
            };

            // Create a task dialog, add the buttons, set the texts and show it as a dialog
            Microsoft.WindowsAPICodePack.Dialogs.TaskDialog d = new Microsoft.WindowsAPICodePack.Dialogs.TaskDialog();
            d.Controls.Add(yes);
            d.Controls.Add(no);
            d.Caption = caption;
            d.InstructionText = caption;
            d.Text = text;
            d.Icon = Microsoft.WindowsAPICodePack.Dialogs.TaskDialogStandardIcon.Warning;
            // Because the dialog can be cancelled, it can close without either button; neither
            // handler then runs and false is returned.
            d.Cancelable = true;
            d.Show();
            return answer;
        }
    }
}
