// Stand-in for SharePoint's client object model, not SharePoint itself: the members ReadEmail
// calls, over the site file (SiteFile). Objects are looked up and changes written by
// ExecuteQuery, where an unknown web, list or item fails.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class ClientObject
    {
        internal readonly ClientContext Context;
        private readonly Func<XElement> find;
        private XElement el;

        internal ClientObject(ClientContext context, Func<XElement> find)
        {
            Context = context;
            this.find = find;
        }

        internal XElement El => el ??= find() ?? throw new ServerException(GetType().Name + " does not exist. It may have been deleted by another user.");
    }

    public class ClientContext : IDisposable
    {
        internal readonly SiteFile File;
        private readonly List<ClientObject> loaded = new List<ClientObject>();
        private readonly List<ListItem> updated = new List<ListItem>();

        public ClientContext(string webFullUrl)
        {
            // The site file is read and its URL checked right here, so a wrong URL throws at
            // construction. SharePoint's ClientContext contacts the server only in ExecuteQuery.
            File = new SiteFile(webFullUrl);
            Site = new Site(this, () => File.Site);
        }

        /// <summary>
        /// This stub never reads these; SharePoint's client sends the credentials with each
        /// request.
        /// </summary>
        public ICredentials Credentials { get; set; }
        public Site Site { get; }

        public void Load<T>(T clientObject) where T : ClientObject => loaded.Add(clientObject);

        internal void Update(ListItem item) => updated.Add(item);

        public void ExecuteQuery()
        {
            loaded.ForEach(o => _ = o.El);
            updated.ForEach(i => i.Write());
            if (updated.Count > 0)
            {
                File.Save();
            }
            loaded.Clear();
            updated.Clear();
        }

        /// <summary>
        /// Drops the requests not yet sent by ExecuteQuery.
        /// </summary>
        public void Dispose()
        {
            loaded.Clear();
            updated.Clear();
        }
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context, Func<XElement> find) : base(context, find) { }

        public Web OpenWebById(Guid gWebId) => new Web(Context, () => SiteFile.ById(El.Elements("Web"), gWebId));
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, Func<XElement> find) : base(context, find) { }

        public ListCollection Lists => new ListCollection(Context, () => El);
    }

    public class ListCollection : ClientObject
    {
        internal ListCollection(ClientContext context, Func<XElement> find) : base(context, find) { }

        public List GetById(Guid id) => new List(Context, () => SiteFile.ById(El.Elements("List"), id));

        public List GetByTitle(string title) => new List(Context, () => SiteFile.ListByTitle(El, title));
    }

    public class List : ClientObject
    {
        internal List(ClientContext context, Func<XElement> find) : base(context, find) { }

        /// <summary>
        /// This can be read here without Load and ExecuteQuery. In SharePoint's client object
        /// model, an unloaded property throws until it has been fetched.
        /// </summary>
        public string Title => (string)El.Attribute("Title");

        public ListItem GetItemById(int id) => new ListItem(this, () => SiteFile.ById(El.Elements("Item"), id));

        public ListItemCollection GetItems(CamlQuery query) => new ListItemCollection(this);
    }

    /// <summary>
    /// Only the all-items query is made.
    /// </summary>
    public class CamlQuery
    {
        public static CamlQuery CreateAllItemsQuery() => new CamlQuery();
    }

    public class ListItemCollection : ClientObject, IEnumerable<ListItem>
    {
        private readonly List list;

        internal ListItemCollection(List list) : base(list.Context, () => list.El) { this.list = list; }

        public IEnumerator<ListItem> GetEnumerator() => El.Elements("Item").Select(e => new ListItem(list, () => e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ListItem : ClientObject
    {
        private readonly List list;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal ListItem(List list, Func<XElement> find) : base(list.Context, find) { this.list = list; }

        /// <summary>
        /// A field's value by internal name.
        /// </summary>
        public object this[string fieldName] => (string)El.Attribute(fieldName);

        public void ParseAndSetFieldValue(string fieldName, string value) => values[fieldName] = value;

        public void Update() => Context.Update(this);

        internal void Write()
        {
            foreach (var value in values)
            {
                El.SetAttributeValue(SiteFile.FieldName(list.El, value.Key) ?? throw new ServerException("Column '" + value.Key + "' does not exist."), value.Value);
            }
            values.Clear();
        }
    }
}
