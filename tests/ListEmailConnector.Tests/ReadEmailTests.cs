/*
 * Checks the mail reader end to end. A configuration row and one item are saved through the host
 * example, and the item's notice mail supplies the subject a reply must carry. The test mailbox is
 * emptied and filled over IMAP with MailKit. ReadEmail then runs as a child process against the
 * same site file, and afterwards the item's field and the messages' \Seen flags are read back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.SharePoint;
using MimeKit;
using Xunit;

namespace ListEmailConnector.Tests
{
    /// <summary>
    /// Runs the built ReadEmail with its App.config against the mailbox of stubs/mailserver/start.
    /// </summary>
    public class ReadEmailTests : SiteTest
    {
        [Fact]
        public void ReplyIsPostedToItsItemAndOtherMailStaysUnseen()
        {
            // The row names Discussion as the field that replies go to. Adding the item then drops
            // exactly one mail, and the reply below reuses that mail's subject.
            Host(Row("Requests", "Title", "Assigned To", "Discussion"));
            Host("add", "Requests", "Title=Ink", "Assigned To=1;#Alice Smith");
            string subject = MimeMessage.Load(Directory.GetFiles(Drop).Single()).Subject;

            // Each add element of the built config becomes a key/value pair, so the test uses the
            // same server, account and separator as ReadEmail.
            var settings = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ReadEmail.dll.config")).Descendants("add")
                .ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
            using var imap = new ImapClient();
            imap.Connect(settings["MailExchangeServer"], int.Parse(settings["Port"]), SecureSocketOptions.SslOnConnect);
            imap.Authenticate(settings["UserName"], settings["Password"]);
            IMailFolder inbox = imap.Inbox;
            inbox.Open(FolderAccess.ReadWrite);
            // Messages left from earlier runs are flagged deleted and expunged, so only the three
            // appended below are present.
            if (inbox.Count > 0)
            {
                inbox.Store(UniqueIdRange.All, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted));
                inbox.Expunge();
            }
            var alice = new MailboxAddress("Alice Smith & Co", "alice@localhost");
            var connector = new MailboxAddress("", settings["UserName"] + "@localhost");
            // This subject ends in a marker that holds only two numbers, and the assertions
            // require the message to stay unseen.
            UniqueId oneComma = inbox.Append(new MimeMessage(new[] { alice }, new[] { connector }, "RE: Requests Request Ink -:-(1,2)", new TextPart("plain")
            {
                Text = "Done.\n" + settings["MailReplySeparator"] + "\n"
            })).Value;
            UniqueId reply = inbox.Append(new MimeMessage(new[] { alice }, new[] { connector }, "RE: " + subject, new TextPart("plain")
            {
                Text = "Looks good, 2 < 3 & thanks.\n________________________________\nFrom: connector@localhost\nSent: Sunday\nTo: alice@localhost\nSubject: " + subject
                    + "\n\n" + settings["MailReplySeparator"] + "\nAn item in the Requests list has been created/updated.\n"
            })).Value;
            UniqueId other = inbox.Append(new MimeMessage(new[] { alice }, new[] { connector }, "Lunch?", new TextPart("plain") { Text = "At noon?\n" })).Value;

            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ReadEmail.dll"));
            start.Environment["SHAREPOINT_SITE_FILE"] = Path.Combine(Dir, "site.xml");
            using Process run = Process.Start(start);
            Assert.True(run.WaitForExit(TimeSpan.FromMinutes(3)));
            Assert.Equal(0, run.ExitCode);

            // SPContext.Current reloads the site file on each call, so it sees what ReadEmail
            // wrote. The regex admits only the encoded sender name, a date and time, and the reply
            // text above the quoted header block.
            Assert.Matches(@"^<br><b>Alice Smith &amp; Co</b> \d+/\d+/\d{4} \d\d:\d\d [AP]M<br><br>Looks good, 2 &lt; 3 &amp; thanks.\r?$",
                Convert.ToString(SPContext.Current.Web.Lists["Requests"].GetItemById(1)["Discussion"]));
            var flags = inbox.Fetch(new[] { oneComma, reply, other }, MessageSummaryItems.Flags).ToDictionary(m => m.UniqueId, m => m.Flags.Value);
            Assert.True(flags[reply].HasFlag(MessageFlags.Seen));
            Assert.False(flags[other].HasFlag(MessageFlags.Seen));
            Assert.False(flags[oneComma].HasFlag(MessageFlags.Seen));
        }
    }
}
