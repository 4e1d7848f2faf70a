namespace MBOXtractor.Compressors
{
    /// <summary>
    /// The state of a progress event: the status text in Status and the path in FileName.
    /// </summary>
    internal class CompressionProgress
    {
        private string status;
        private string fileName;

        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
    }
}
