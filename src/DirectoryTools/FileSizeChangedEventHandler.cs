/*
 * Handler signature for file size changes, receiving the sender and a FileSizeChangedEventArgs.
 */
using System.Windows.Forms;

namespace DirectoryTools
{
    internal delegate void FileSizeChangedEventHandler(object sender, FileSizeChangedEventArgs e);
}
