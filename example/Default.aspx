<%@ Page Language="C#" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Register Assembly="EldeRex" Namespace="EldeRex" TagPrefix="ae" %>
<%@ Register Assembly="EldeRex" Namespace="System.Web.UI.WebControls.WebParts" TagPrefix="wp" %>
<script runat="server">
    // The host's part, as a SharePoint page does it: web part connections and the tool pane.

    // A query-string (URL) filter: it provides the value of ?urlfilter= to a connected field consumer.
    class UrlFilter : IWebPartField
    {
        string value;

        public UrlFilter(string value)
        {
            this.value = value;
        }

        public PropertyDescriptor Schema
        {
            get { return null; }
        }

        public void GetFieldValue(FieldCallback callback)
        {
            callback(value);
        }
    }

    void Page_Load(object sender, EventArgs e)
    {
        TeamMembers.SetConnectionInterface(new UrlFilter(Request.QueryString["urlfilter"]));

        if (Request.QueryString["ToolPaneView"] == "2") // SharePoint's edit-pane URL
        {
            Manager.DisplayMode = WebPartManager.EditDisplayMode;
            foreach (Control editorPart in TeamMembers.CreateEditorParts())
            {
                ToolPane.Controls.Add(editorPart);
            }
        }

        // A connected filter consumer: it takes the part's "Team Members Filter".
        var filter = TeamMembers.SetConnectionInterface();
        FilterConsumer.Text = Server.HtmlEncode(filter.ParameterName + ": " + string.Join(", ", filter.ParameterValues));
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Team Members</title>
    <script src="/_layouts/sp.ui.dialog.js"></script>
</head>
<body>
    <form id="Form" runat="server">
        <wp:WebPartManager ID="Manager" runat="server" />
        <asp:Panel ID="ToolPane" runat="server" CssClass="ToolPane" />
        <ae:AETeamMembers ID="TeamMembers" runat="server" Title="Team Members"
            Template="<img src='{PictureURL}' width=72 height=72><br><b>{PreferredName}</b><br>{Title}, {Department}<br>{WorkEmail}<br>{WorkPhone}<br>[Manager=Manager: ]{Manager}"
            NbrColumns="3" SortBy="LastName" PageSize="6" />
        <p class="FilterConsumer">Filter consumer received <asp:Literal ID="FilterConsumer" runat="server" /></p>
    </form>
</body>
</html>
