/*
 * Carries a file name with its size before and after a change, for FileSizeChangedEventHandler
 * subscribers; every property can be reassigned after construction.
 */
using System;

namespace DirectoryTools
{
    internal class FileSizeChangedEventArgs : EventArgs
    {
        private string fileName;
        private long newSize;
        private long oldSize;

        /// <summary>
        /// The new size comes before the old size in the parameter list, so positional arguments
        /// must keep that order.
        /// </summary>
        public FileSizeChangedEventArgs(string fileName, long newSize, long oldSize)
        {
            this.FileName = fileName;
            this.OldSize = oldSize;
            this.NewSize = newSize;
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public long NewSize
        {
            get { return newSize; }
            set { newSize = value; }
        }

        public long OldSize
        {
            get { return oldSize; }
            set { oldSize = value; }
        }
    }
}
