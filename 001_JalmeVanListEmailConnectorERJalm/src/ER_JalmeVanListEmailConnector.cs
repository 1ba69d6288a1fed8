/*
 * Validates and acts on rows of the "Email Connector Configuration" list, which name a target list
 * in the same web and comma-separated field titles for recipients, updates and mail content. When
 * a configuration row is added or edited, ItemAdding and ItemUpdating check that every named field
 * exists in the target list and cancel the save with an error otherwise. When an item is added or
 * updated in a list, ItemAdded and ItemUpdated find its configuration row by list title, build an
 * HTML table from the configured fields and pass it to SendMail2. SendMail2 sends the message
 * through SPUtility.SendEmail as HTML.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace JalmeVan.ListEmailConnector.ER_JalmeVanListEmailConnector
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class ER_JalmeVanListEmailConnector : SPItemEventReceiver
    {
        /// <summary>
        /// Runs before a new row is saved, so the AfterProperties hold the values being entered and
        /// the save can still be cancelled.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            base.ItemAdding(properties);
            // An exception from any step below goes to the catch, which cancels the save. This
            // includes the configuration list lacking one of the display names passed to
            // Fields[...], or the target list not existing in this web.
            try
            {
                // Items added to any other list pass through with no checks.
                if (properties.ListTitle == "Email Connector Configuration")
                {
                    string lstname = properties.List.Fields["ListName"].InternalName;
                    // Convert.ToString turns a missing value into an empty string, so the Split
                    // calls below never get null.
                    string lstname1 = Convert.ToString(properties.AfterProperties[lstname]);

                    string fieldstoinclude = properties.List.Fields["Fields Name to include in Email"].InternalName;
                    string fieldstoinclude1 = Convert.ToString(properties.AfterProperties[fieldstoinclude]);

                    string fieldname_sendemailto = properties.List.Fields["Field Name Send Email To"].InternalName;
                    string fieldname_sendemailto1 = Convert.ToString(properties.AfterProperties[fieldname_sendemailto]);
                    // Split keeps the spaces around each name and drops only empty entries.
                    // "Owner,,Status" gives ["Owner","Status"], but "Owner, Status" gives
                    // ["Owner"," Status"], and " Status" will not match a field titled "Status".
                    string[] fieldname_sendemailto2 = fieldname_sendemailto1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    string fieldname_updatebyemail = properties.List.Fields["Field Name Update By Email"].InternalName;
                    string fieldname_updatebyemail1 = Convert.ToString(properties.AfterProperties[fieldname_updatebyemail]);
                    string[] fieldname_updatebyemail2 = fieldname_updatebyemail1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    string[] fieldstoinclude2 = fieldstoinclude1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    // The target list is looked up by its title in the current web, using the
                    // ListName value being saved.
                    SPList oListName = properties.Web.Lists[lstname1];
                    bool chkfieldupdatebyemail = false;

                    // The flag is reset for each name and the loop stops at the first name that is
                    // not found, so the flag ends true only if every name matched. An empty
                    // setting gives an empty array, the loop never runs, the flag stays false, and
                    // the row is rejected.
                    foreach (string _fieldname_updatebyemail in fieldname_updatebyemail2)
                    {
                        chkfieldupdatebyemail = false;
                        foreach (SPField spfield in oListName.Fields)
                        {
                            // Matching is on the display Title with ordinal, case-sensitive
                            // equality. A field's internal name does not match unless it equals
                            // the title exactly.
                            if (spfield.Title == _fieldname_updatebyemail)
                            {
                                chkfieldupdatebyemail = true;
                                break;
                            }

                        }
                        if (!chkfieldupdatebyemail)
                        {
                            break;
                        }
                    }
                    if (!chkfieldupdatebyemail)
                    {
                        // The message quotes the whole comma-separated setting, not the single
                        // name that failed.
                        throw new Exception(fieldname_updatebyemail1 + " Field Not found in " + lstname1);
                    }

                    // The recipient names are checked only after the update-by-email names have
                    // passed, so at most one missing group is reported per save.
                    bool chkfieldsendemailto = false;

                    foreach (string _fieldname_sendemailto in fieldname_sendemailto2)
                    {
                        chkfieldsendemailto = false;
                        foreach (SPField spfield in oListName.Fields)
                        {
                            if (spfield.Title == _fieldname_sendemailto)
                            {
                                chkfieldsendemailto = true;
                                break;
                            }

                        }
                        if (!chkfieldsendemailto)
                        {
                            break;
                        }
                    }
                    if (!chkfieldsendemailto)
                    {
                        throw new Exception(fieldname_sendemailto1 + " Field Not found in " + lstname1);
                    }



                    bool chkfieldstoinclude = false;

                    // The same all-or-stop check is applied to the fields that will appear in the
                    // mail body.
                    foreach (string _fieldstoinclude in fieldstoinclude2)
                    {
                        chkfieldstoinclude = false;
                        foreach (SPField spfield in oListName.Fields)
                        {
                            if (spfield.Title == _fieldstoinclude)
                            {
                                chkfieldstoinclude = true;
                                break;
                            }

                        }
                        if (!chkfieldstoinclude)
                        {
                            break;
                        }
                    }
                    if (!chkfieldstoinclude)
                    {
                        throw new Exception("Fields Not found in " + lstname1);
                    }

                }
            }
            catch (Exception ex)
            {
                // The message from the thrown exception is shown to the user as the reason the
                // save failed.
                properties.ErrorMessage = ex.Message;
                // CancelWithError stops the add, so an invalid configuration row is never stored.
                properties.Status = SPEventReceiverStatus.CancelWithError;
            }
        }
        /// <summary>
        /// Runs before an edited row is saved and applies the same three checks to the edited
        /// values in AfterProperties. It differs from ItemAdding only in the message for a missing
        /// include field.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            base.ItemUpdating(properties);
            try
            {
                if (properties.ListTitle == "Email Connector Configuration")
                {

                    // Fields[...] is indexed by display name and returns the internal name, which
                    // is the key AfterProperties uses.
                    string lstname = properties.List.Fields["ListName"].InternalName;

                    string lstname1 = Convert.ToString(properties.AfterProperties[lstname]);

                    string fieldstoinclude = properties.List.Fields["Fields Name to include in Email"].InternalName;
                    string fieldstoinclude1 = Convert.ToString(properties.AfterProperties[fieldstoinclude]);

                    string fieldname_sendemailto = properties.List.Fields["Field Name Send Email To"].InternalName;
                    string fieldname_sendemailto1 = Convert.ToString(properties.AfterProperties[fieldname_sendemailto]);
                    string[] fieldname_sendemailto2 = fieldname_sendemailto1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    string fieldname_updatebyemail = properties.List.Fields["Field Name Update By Email"].InternalName;
                    string fieldname_updatebyemail1 = Convert.ToString(properties.AfterProperties[fieldname_updatebyemail]);
                    string[] fieldname_updatebyemail2 = fieldname_updatebyemail1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    string[] fieldstoinclude2 = fieldstoinclude1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    SPList oListName = properties.Web.Lists[lstname1];
                    bool chkfieldupdatebyemail = false;

                    foreach (string _fieldname_updatebyemail in fieldname_updatebyemail2)
                    {
                        chkfieldupdatebyemail = false;
                        foreach (SPField spfield in oListName.Fields)
                        {
                            if (spfield.Title == _fieldname_updatebyemail)
                            {
                                chkfieldupdatebyemail = true;
                                break;
                            }

                        }
                        if (!chkfieldupdatebyemail)
                        {
                            break;
                        }
                    }
                    if (!chkfieldupdatebyemail)
                    {
                        throw new Exception(fieldname_updatebyemail1 + " Field Not found in " + lstname1);
                    }

                    bool chkfieldsendemailto = false;

                    foreach (string _fieldname_sendemailto in fieldname_sendemailto2)
                    {
                        chkfieldsendemailto = false;
                        foreach (SPField spfield in oListName.Fields)
                        {
                            if (spfield.Title == _fieldname_sendemailto)
                            {
                                chkfieldsendemailto = true;
                                break;
                            }

                        }
                        if (!chkfieldsendemailto)
                        {
                            break;
                        }
                    }
                    if (!chkfieldsendemailto)
                    {
                        throw new Exception(fieldname_sendemailto1 + " Field Not found in " + lstname1);
                    }



                    bool chkfieldstoinclude = false;

                    foreach (string _fieldstoinclude in fieldstoinclude2)
                    {
                        chkfieldstoinclude = false;
                        foreach (SPField spfield in oListName.Fields)
                        {
                            if (spfield.Title == _fieldstoinclude)
                            {
                                chkfieldstoinclude = true;
                                break;
                            }

                        }
                        if (!chkfieldstoinclude)
                        {
                            break;
                        }
                    }
                    if (!chkfieldstoinclude)
                    {
                        throw new Exception(fieldstoinclude1 + " one of the Field Not found in " + lstname1);
                    }

                }
            }
            catch (Exception ex)
            {
                properties.ErrorMessage = ex.Message;
                properties.Status = SPEventReceiverStatus.CancelWithError;
            }
        }
        /// <summary>
        /// Runs after an item is saved in any list this receiver is attached to. It mails the
        /// recipient named in the item when a configuration row exists for that list.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);

            string fieldname_sendemailto = string.Empty;
            string fieldstoinclude1 = string.Empty;
            string itemtoken = string.Empty;
            string strbody = string.Empty;
            string strtable = string.Empty;

            // The configuration list must exist in the same web under this exact title.
            SPList oConfigList = properties.Web.Lists["Email Connector Configuration"];                  
            SPQuery query = new SPQuery(oConfigList.DefaultView);
            // SecurityElement.Escape replaces characters such as & and < in the list title, so the
            // CAML stays well-formed. The query keeps configuration rows whose Title equals the
            // current list's title.
            query.Query = "<Where><Eq><FieldRef Name='Title' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(properties.ListTitle) + "</Value></Eq></Where>";
            SPListItemCollection items = oConfigList.GetItems(query);
            // A list with no configuration row sends no mail.
            if (items.Count > 0)
            {
                // The recipient field name and the include list are read from the first returned
                // row and then used for every matching row below.
                fieldname_sendemailto = Convert.ToString(items[0]["Field Name Send Email To"]);
                fieldstoinclude1 = Convert.ToString(items[0]["Fields Name to include in Email"]);

                // The token joins the web ID, list ID and item ID. For item 7 it reads "-:-(<web
                // guid>,<list guid>,7)" and is appended to the subject.
                itemtoken = "-:-(" + properties.Web.ID + "," + properties.ListId + "," + properties.ListItemId + ")";

                
                foreach (SPListItem item in items)
                {
                    // A row is used only when its ListName value also equals the current list's
                    // title, so a row whose Title matches but whose ListName differs sends
                    // nothing.
                    if (properties.ListTitle == Convert.ToString(item["ListName"]))
                    {
                        string[] fieldstoinclude2 = fieldstoinclude1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        // Each configured name is read through the item's string indexer. The
                        // names must match fields of this list, which is what ItemAdding and
                        // ItemUpdating checked when the configuration was saved.
                        foreach (string fieldnew in fieldstoinclude2)
                        {
                            // Names and values are HTML-encoded because they go into an HTML body.
                            strtable = strtable + "<tr><td>" + SPHttpUtility.HtmlEncode(fieldnew) + ":  " + SPHttpUtility.HtmlEncode(Convert.ToString(properties.ListItem[fieldnew])) + "</td></tr><tr></tr>";

                        }
                        string title = Convert.ToString(properties.ListItem["Title"]);

                        // MakeFullUrl turns the server-relative form and view URLs into absolute
                        // ones, so the links work when opened from a mail client.
                        string urldisplay = properties.Web.Site.MakeFullUrl(properties.List.DefaultDisplayFormUrl);
                        string urllist = properties.Web.Site.MakeFullUrl(properties.List.DefaultViewUrl);
                        // The first table row is a fixed marker line, followed by a link to the
                        // item's display form (for ID 7, "<display form url>?ID=7"), a link to the
                        // list's default view and the field table. The link text "Requests" is
                        // fixed whatever the list is called.
                        strbody = "<html><div style=\"font-size: 12pt; font-family:Segoe UI;\"><table style=\"font-size: 12pt; font-family:Segoe UI;\"><tr><td>--Write ABOVE THIS LINE to post a reply--</td></tr><tr><td>An <a href='" + urldisplay + "?ID=" + properties.ListItem["ID"].ToString() + "'>item</a> in the <a href='" + urllist + "'>Requests</a> list has been created/updated. </td> </tr>" + strtable + "</table></div></html>";

                        // The user field value has the form "id;#name". SPFieldUserValue resolves
                        // it to the SPUser whose Email becomes the recipient. An empty field sends
                        // no mail.
                        if (properties.ListItem[fieldname_sendemailto] == null)
                        {
                            continue;
                        }
                        // SPFieldUserValue is built against this web so that its User property can
                        // be resolved to an SPUser.
                        SPFieldUserValue userVal = new SPFieldUserValue(properties.Web, properties.ListItem[fieldname_sendemailto].ToString());
                        SPUser spUser = userVal.User;
                        string mailTo = spUser.Email;
                        // For list "Tasks" and title "Printer", the subject is "Tasks Request
                        // Printer -:-(<web>,<list>,<id>)".
                        SendMail2(properties.Web, mailTo, properties.ListTitle + " Request " +
                          title + " " + itemtoken, strbody, properties.ListTitle, itemtoken);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after an existing item is saved and builds the same body and subject as ItemAdded,
        /// so the wording "created/updated" covers both events.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            base.ItemUpdated(properties);

            string fieldname_sendemailto = string.Empty;
            string fieldstoinclude1 = string.Empty;
            string itemtoken = string.Empty;
            string strbody = string.Empty;
            string strtable = string.Empty;

            SPList oConfigList = properties.Web.Lists["Email Connector Configuration"];
            SPQuery query = new SPQuery(oConfigList.DefaultView);
            // The same escaped CAML filter as in ItemAdded selects configuration rows by the
            // list's title.
            query.Query = "<Where><Eq><FieldRef Name='Title' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(properties.ListTitle) + "</Value></Eq></Where>";
            SPListItemCollection items = oConfigList.GetItems(query);
            if (items.Count > 0)
            {
                fieldname_sendemailto = Convert.ToString(items[0]["Field Name Send Email To"]);
                fieldstoinclude1 = Convert.ToString(items[0]["Fields Name to include in Email"]);

                // The token is built the same way as in ItemAdded, so repeated mails about one
                // item carry the same token in their subjects.
                itemtoken = "-:-(" + properties.Web.ID + "," + properties.ListId + "," + properties.ListItemId + ")";
                foreach (SPListItem item in items)
                {

                    // Rows whose ListName does not equal the current list's title are skipped, as
                    // in ItemAdded.
                    if (properties.ListTitle == Convert.ToString(item["ListName"]))
                    {
                        string[] fieldstoinclude2 = fieldstoinclude1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        foreach (string fieldnew in fieldstoinclude2)
                        {
                            strtable = strtable + "<tr><td>" + SPHttpUtility.HtmlEncode(fieldnew) + ":  " + SPHttpUtility.HtmlEncode(Convert.ToString(properties.ListItem[fieldnew])) + "</td></tr><tr></tr>";

                        }
                        string title = Convert.ToString(properties.ListItem["Title"]);

                        // Absolute URLs are built the same way as in ItemAdded, for links that
                        // work outside SharePoint.
                        string urldisplay = properties.Web.Site.MakeFullUrl(properties.List.DefaultDisplayFormUrl);
                        string urllist = properties.Web.Site.MakeFullUrl(properties.List.DefaultViewUrl);
                        strbody = "<html><div style=\"font-size: 12pt; font-family:Segoe UI;\"><table style=\"font-size: 12pt; font-family:Segoe UI;\"><tr><td>--Write ABOVE THIS LINE to post a reply--</td></tr><tr><td>An <a href='" + urldisplay + "?ID=" + properties.ListItem["ID"].ToString() + "'>item</a> in the <a href='" + urllist + "'>Requests</a> list has been created/updated. </td> </tr>" + strtable + "</table></div></html>";

                        // An item whose recipient field is empty produces no mail for this row.
                        if (properties.ListItem[fieldname_sendemailto] == null)
                        {
                            continue;
                        }
                        // The raw user field value is resolved through this web to the user whose
                        // Email is the recipient.
                        SPFieldUserValue userVal = new SPFieldUserValue(properties.Web, properties.ListItem[fieldname_sendemailto].ToString());
                        SPUser spUser = userVal.User;
                        string mailTo = spUser.Email;
                        SendMail2(properties.Web, mailTo, properties.ListTitle + " Request " +
                          title + " " + itemtoken, strbody, properties.ListTitle, itemtoken);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one HTML message through the web's outgoing mail settings. Only the web,
        /// recipient, subject and body reach SPUtility.SendEmail, and any exception from the send
        /// is thrown again to the caller.
        /// </summary>
        public void SendMail2(SPWeb web, string to, string subject, string body, string listname, string frmadd)
        {
            try
            {
                // StringDictionary holds the mail headers that SendEmail reads by name. It stores
                // keys in lower case, which matches the header names used here.
                var props = new System.Collections.Specialized.StringDictionary();
                //to - To group addresses, can be multi and semicolon  delimited
                props.Add("to", to);
                //subject- Email subject
                props.Add("subject", subject);
                // The content-type header makes the mail client render the body built by ItemAdded
                // and ItemUpdated as HTML rather than as markup text.
                props.Add("content-type", "text/html");
                // The message goes through the SMTP server set for the web application that
                // contains this web.
                SPUtility.SendEmail(web, props, body);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
