// Stand-in for Active Directory's account management: it finds the domain groups of App_Data/SharePoint.xml.
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    /// <summary>
    /// Only Name exists in this stub, while the real enum also offers SamAccountName, Sid, Guid and
    /// other identity types.
    /// </summary>
    public enum IdentityType
    {
        Name
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void Dispose()
        {
        }
    }

    public class Principal : IDisposable
    {
        internal Principal(string accountName)
        {
            SamAccountName = accountName.Substring(accountName.IndexOf('\\') + 1);
        }

        public string SamAccountName { get; private set; }

        public void Dispose()
        {
        }
    }

    public class GroupPrincipal : Principal
    {
        private readonly XElement group;

        private GroupPrincipal(XElement group) : base(FarmData.Get(group, "name"))
        {
            this.group = group;
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            // This stub ignores identityType and looks the group up by the context name, a
            // backslash and the value, while the real method matches by the identity type given.
            XElement group = FarmData.DomainGroup(context.Name + "\\" + identityValue);
            return group == null ? null : new GroupPrincipal(group);
        }

        // Recursive: the users of the group and of its nested groups; else the direct members.
        public IEnumerable<Principal> GetMembers(bool recursive)
        {
            foreach (string member in FarmData.List(group, "members"))
            {
                XElement nested = FarmData.DomainGroup(member);
                if (nested == null || !recursive)
                {
                    yield return nested == null ? new Principal(member) : new GroupPrincipal(nested);
                }
                else
                {
                    foreach (Principal p in new GroupPrincipal(nested).GetMembers(true)) yield return p;
                }
            }
        }
    }
}
