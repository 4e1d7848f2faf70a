using System;

namespace DirectoryTools
{
    /// <summary>
    /// Carries the path of the file or folder that an event is about.
    /// </summary>
    internal class FileEventArgs : EventArgs
    {
        private string fileName;

        public FileEventArgs(string fileName)
        {
            this.FileName = fileName;
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
    }
}
