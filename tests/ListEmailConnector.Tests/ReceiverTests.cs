/*
 * Drives the event receiver through the host example on a fresh site copy. Configuration rows are
 * checked against the target list's fields before they are saved, and a saved item mails its
 * assigned user only once its list has a valid row. Each Host call returns the exit code, followed
 * by either the receiver's error or the saved item's ID.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using MimeKit;
using Xunit;

namespace ListEmailConnector.Tests
{
    public class ReceiverTests : SiteTest
    {
        [Fact]
        public void ConfigurationRowIsSavedOnlyWhenItsListAndFieldsExist()
        {
            // Each rejected add is cancelled before item.Update, so none uses up an ID and the
            // valid row below is saved as 1.
            Assert.Equal((1, "Priority Field Not found in Requests"), Host(Row("Requests", "Title", "Assigned To", "Priority")));
            Assert.Equal((1, ", Field Not found in Requests"), Host(Row("Requests", "Title", "Assigned To", ",")));
            Assert.Equal((1, "Fields Not found in Requests"), Host(Row("Requests", "Title,Due", "Assigned To", "Discussion")));
            Assert.Equal((1, "List 'Orders' does not exist at site with URL 'http://localhost/sites/requests'."), Host(Row("Orders", "Title", "Assigned To", "Discussion")));
            Assert.Equal((0, "1"), Host(Row("Requests", "Title,Status", "Assigned To", "Discussion")));

            // An edit that names a missing field is cancelled too, and the stored value stays as
            // it was.
            Assert.Equal((1, "Title,Due one of the Field Not found in Requests"), Host("update", Config, "1", "Fields Name to include in Email=Title,Due"));
            Assert.Equal("Title,Status", SPContext.Current.Web.Lists[Config].GetItemById(1)["Fields Name to include in Email"]);
        }

        [Fact]
        public void SavedItemMailsItsAssignedUserWhenItsListHasAConfigurationRow()
        {
            Assert.Equal((0, "1"), Host("add", "Requests", "Title=Ink", "Assigned To=1;#Alice Smith"));
            Assert.Empty(Directory.GetFiles(Drop));

            Host(Row("Requests", "Title,Status", "Assigned To", "Discussion"));
            // Neither an item without an assigned user nor one whose user is cleared yields a
            // mail.
            Assert.Equal((0, "2"), Host("add", "Requests", "Title=Pens"));
            Assert.Equal((0, "1"), Host("update", "Requests", "1", "Assigned To="));
            Assert.Empty(Directory.GetFiles(Drop));

            Assert.Equal((0, "3"), Host("add", "Requests", "Title=Printer & <toner>", "Status=", "Assigned To=2;#Bob Jones"));
            string file = Assert.Single(Directory.GetFiles(Drop));
            MimeMessage mail = MimeMessage.Load(file);
            SPWeb web = SPContext.Current.Web;
            Assert.Equal("bob@localhost", mail.To.Mailboxes.Single().Address);
            Assert.EndsWith(" -:-(" + web.ID + "," + web.Lists["Requests"].ID + ",3)", mail.Subject);
            // Values are HTML-encoded, and the empty Status still gets its own row.
            Assert.Contains("<tr><td>Title:  Printer &amp; &lt;toner&gt;</td></tr><tr></tr><tr><td>Status:  </td></tr>", mail.HtmlBody);
            string links = "An <a href='http://localhost/sites/requests/Lists/Requests/DispForm.aspx?ID=3'>item</a> in the <a href='http://localhost/sites/requests/Lists/Requests/AllItems.aspx'>";
            Assert.Contains(links, mail.HtmlBody);

            // The drop is emptied so that the update's mail can be asserted as the single file.
            File.Delete(file);
            Assert.Equal((0, "3"), Host("update", "Requests", "3", "Status=Done"));
            Assert.Contains(links, MimeMessage.Load(Assert.Single(Directory.GetFiles(Drop))).HtmlBody);
        }
    }
}
