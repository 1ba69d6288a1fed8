// Stand-in for SharePoint's server object model, not SharePoint itself: the members the event
// receiver calls, and those a host needs to raise its events, over the site file (SiteFile).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverStatus { Continue, CancelNoError, CancelWithError }

    public class SPItemEventReceiver
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
    }

    /// <summary>
    /// What the host hands a receiver: the list, the saved item (none before an add) and the
    /// new values by internal name.
    /// </summary>
    public class SPItemEventProperties
    {
        public SPList List { get; set; }
        public SPListItem ListItem { get; set; }
        public Hashtable AfterProperties { get; } = new Hashtable();
        public string ErrorMessage { get; set; }
        public SPEventReceiverStatus Status { get; set; }
        public string ListTitle => List.Title;
        public Guid ListId => List.ID;
        public int ListItemId => ListItem == null ? 0 : ListItem.ID;
        public SPWeb Web => List.ParentWeb;
    }

    /// <summary>
    /// The site the host runs in: the one in SHAREPOINT_SITE_FILE.
    /// </summary>
    public class SPContext
    {
        /// <summary>
        /// This stub always gives a context, whereas SharePoint's SPContext.Current is null outside
        /// a web request, such as in a console host.
        /// </summary>
        public static SPContext Current => new SPContext();
        public SPWeb Web => new SPSite(new SiteFile(null)).RootWeb;
    }

    public class SPSite
    {
        internal readonly SiteFile File;

        /// <summary>
        /// Only the site's own URL, ignoring case and a trailing slash, opens here. SharePoint's
        /// SPSite constructor also opens the site collection for the URL of a page or subsite
        /// inside it.
        /// </summary>
        public SPSite(string url) : this(new SiteFile(url ?? throw new ArgumentNullException(nameof(url)))) { }

        internal SPSite(SiteFile file)
        {
            File = file;
            RootWeb = new SPWeb(this);
        }

        public SPWeb RootWeb { get; }

        public string MakeFullUrl(string strUrl) => new Uri(new Uri(RootWeb.Url), strUrl).AbsoluteUri;
    }

    public class SPWeb
    {
        internal SPWeb(SPSite site)
        {
            Site = site;
            Lists = new SPListCollection(this);
        }

        public SPSite Site { get; }
        public SPListCollection Lists { get; }
        public Guid ID => Guid.Parse((string)Site.File.Web.Attribute("ID"));
        public string Url => (string)Site.File.Site.Attribute("Url");
    }

    public class SPListCollection
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPList this[string title] =>
            new SPList(web, SiteFile.ListByTitle(web.Site.File.Web, title)
                ?? throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'."));
    }

    public class SPList
    {
        internal readonly XElement El;

        internal SPList(SPWeb web, XElement el)
        {
            ParentWeb = web;
            El = el;
        }

        public SPWeb ParentWeb { get; }
        public string Title => (string)El.Attribute("Title");
        public Guid ID => Guid.Parse((string)El.Attribute("ID"));
        public SPFieldCollection Fields => new SPFieldCollection(El.Elements("Field").Select(f => new SPField((string)f.Attribute("Title"), (string)f.Attribute("InternalName"))));
        public SPView DefaultView => new SPView();
        public string DefaultDisplayFormUrl => ServerRelativeUrl + "/DispForm.aspx";
        public string DefaultViewUrl => ServerRelativeUrl + "/AllItems.aspx";
        private string ServerRelativeUrl => new Uri(ParentWeb.Url).AbsolutePath.TrimEnd('/') + "/Lists/" + Title;

        public SPListItem AddItem() => new SPListItem(this, new XElement("Item"));

        public SPListItem GetItemById(int id) =>
            new SPListItem(this, SiteFile.ById(El.Elements("Item"), id) ?? throw new ArgumentException("Item does not exist."));

        /// <summary>
        /// The items that match the query's CAML &lt;Where&gt;&lt;Eq&gt;, or all items without one.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            // Only an Eq directly under Where is used, and it is compared as text. Any other CAML,
            // such as And, Or or Contains, is ignored and gives all items, whereas SharePoint
            // applies the full query.
            XElement eq = XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where")?.Element("Eq");
            var items = new SPListItemCollection();
            foreach (XElement el in El.Elements("Item"))
            {
                var item = new SPListItem(this, el);
                if (eq == null || Convert.ToString(item[(string)eq.Element("FieldRef").Attribute("Name")]) == eq.Element("Value").Value)
                {
                    items.Add(item);
                }
            }
            return items;
        }
    }

    public class SPView { }

    public class SPQuery
    {
        public SPQuery(SPView view) { }

        public string Query { get; set; }
    }

    public class SPField
    {
        internal SPField(string title, string internalName)
        {
            Title = title;
            InternalName = internalName;
        }

        public string Title { get; }
        public string InternalName { get; }
    }

    public class SPFieldCollection : List<SPField>
    {
        internal SPFieldCollection(IEnumerable<SPField> fields) : base(fields) { }

        public SPField this[string title] => Find(f => f.Title == title) ?? throw new ArgumentException("Field '" + title + "' does not exist.");
    }

    public class SPListItemCollection : List<SPListItem> { }

    public class SPListItem
    {
        private readonly SPList list;
        private readonly XElement el;

        internal SPListItem(SPList list, XElement el)
        {
            this.list = list;
            this.el = el;
        }

        public int ID => (int?)el.Attribute("ID") ?? 0;

        /// <summary>
        /// A field's value by title or internal name; an empty value reads as null.
        /// </summary>
        public object this[string name]
        {
            get
            {
                if (name == "ID")
                {
                    return ID;
                }
                string value = (string)el.Attribute(Field(name));
                return value == "" ? null : value;
            }
            set => el.SetAttributeValue(Field(name), value == null ? null : Convert.ToString(value));
        }

        private string Field(string name) => SiteFile.FieldName(list.El, name) ?? throw new ArgumentException("Column '" + name + "' does not exist.");

        /// <summary>
        /// Writes the item to the site file; a new item gets the next ID.
        /// </summary>
        public void Update()
        {
            if (el.Parent == null)
            {
                // A new item gets one more than the highest ID present, so the ID of a deleted
                // last item is used again. SharePoint never reuses a list's item IDs.
                el.SetAttributeValue("ID", list.El.Elements("Item").Select(i => (int)i.Attribute("ID")).DefaultIfEmpty().Max() + 1);
                list.El.Add(el);
            }
            list.ParentWeb.Site.File.Save();
        }
    }

    /// <summary>
    /// A user field's value, "id;#name", resolved to the site user with that ID.
    /// </summary>
    public class SPFieldUserValue
    {
        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            XElement user = SiteFile.ById(web.Site.File.Site.Elements("User"), fieldValue.Split(";#")[0]);
            User = user == null ? null : new SPUser((string)user.Attribute("Email"));
        }

        public SPUser User { get; }
    }

    public class SPUser
    {
        internal SPUser(string email) { Email = email; }

        public string Email { get; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>
        /// Sends the mail from the site's sender address, written as a .eml file into the folder
        /// named by SHAREPOINT_MAIL_DROP.
        /// </summary>
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            using var mail = new MailMessage((string)web.Site.File.Site.Attribute("Sender"), messageHeaders["to"].Replace(';', ','), messageHeaders["subject"], messageBody);
            mail.IsBodyHtml = Convert.ToString(messageHeaders["content-type"]).Contains("text/html");
            using var smtp = new SmtpClient
            {
                DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
                PickupDirectoryLocation = Environment.GetEnvironmentVariable("SHAREPOINT_MAIL_DROP")
            };
            smtp.Send(mail);
            // This stub always returns true, and a failed send throws. SharePoint's
            // SPUtility.SendEmail returns false when sending fails.
            return true;
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s) => WebUtility.HtmlEncode(s);
    }
}
