<%@ Page Language="C#" %>
<%@ Register Assembly="EldeRex" Namespace="EldeRex" TagPrefix="ae" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>People Search</title>
    <script src="/_layouts/sp.ui.dialog.js"></script>
</head>
<body>
    <form id="Form" runat="server">
        <ae:AETeamMembers ID="TeamMembers" runat="server" Title="People Search" SearchBox="true"
            Template="<b>{PreferredName}</b><br>{Title}, {Department}<br>{WorkEmail}"
            NbrColumns="3" SortBy="LastName" />
    </form>
</body>
</html>
