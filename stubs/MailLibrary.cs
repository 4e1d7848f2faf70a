// Stand-in for the commercial mail library's namespaces (Aspose.Email) that the importer calls.
// That library needs a paid licence and is not used here: messages are read with MimeKit and sent
// with MailKit's IMAP client. Only the members that the importer calls are here.
using System;
using System.IO;
using System.Text;
using MailKit;
using MailKit.Security;
using MimeKit;

namespace Aspose.Email
{
    /// <summary>
    /// A message read from a file, over MimeKit's MimeMessage.
    /// </summary>
    public class MailMessage
    {
        private MimeMessage message;
        private Encoding bodyEncoding;

        private MailMessage(MimeMessage message)
        {
            this.message = message;
        }

        public static MailMessage Load(string path)
        {
            return new MailMessage(MimeMessage.Load(path));
        }

        public MimeMessage Message
        {
            get { return message; }
        }

        public string Subject
        {
            get { return message.Subject; }
        }

        public InternetAddressList From
        {
            get { return message.From; }
        }

        public DateTime Date
        {
            get { return message.Date.DateTime; }
        }

        public Encoding BodyEncoding
        {
            get { return bodyEncoding; }
            set { bodyEncoding = value; }
        }
    }

    /// <summary>
    /// Stands in for the library's licence check, which always refuses here.
    /// </summary>
    public class License
    {
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("No licence can be applied: this is a stand-in.");
        }
    }
}

namespace Aspose.Email.Clients.Imap
{
    /// <summary>
    /// An IMAP account over MailKit's ImapClient. It connects (TLS as the port asks, with the
    /// normal certificate checks) and logs in at its first call.
    /// </summary>
    public class ImapClient : IDisposable
    {
        private MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();
        private string host;
        private int port;
        private string userName;
        private string password;

        public ImapClient(string host, int port, string userName, string password)
        {
            this.host = host;
            this.port = port;
            this.userName = userName;
            this.password = password;
        }

        private MailKit.Net.Imap.ImapClient Connected()
        {
            if (!client.IsConnected)
            {
                client.Connect(host, port, SecureSocketOptions.Auto);
            }

            if (!client.IsAuthenticated)
            {
                client.Authenticate(userName, password);
            }

            return client;
        }

        public bool ExistFolder(string path)
        {
            try
            {
                Connected().GetFolder(path);
                return true;
            }
            catch (FolderNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates each missing level of the path under the personal namespace, one at a time.
        /// </summary>
        public void CreateFolder(string path)
        {
            var personal = Connected().PersonalNamespaces[0];
            var folder = client.GetFolder(personal);
            foreach (var name in path.Split(personal.DirectorySeparator))
            {
                try
                {
                    folder = folder.GetSubfolder(name);
                }
                catch (FolderNotFoundException)
                {
                    folder = folder.Create(name, true);
                }
            }
        }

        /// <summary>
        /// Returns the new message's UID as text, or an empty text when the server gives none.
        /// </summary>
        public string AppendMessage(string path, MailMessage message)
        {
            var folder = Connected().GetFolder(path);
            var uid = folder.Append(new AppendRequest(message.Message, MessageFlags.None));
            return uid.HasValue ? uid.Value.ToString() : string.Empty;
        }

        public void Dispose()
        {
            if (client.IsConnected)
            {
                client.Disconnect(true);
            }

            client.Dispose();
        }
    }
}

namespace Aspose.Email.Mapi
{
    public class MapiConversionOptions
    {
        public static MapiConversionOptions UnicodeFormat
        {
            get { return new MapiConversionOptions(); }
        }
    }

    /// <summary>
    /// A plain stand-in for the converted message: it holds the message it was made from.
    /// </summary>
    public class MapiMessage
    {
        private MailMessage message;

        private MapiMessage(MailMessage message)
        {
            this.message = message;
        }

        public MailMessage Message
        {
            get { return message; }
        }

        public static MapiMessage FromMailMessage(MailMessage message, MapiConversionOptions options)
        {
            return new MapiMessage(message);
        }
    }
}
