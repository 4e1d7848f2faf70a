/*
 * A Compressor with no members of its own beyond Enabled.
 */
namespace MBOXtractor.Compressors
{
    internal class PngOut : Compressor
    {
    }
}
