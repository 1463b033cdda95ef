// Stand-in for SharePoint Server's object model: the farm, the current site and web, their users and groups,
// elevated code, principals in domain groups, and the filter interface of web part connections. It works from
// the data in App_Data/SharePoint.xml (see FarmData.cs); the site's URL comes from the request.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    // The real context gives the web at the request's path. This stub always gives
                    // the root web of the request's host.
                    context = new SPContext { Site = new SPSite(http.Request.Url.GetLeftPart(UriPartial.Authority)) };
                    context.Web = context.Site.RootWeb;
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }

        public SPSite Site { get; private set; }

        public SPWeb Web { get; private set; }
    }

    public class SPSite : IDisposable
    {
        public SPSite(string url)
        {
            Url = url.TrimEnd('/');
        }

        public string Url { get; private set; }

        public SPWeb RootWeb
        {
            get { return new SPWeb(this); }
        }

        // The site has one web, its root web.
        public SPWeb OpenWeb()
        {
            return RootWeb;
        }

        /// <summary>
        /// The real OpenWeb throws for an ID that names no web. This stub ignores the ID.
        /// </summary>
        public SPWeb OpenWeb(Guid id)
        {
            return RootWeb;
        }

        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        /// <summary>
        /// A real web's ID is stored with the web and stays the same. This stub makes a new one
        /// each time the application starts.
        /// </summary>
        private static readonly Guid RootWebID = Guid.NewGuid();

        internal SPWeb(SPSite site)
        {
            Site = site;
        }

        public SPSite Site { get; private set; }

        public string Url
        {
            get { return Site.Url; }
        }

        public Guid ID
        {
            get { return RootWebID; }
        }

        public string Title
        {
            get { return FarmData.Get(FarmData.Root, "title"); }
        }

        /// <summary>
        /// SharePoint's AllUsers also holds users who never joined the site. This stub returns the
        /// same users as SiteUsers.
        /// </summary>
        public SPUserCollection AllUsers
        {
            get { return SiteUsers; }
        }

        public SPUserCollection SiteUsers
        {
            get
            {
                SPUserCollection users = new SPUserCollection();
                users.AddRange(FarmData.Root.Elements("user").Select(u => new SPUser(u)));
                return users;
            }
        }

        public SPGroupCollection Groups
        {
            get { return new SPGroupCollection(this); }
        }

        // Whether the signed-in user is one of the site users that the data file marks siteAdmin="true".
        public bool UserIsSiteAdmin
        {
            get { return SiteUsers.Any(u => u.IsSiteAdmin && FarmData.Same(u.LoginName, HttpContext.Current.User.Identity.Name)); }
        }

        public void Dispose()
        {
        }
    }

    public class SPUser
    {
        internal SPUser(XElement user)
        {
            LoginName = FarmData.Get(user, "login");
            Name = FarmData.Get(user, "name");
            IsDomainGroup = FarmData.Get(user, "domainGroup") == "true";
            IsSiteAdmin = FarmData.Get(user, "siteAdmin") == "true";
        }

        public string LoginName { get; private set; }

        public string Name { get; private set; }

        public bool IsDomainGroup { get; private set; }

        public bool IsSiteAdmin { get; private set; }
    }

    public class SPUserCollection : List<SPUser>
    {
    }

    public class SPGroup
    {
        internal SPGroup(XElement group, SPUserCollection siteUsers)
        {
            string[] members = FarmData.List(group, "members");
            Users = new SPUserCollection();
            Users.AddRange(siteUsers.Where(u => members.Any(m => FarmData.Same(m, u.LoginName))));
        }

        public SPUserCollection Users { get; private set; }
    }

    public class SPGroupCollection
    {
        private readonly SPWeb web;

        internal SPGroupCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPGroup this[string name]
        {
            get { return Find("name", name); }
        }

        public SPGroup GetByID(int id)
        {
            return Find("id", id.ToString());
        }

        private SPGroup Find(string key, string value)
        {
            XElement group = FarmData.Root.Elements("group").FirstOrDefault(g => FarmData.Same(FarmData.Get(g, key), value));
            if (group == null) throw new ArgumentException("Group cannot be found: " + value);
            return new SPGroup(group, web.SiteUsers);
        }
    }

    /// <summary>
    /// SharePoint's enum also has None, DistributionList, SharePointGroup and All. This stub has
    /// only these two.
    /// </summary>
    public enum SPPrincipalType
    {
        User = 1,
        SecurityGroup = 4
    }

    public class SPPrincipalInfo
    {
        internal SPPrincipalInfo(string loginName, string displayName, SPPrincipalType principalType)
        {
            LoginName = loginName;
            DisplayName = displayName;
            PrincipalType = principalType;
        }

        public string LoginName { get; private set; }

        public string DisplayName { get; private set; }

        public SPPrincipalType PrincipalType { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        // The stand-in has one identity: elevated code runs as it is.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPServiceContext
    {
        public static SPServiceContext Current
        {
            get { return GetContext(SPContext.Current.Site); }
        }

        // One farm, one User Profile service: every site has the same context.
        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext();
        }
    }

    // Stand-in for SharePoint's sign-in: it sets the data file's user as the request's user.
    public class SPSignInModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PostAuthenticateRequest += delegate
            {
                string user = FarmData.Get(FarmData.Root, "user");
                application.Context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
            };
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local
        {
            get { return new SPFarm(); }
        }

        public Version BuildVersion
        {
            get { return new Version(FarmData.Get(FarmData.Root, "version")); }
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        // The direct members of a domain group, named by its account name or by its site user's login.
        // Nested groups come back as security groups; an unknown group gives null.
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            reachedMaxCount = false;
            SPUserCollection users = web.SiteUsers;
            SPUser siteGroup = users.FirstOrDefault(u => u.IsDomainGroup && FarmData.Same(u.LoginName, input));
            XElement group = FarmData.DomainGroup(siteGroup == null ? input : siteGroup.Name);
            if (group == null) return null;

            List<SPPrincipalInfo> members = new List<SPPrincipalInfo>();
            foreach (string member in FarmData.List(group, "members"))
            {
                if (members.Count == maxCount)
                {
                    reachedMaxCount = true;
                    break;
                }
                if (FarmData.DomainGroup(member) != null)
                {
                    members.Add(new SPPrincipalInfo(member, member, SPPrincipalType.SecurityGroup));
                }
                else
                {
                    SPUser user = users.FirstOrDefault(u => FarmData.Same(FarmData.Account(u.LoginName), member));
                    members.Add(new SPPrincipalInfo(member, user == null ? member : user.Name, SPPrincipalType.User));
                }
            }
            return members.ToArray();
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public interface ITransformableFilterValues
    {
        bool AllowAllValue { get; }

        bool AllowEmptyValue { get; }

        bool AllowMultipleValues { get; }

        string ParameterName { get; }

        ReadOnlyCollection<string> ParameterValues { get; }
    }
}
