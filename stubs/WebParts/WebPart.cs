// Stand-in for the web part base class of ASP.NET's web part framework. Mono's WebPart throws from Direction on
// every render and from SetPersonalizationDirty, and lacks CreateEditorParts; this plain one hosts the part as a panel.
// Personalization, as SharePoint keeps it: on a page with the web part manager, SetPersonalizationDirty saves the
// [Personalizable] properties that changed during the request to the site's App_Data/Personalization.txt, a line
// each ("page<TAB>part ID<TAB>property<TAB>value"), and the part applies them over its tag attributes when it initialises.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPart : Panel, INamingContainer
    {
        private static readonly object store = new object();

        private string title = "";

        // The personalized values as the part initialised, on a page with the manager.
        private Dictionary<string, string> initial;

        public virtual string Title
        {
            get { return title; }
            set { title = value ?? ""; }
        }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection(new Collections.ArrayList());
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (WebPartManager.GetCurrentWebPartManager(Page) == null) return;
            foreach (string[] saved in Saved().Select(l => l.Split('\t')).Where(s => s[0] == Page.AppRelativeVirtualPath && s[1] == ID))
            {
                PropertyInfo property = Personalizable().First(p => p.Name == saved[2]);
                property.SetValue(this, Convert.ChangeType(saved[3], property.PropertyType, CultureInfo.InvariantCulture));
            }
            initial = Personalizable().ToDictionary(p => p.Name, Text);
        }

        /// <summary>
        /// Writes the file at once. In ASP.NET, this only marks the part's personalization as
        /// changed, and the web part manager saves it later in the request.
        /// </summary>
        protected void SetPersonalizationDirty()
        {
            lock (store)
            {
                List<string> lines = Saved();
                foreach (PropertyInfo property in Personalizable().Where(p => Text(p) != initial[p.Name]))
                {
                    string key = Page.AppRelativeVirtualPath + "\t" + ID + "\t" + property.Name + "\t";
                    lines.RemoveAll(l => l.StartsWith(key));
                    lines.Add(key + Text(property));
                }
                File.WriteAllLines(StorePath, lines);
            }
        }

        private string StorePath
        {
            get { return Page.Server.MapPath("~/App_Data/Personalization.txt"); }
        }

        private List<string> Saved()
        {
            lock (store)
            {
                return File.Exists(StorePath) ? File.ReadAllLines(StorePath).ToList() : new List<string>();
            }
        }

        private IEnumerable<PropertyInfo> Personalizable()
        {
            return GetType().GetProperties().Where(p => p.IsDefined(typeof(PersonalizableAttribute), true));
        }

        // Dates round-trip.
        private string Text(PropertyInfo property)
        {
            object value = property.GetValue(this);
            return value is DateTime ? ((DateTime)value).ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
