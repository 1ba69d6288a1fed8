using System;
using System.Collections;
using ImapX;
using ImapX.Collections;
using System.Net;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Configuration;

namespace ReadEmail
{
    class Program
    {
        static Dictionary<string, string> MailSettings;
        static void Main(string[] args)
        {
            Hashtable settings = (Hashtable)ConfigurationManager.GetSection("MailSettings");
            string Title = String.Empty;
            MailSettings = settings.Cast<DictionaryEntry>().ToDictionary(d => (string)d.Key, d => (string)d.Value);
            var client = new ImapClient(MailSettings["MailExchangeServer"], Convert.ToInt32(MailSettings["Port"]), true, true);
            if (client.Connect())
            {
                if (client.Login(MailSettings["UserName"], MailSettings["Password"]))
                {
                    Folder vMailBox = client.Folders["INBOX"];
                    var unSeenEmail = vMailBox.Search("UNSEEN", ImapX.Enums.MessageFetchMode.Full, -1);
                    foreach (var email in unSeenEmail)
                    {
                        UpdateListItemComments(Title, email);
                        // Each message adds a 30-second pause, so ten unseen messages take at
                        // least five minutes.
                        System.Threading.Thread.Sleep(30000);
                    }
                }
            }
            client.Logout();
        }

        static Dictionary<string, string> ParseEmail(ImapX.Message oEmail)
        {
            Dictionary<string, string> parsedEmail = new Dictionary<string, string>();
 
            string Subject = oEmail.Subject;

            // A separator at position 0 counts as absent, as does a missing one.
            if (Subject.IndexOf(MailSettings["Separator"]) > 0) //Checking if its the report email
            {
                if (oEmail.Body.Text.IndexOf(MailSettings["MailReplySeparator"]) > 0)
                {
                    parsedEmail["HasValidData"] = "true";
                    // Separator is applied here as a case-insensitive regex pattern, while the
                    // check above matched it as a plain, case-sensitive string.
                    string DataLevelDelimiter = Regex.Split(Subject, MailSettings["Separator"], RegexOptions.IgnoreCase)[1];
                    // The subject needs at least three comma-separated parts. For example,
                    // "(webGuid, listGuid, 42)" gives WebId "webGuid", ListId "listGuid" and
                    // ItemId "42".
                    if (DataLevelDelimiter.IndexOf(',') > 0 && DataLevelDelimiter.Split(',').Length > 2)
                    {
                        parsedEmail["WebId"] = DataLevelDelimiter.Split(',')[0].Replace('(', ' ').TrimStart();
                        parsedEmail["ListId"] = DataLevelDelimiter.Split(',')[1].Replace('(', ' ').TrimStart();
                        parsedEmail["ItemId"] = DataLevelDelimiter.Split(',')[2].Replace(')', ' ').TrimEnd();
                        parsedEmail["Comment"] = "<br><b>" + WebUtility.HtmlEncode(oEmail.From.DisplayName) + "</b> " + oEmail.Date.Value.ToString("M/d/yyyy hh:mm tt") + "<br><br>" + RemoveHeader(WebUtility.HtmlEncode(Regex.Split(oEmail.Body.Text, MailSettings["MailReplySeparator"])[0]), 6);
                        //Setting the appended comment in this step
                    }
                    else
                    {
                        parsedEmail["HasValidData"] = "false";
                    }
                }
                else
                {
                    parsedEmail["HasValidData"] = "false";
                }
            }
            else
            {
                parsedEmail["HasValidData"] = "false";
            }

            return parsedEmail;
        }

        static string RemoveHeader(string originalstring, int numberOfLines)
        { 
            //Original Email body have an unwanted list of lines in the end. Removing the same. 
            List<string> lines = Regex.Split(originalstring, Environment.NewLine).ToList();          
            // This always drops the last seven lines. Take with a count of zero or less yields
            // nothing, so a body of seven lines or fewer becomes an empty comment.
            IEnumerable<string> roi = lines.Take(lines.Count - 7);
            string header = String.Join("<br/>", roi);
            return header;
        }

        static void UpdateListItemComments(string Title, ImapX.Message oEmail)
        {
            using ClientContext ctx = new ClientContext(MailSettings["SiteURL"]);
            ctx.Credentials = new NetworkCredential(MailSettings["SharePointUserName"], MailSettings["SharePointPassword"]);

            Site spSite = ctx.Site;
            ctx.Load(spSite);

            Dictionary<string, string> parsedEmail = ParseEmail(oEmail);
            if (parsedEmail["HasValidData"] == "true")
            {

                Web web2 = spSite.OpenWebById(new Guid(parsedEmail["WebId"]));
                List list = web2.Lists.GetById(new Guid(parsedEmail["ListId"]));
                ListItem ItemToUpdate = list.GetItemById(Convert.ToInt32(parsedEmail["ItemId"]));

                ctx.Load(list);
                ctx.Load(ItemToUpdate);
                // This round trip must come before the config lookup, because list.Title is
                // compared below and is only available once loaded.
                ctx.ExecuteQuery();

                List MailConfigList = web2.Lists.GetByTitle("Email Connector Configuration");
                ctx.Load(MailConfigList);

                ListItemCollection ConfigItems = MailConfigList.GetItems(CamlQuery.CreateAllItemsQuery());
                ctx.Load(ConfigItems);
                ctx.ExecuteQuery();

                string DiscussionsFieldName = string.Empty;
                
                foreach (ListItem item in ConfigItems)
                {
                    // The first config row whose Title equals the list title wins. With no match,
                    // the field name stays empty.
                    if (Convert.ToString(item["Title"]) == list.Title)
                    {
                        DiscussionsFieldName = Convert.ToString(item["DiscussionFieldName"]);
                        break;
                    }
                }


                ItemToUpdate.ParseAndSetFieldValue(DiscussionsFieldName, parsedEmail["Comment"]);
                ItemToUpdate.Update();
                ctx.ExecuteQuery();
                // Only messages that updated an item are marked seen. Invalid or failed ones stay
                // UNSEEN and are picked up again on the next run.
                oEmail.Seen = true;

            }
        }
    } 
}
