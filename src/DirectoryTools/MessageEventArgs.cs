/*
 * Carries one message string for MessageEventHandler subscribers; the message can be reassigned
 * after construction.
 */
using System;

namespace DirectoryTools
{
    internal class MessageEventArgs : EventArgs
    {
        private string message;

        public MessageEventArgs(string message)
        {
            this.Message = message;
        }

        public string Message
        {
            get { return message; }
            set { message = value; }
        }
    }
}
