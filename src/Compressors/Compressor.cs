namespace MBOXtractor.Compressors
{
    /// <summary>
    /// One step of the exporter's compressor chain, taken into the chain only when enabled.
    /// </summary>
    internal class Compressor
    {
        private bool enabled;

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }
    }
}
