/*
 * Renders a fixed information block about the web part in the editor pane, adding a green license
 * line when one is set; it exposes no editable settings, so syncing and applying changes do
 * nothing.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace EldeRex
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("Team Members Web Part<br>&copy; 2023 <a href='http://www.fabrikam.example/sharepoint' title='Fabrikam Engineering Sharepoint Homepage'>FABRIKAM ENGINEERING AG</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.66</span>");
            writer.Write("&nbsp;<a href='http://www.fabrikam.example/apps/page.asp?Q=5819' target=_blank>(Details..)</a>");
            // The license line is written only when AETeamMembers.licenseInfo differs from an
            // empty string.
            if (AETeamMembers.licenseInfo != "")
            {
                writer.Write(String.Format("<br/><font color=green>{0}</font>", AETeamMembers.licenseInfo));
            }
        }

        public override void SyncChanges()
        {
        }

        public override bool ApplyChanges()
        {
            // Reports success to the editor zone although no property is changed.
            return true;
        }
    }
}
