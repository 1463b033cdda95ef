// Stand-in for SharePoint's User Profile service: the profiles and their property definitions in
// App_Data/SharePoint.xml. Multi-valued properties hold their values separated by semicolons.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles
{
    public class Property
    {
        internal Property(XElement property)
        {
            DisplayName = FarmData.Get(property, "displayName");
            IsMultivalued = FarmData.Get(property, "multiValued") == "true";
        }

        public string DisplayName { get; private set; }

        public bool IsMultivalued { get; private set; }
    }

    public class PropertyCollection
    {
        // null for an unknown property, as SharePoint does.
        public Property GetPropertyByName(string name)
        {
            XElement property = FarmData.Root.Elements("property").FirstOrDefault(p => FarmData.Get(p, "name") == name);
            return property == null ? null : new Property(property);
        }
    }

    public class UserProfileValueCollection : IEnumerable
    {
        private readonly List<string> values = new List<string>();

        internal UserProfileValueCollection(Property property, string value)
        {
            Property = property;
            if (value == null) return;
            if (property.IsMultivalued)
            {
                values.AddRange(value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
            else
            {
                values.Add(value);
            }
        }

        public Property Property { get; private set; }

        public object Value
        {
            get { return values.Count == 0 ? null : values[0]; }
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }

        public override string ToString()
        {
            return Value == null ? "" : Value.ToString();
        }
    }

    public class ProfileBase
    {
        public Guid ID { get; protected set; }

        public string DisplayName { get; protected set; }
    }

    public class UserProfile : ProfileBase
    {
        private readonly XElement profile;

        internal UserProfile(XElement profile)
        {
            this.profile = profile;
            // Each construction gets a new random Guid, while SharePoint keeps a stored profile
            // ID. It stays the same here only because the profiles are built once and cached.
            ID = Guid.NewGuid();
            DisplayName = FarmData.Get(profile, "PreferredName");
        }

        public UserProfileValueCollection this[string propertyName]
        {
            get { return new UserProfileValueCollection(new PropertyCollection().GetPropertyByName(propertyName), FarmData.Get(profile, propertyName)); }
        }

        internal string AccountName
        {
            get { return FarmData.Get(profile, "AccountName"); }
        }

        internal bool Contains(string text)
        {
            return profile.Attributes().Any(a => a.Value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public class UserProfileManager : IEnumerable
    {
        private static List<UserProfile> profiles;

        /// <summary>
        /// This stub ignores serviceContext. The first manager loads every profile from the XML
        /// into the static list, and all later managers share that list.
        /// </summary>
        public UserProfileManager(SPServiceContext serviceContext)
        {
            if (profiles == null)
            {
                profiles = FarmData.Root.Elements("profile").Select(p => new UserProfile(p)).ToList();
            }
        }

        public string MySiteHostUrl
        {
            get { return FarmData.Get(FarmData.Root, "mySiteHost"); }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(); }
        }

        // The profiles with any property value that holds the text.
        public ProfileBase[] Search(string text)
        {
            return profiles.Where(p => p.Contains(text)).ToArray();
        }

        // By account name, plain or in claims form.
        public UserProfile GetUserProfile(string accountName)
        {
            UserProfile profile = profiles.FirstOrDefault(p => FarmData.Same(p.AccountName, FarmData.Account(accountName)));
            if (profile == null) throw new ArgumentException("User Profile not found: " + accountName);
            return profile;
        }

        public IEnumerator GetEnumerator()
        {
            return profiles.GetEnumerator();
        }
    }
}
