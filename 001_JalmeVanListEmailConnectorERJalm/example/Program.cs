// Example host: does SharePoint's part around a save for the event receiver, on the SharePoint
// stand-in's site (SHAREPOINT_SITE_FILE).
//   add "<list title>" "<field title>=<value>" ...
//   update "<list title>" <id> "<field title>=<value>" ...
using System;
using System.Collections;
using System.Linq;
using Microsoft.SharePoint;
using JalmeVan.ListEmailConnector.ER_JalmeVanListEmailConnector;

namespace ListEmailConnectorHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool update = args[0] == "update";
            SPList list = SPContext.Current.Web.Lists[args[1]];
            SPListItem item = update ? list.GetItemById(Convert.ToInt32(args[2])) : list.AddItem();

            // The edit form sends every field, so an update starts from the item's current values.
            var properties = new SPItemEventProperties { List = list, ListItem = update ? item : null };
            if (update)
            {
                foreach (SPField field in list.Fields)
                {
                    properties.AfterProperties[field.InternalName] = item[field.InternalName];
                }
            }
            foreach (string pair in args.Skip(update ? 3 : 2))
            {
                int eq = pair.IndexOf('=');
                properties.AfterProperties[list.Fields[pair.Substring(0, eq)].InternalName] = pair.Substring(eq + 1);
            }

            var receiver = new ER_JalmeVanListEmailConnector();
            if (update)
            {
                receiver.ItemUpdating(properties);
            }
            else
            {
                receiver.ItemAdding(properties);
            }
            if (properties.Status == SPEventReceiverStatus.CancelWithError)
            {
                Console.Error.WriteLine(properties.ErrorMessage);
                return 1;
            }

            foreach (DictionaryEntry value in properties.AfterProperties)
            {
                item[(string)value.Key] = value.Value;
            }
            item.Update();
            var saved = new SPItemEventProperties { List = list, ListItem = item };
            if (update)
            {
                receiver.ItemUpdated(saved);
            }
            else
            {
                receiver.ItemAdded(saved);
            }
            Console.WriteLine(item.ID);
            return 0;
        }
    }
}
