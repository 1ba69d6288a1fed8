// Stand-in for SharePoint, not SharePoint itself: one site kept in the XML file named by the
// setting SHAREPOINT_SITE_FILE, opened by both object model stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal class SiteFile
    {
        private readonly string path = Environment.GetEnvironmentVariable("SHAREPOINT_SITE_FILE");
        internal readonly XDocument Doc;

        /// <summary>
        /// Opens the site; a url other than the site's fails. A null url is the site the host runs in.
        /// </summary>
        internal SiteFile(string url)
        {
            Doc = XDocument.Load(path);
            if (url != null && !string.Equals(url.TrimEnd('/'), (string)Site.Attribute("Url"), StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException("The site " + url + " could not be found.");
            }
        }

        internal XElement Site => Doc.Root;
        internal XElement Web => Doc.Root.Element("Web");

        internal void Save() => Doc.Save(path);

        internal static XElement ById(IEnumerable<XElement> elements, object id) =>
            elements.FirstOrDefault(e => string.Equals((string)e.Attribute("ID"), id.ToString(), StringComparison.OrdinalIgnoreCase));

        internal static XElement ListByTitle(XElement web, string title) =>
            web.Elements("List").FirstOrDefault(l => (string)l.Attribute("Title") == title);

        /// <summary>
        /// The internal name of the list's field whose title or internal name is given; null if none.
        /// </summary>
        internal static string FieldName(XElement list, string name) =>
            (string)list.Elements("Field").FirstOrDefault(f => (string)f.Attribute("Title") == name || (string)f.Attribute("InternalName") == name)?.Attribute("InternalName");
    }
}
