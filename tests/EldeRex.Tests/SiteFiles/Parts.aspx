<%@ Page Language="C#" %>
<%@ Register Assembly="EldeRex" Namespace="EldeRex" TagPrefix="ae" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Parts</title></head>
<body>
    <form id="Form" runat="server">
        <ae:AETeamMembers ID="Plain" runat="server" Template="({AccountName})" PropertyFilter="FirstName='Bob'"
            HeaderText="Plain Header" FooterText="<p class=Foot>Footer</p>" CSSstyle="width:50%" />
        <ae:AETeamMembers ID="Row" runat="server" Template="({AccountName})" PropertyFilter="FirstName='Bob'" HeaderText=">Row Header" />
        <ae:AETeamMembers ID="Raw" runat="server" Template="({AccountName})" PropertyFilter="FirstName='Bob'" HeaderText="@<h2>Raw</h2>" />
        <ae:AETeamMembers ID="Custom" runat="server" Template="({AccountName})" PropertyFilter="FirstName='Bob'" HeaderText="!<h3>Custom</h3>" />
        <ae:AETeamMembers ID="BadKey" runat="server" Template="({AccountName})" PropertyFilter="FirstName='Bob'" LicenseKey="AETM-1-2-3-4-5" />
        <ae:AETeamMembers ID="BrokenKey" runat="server" Template="({AccountName})" PropertyFilter="FirstName='Bob'" LicenseKey="AETM-2-x" />
        <ae:AETeamMembers ID="Disabled" runat="server" Template="({AccountName})" Title="Team/disabled" />
    </form>
</body>
</html>
