// Stand-in for the page's web part manager and its display modes, which Mono's System.Web lacks.
// The host page places one manager on the page; parts find it through GetCurrentWebPartManager.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartDisplayMode
    {
    }

    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode();

        // null is browse mode: the host sets EditDisplayMode while the tool pane is open.
        public WebPartDisplayMode DisplayMode { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
        }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }
    }
}
