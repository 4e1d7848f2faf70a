/*
 * Handler signature for folder events, receiving the sender and a FileEventArgs.
 */
using System.Windows.Forms;

namespace DirectoryTools
{
    internal delegate void FolderEventHandler(object sender, FileEventArgs e);
}
