using System.Web.UI;

[assembly: WebResource("EldeRex.avatar.gif", "image/gif")]
