<%@ Page Language="C#" %>
<%@ Register Assembly="EldeRex" Namespace="EldeRex" TagPrefix="ae" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Details</title>
    <script src="/_layouts/sp.ui.dialog.js"></script>
</head>
<body>
    <%-- The member's details that the part's {AccountName/popup} link opens: ?username=<account>&template=<file>. --%>
    <form id="Form" runat="server">
        <ae:AETeamMembers ID="UserDetails" runat="server" Template="Template.txt" PropertyFilter="[AccountName]='{username}'" NbrColumns="1" />
    </form>
</body>
</html>
