/*
 * Handler signature for message events, receiving the sender and a MessageEventArgs.
 */
using System.Windows.Forms;

namespace DirectoryTools
{
    internal delegate void MessageEventHandler(object sender, MessageEventArgs e);
}
