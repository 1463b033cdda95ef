// Stand-in for the web part base class of ASP.NET's web part framework. Mono's WebPart throws from Direction on
// every render and from SetPersonalizationDirty, and lacks CreateEditorParts; this plain one hosts the part as a panel.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPart : Panel, INamingContainer
    {
        private string title = "";

        public virtual string Title
        {
            get { return title; }
            set { title = value ?? ""; }
        }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection(new Collections.ArrayList());
        }

        // Personalization is the host's store; there is none here, so nothing is saved.
        protected void SetPersonalizationDirty()
        {
        }
    }
}
