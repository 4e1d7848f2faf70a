// Stand-in for the task-dialog library (Microsoft.WindowsAPICodePack.Dialogs), which is not served
// here. Task dialogs are a Windows system dialog that this stand-in does not provide:
// IsPlatformSupported is false, so callers take their MessageBox branch, and Show and Close throw.
using System;
using System.Collections.Generic;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum TaskDialogStandardIcon
    {
        None,
        Warning,
        Error
    }

    public enum TaskDialogResult
    {
        None
    }

    public class TaskDialogButton
    {
        public TaskDialogButton(string name, string text)
        {
        }

        /// <summary>
        /// The dialog is never shown here, so a button is never clicked and no handler is kept.
        /// </summary>
        public event EventHandler Click
        {
            add { }
            remove { }
        }

        /// <summary>
        /// No dialog is ever shown here, so no dialog hosts a button.
        /// </summary>
        public object HostingDialog
        {
            get { return null; }
        }
    }

    public class TaskDialog
    {
        private List<TaskDialogButton> controls = new List<TaskDialogButton>();

        public static bool IsPlatformSupported
        {
            get { return false; }
        }

        public string Caption { get; set; }

        public string InstructionText { get; set; }

        public string Text { get; set; }

        public TaskDialogStandardIcon Icon { get; set; }

        public bool Cancelable { get; set; }

        public bool DetailsExpanded { get; set; }

        public string DetailsCollapsedLabel { get; set; }

        public string DetailsExpandedLabel { get; set; }

        public string DetailsExpandedText { get; set; }

        public List<TaskDialogButton> Controls
        {
            get { return controls; }
        }

        public TaskDialogResult Show()
        {
            throw new PlatformNotSupportedException("Task dialogs are not available here.");
        }

        public void Close()
        {
            throw new PlatformNotSupportedException("Task dialogs are not available here.");
        }
    }
}
