/*
 * Callback signature that is handed a StreamReader and returns no value.
 */
using System.Windows.Forms;

namespace DirectoryTools
{
    internal delegate void ReadStreamCallback(System.IO.StreamReader stream);
}
