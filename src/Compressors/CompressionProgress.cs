namespace MBOXtractor.Compressors
{
    /// <summary>
    /// The state of a progress event: the status text in CompressorName and the path in FileName.
    /// </summary>
    internal class CompressionProgress
    {
        private string compressorName;
        private string fileName;

        public string CompressorName
        {
            get { return compressorName; }
            set { compressorName = value; }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
    }
}
