// Stand-in for SharePoint's farm store: it reads the site's App_Data/SharePoint.xml, which holds the farm's build
// version, the My Site host, the signed-in user, the site's title, users and groups, Active Directory's domain
// groups, and the user profiles with their property definitions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class FarmData
    {
        private static XElement root;

        internal static XElement Root
        {
            get
            {
                if (root == null)
                {
                    root = XElement.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "SharePoint.xml"));
                }
                return root;
            }
        }

        internal static string Get(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? null : attribute.Value;
        }

        internal static string[] List(XElement element, string name)
        {
            return (Get(element, name) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // "i:0#.w|contoso\alice" and "CONTOSO\alice" name the same account.
        internal static string Account(string login)
        {
            return login.Substring(login.LastIndexOf('|') + 1);
        }

        internal static XElement DomainGroup(string name)
        {
            return Root.Elements("domainGroup").FirstOrDefault(g => Same(Get(g, "name"), name));
        }
    }
}
