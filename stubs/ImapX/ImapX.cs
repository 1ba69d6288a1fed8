// Stand-in for ImapX, which NuGet does not serve: the members ReadEmail calls, handing on to MailKit.
using System;
using System.Linq;
using MailKit;
using MailKit.Security;
using MimeKit;

namespace ImapX
{
    public class ImapClient
    {
        internal readonly MailKit.Net.Imap.ImapClient Imap = new MailKit.Net.Imap.ImapClient();
        private readonly string host;
        private readonly int port;
        private readonly bool useSsl;

        /// <summary>
        /// The server's certificate is checked as usual; validateServerCertificate switches nothing off.
        /// </summary>
        public ImapClient(string host, int port, bool useSsl, bool validateServerCertificate)
        {
            this.host = host;
            this.port = port;
            this.useSsl = useSsl;
        }

        public ImapX.Collections.FolderCollection Folders => new ImapX.Collections.FolderCollection(this);

        public bool Connect()
        {
            try
            {
                Imap.Connect(host, port, useSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Login(string login, string password)
        {
            try
            {
                Imap.Authenticate(login, password);
                return true;
            }
            catch (AuthenticationException)
            {
                return false;
            }
        }

        public void Logout() => Imap.Disconnect(true);
    }

    public class Folder
    {
        private readonly IMailFolder folder;

        internal Folder(IMailFolder folder) { this.folder = folder; }

        /// <summary>
        /// Sends the IMAP search text as given and fetches up to count matches (-1: all), leaving them unseen.
        /// </summary>
        public Message[] Search(string query, ImapX.Enums.MessageFetchMode mode, int count)
        {
            folder.Open(FolderAccess.ReadWrite);
            var uids = ((MailKit.Net.Imap.ImapFolder)folder).Search(query).UniqueIds;
            return uids.Take(count < 0 ? uids.Count : count).Select(uid => new Message(folder, uid, folder.GetMessage(uid))).ToArray();
        }
    }

    public class Message
    {
        private readonly IMailFolder folder;
        private readonly UniqueId uid;
        private readonly MimeMessage message;

        internal Message(IMailFolder folder, UniqueId uid, MimeMessage message)
        {
            this.folder = folder;
            this.uid = uid;
            this.message = message;
        }

        public string Subject => message.Subject;
        public MessageBody Body => new MessageBody { Text = message.TextBody };
        public System.Net.Mail.MailAddress From => message.From.Mailboxes.Select(m => new System.Net.Mail.MailAddress(m.Address, m.Name)).FirstOrDefault();
        public DateTime? Date => message.Date.LocalDateTime;

        /// <summary>
        /// Sets or clears the \Seen flag on the server.
        /// </summary>
        public bool Seen
        {
            set => folder.Store(uid, new StoreFlagsRequest(value ? StoreAction.Add : StoreAction.Remove, MessageFlags.Seen) { Silent = true });
        }
    }

    public class MessageBody
    {
        public string Text { get; internal set; }
    }
}

namespace ImapX.Collections
{
    public class FolderCollection
    {
        private readonly ImapClient client;

        internal FolderCollection(ImapClient client) { this.client = client; }

        public Folder this[string name] => new Folder(client.Imap.GetFolder(name));
    }
}

namespace ImapX.Enums
{
    public enum MessageFetchMode { Full }
}
