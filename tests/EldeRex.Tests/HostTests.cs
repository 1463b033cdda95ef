/*
 * Tests hosting features: tile layout, iframe resizing, the HTML cache, the evaluation licence,
 * malformed keys, the URL filter, the provider connection, the tool pane and a SharePoint 2010
 * site. The evaluation test deletes and rewrites App_Data/Personalization.txt, the file where the
 * part's personalized install date is kept. Because every test in the "site" collection runs
 * serially, no other request reads that file while the test changes it.
 */
using System;
using System.IO;
using Xunit;
using static EldeRex.Tests.Site;

namespace EldeRex.Tests
{
    // Tile and iframe embedding, caching, licence, connections, the tool pane and SharePoint 2010 mode.
    [Collection("site")]
    public class HostTests
    {
        readonly Sites sites;
        readonly Site site;

        public HostTests(Sites sites)
        {
            this.sites = sites;
            site = sites.Main;
        }

        [Fact]
        public void TileLayoutWithEvaluationFooter()
        {
            // wp=1 with tile=T1 selects the tile layout. bgc and color set the background and text
            // colours.
            string page = site.Get("Default.aspx?" + Q("wp", "1", "tile", "T1", "bgc", "#eef", "color", "#333"));
            Assert.Contains("<table border=0 style='background:#eef;width:100%'>", page);
            // A url() background keeps its quotes, encoded as &#39; inside the single-quoted
            // style.
            Assert.Contains("style='background:url(&#39;/bg.png&#39;);width:100%'>", site.Get("Default.aspx?" + Q("wp", "1", "tile", "T1", "bgc", "url('/bg.png')")));
            Assert.Contains("style='font:12px Segoe UI;color:#333;padding:3px'><span class=AETMname style='text-transform:uppercase;font:13px Segoe UI'>Henry Baumann</span><br>Sales<br>", page);
            Assert.Contains("<font color=#c00>Evaluation Version</font>", page);

            // search=1 adds a search box to the tile.
            Assert.Contains("class=AETMsearchbox", site.Get("Default.aspx?wp=1&tile=T1&search=1"));
            Assert.Contains("<td class=AETMuser width=180 valign=top style='font:12px Segoe UI;color:#444;padding:3px'>[CONTOSO\\alice]</td>",
                site.Get("Default.aspx?" + Q("wp", "1", "tile", "T1", "template", "[{AccountName}]", "group", "!contoso\\alice")));
        }

        [Fact]
        public void IframeAddsTheResizeScript()
        {
            // ifr=F7 names the parent page's iframe AEIF_F7, which is resized to the part's
            // height.
            Assert.Contains("window.parent.document.getElementById('AEIF_F7').height=document.getElementById('TeamMembers').scrollHeight",
                site.Get("Default.aspx?ifr=F7"));
            Assert.Contains("getElementById('AEIF_F\\u00278')", site.Get("Default.aspx?" + Q("ifr", "F'8")));
        }

        [Fact]
        public void HtmlCacheIsReusedUnlessBypassed()
        {
            // htmlcache=1 with cache=5 keeps the rendered page, so the sortby change below still
            // gets the first result.
            string q = "Default.aspx?" + Q("template", "({AccountName})", "options", "htmlcache=1", "cache", "5");
            string[] ascending = { "henry", "carol", "bob", "jack", "frank", "erin" };
            Assert.Equal(ascending, Accounts(site.Get(q)));
            Assert.Equal(ascending, Accounts(site.Get(q + "&sortby=FirstName")));
            // aecache=0 bypasses the cache, and the new sort takes effect.
            Assert.Equal(new[] { "alice", "bob", "carol", "dave", "erin", "frank" }, Accounts(site.Get(q + "&sortby=FirstName&aecache=0")));
        }

        [Fact]
        public void EvaluationCountsFromTheSavedInstallDate()
        {
            string store = Path.Combine(site.Dir, "App_Data", "Personalization.txt");
            // Deleting the store makes the install date start today.
            File.Delete(store);
            try
            {
                // Opening the tool pane saves the install date and shows all 30 days.
                Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", site.Get("Default.aspx?ToolPaneView=2"));
                // One line is saved for this page and part. Its date is in round-trip form, so it
                // starts with today's date and a "T".
                Assert.Matches("^~/Default.aspx\tTeamMembers\tInstallDate\t" + DateTime.Now.ToString("yyyy-MM-dd") + "T", Assert.Single(File.ReadAllLines(store)));

                // An install date 31 days back puts the evaluation past its 30 days.
                File.WriteAllText(store, "~/Default.aspx\tTeamMembers\tInstallDate\t" + DateTime.Now.AddDays(-31).ToString("o"));
                Assert.Contains("<br>30 day Evaluation period has expired!<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5819'><font color=#cc0000>Evaluation Version</font>", site.Get("Default.aspx"));
            }
            finally
            {
                // Deleting the store again leaves a fresh evaluation for the other tests.
                File.Delete(store);
            }
        }

        [Fact]
        public void MalformedKeysAreReported()
        {
            string page = site.Get("Parts.aspx");
            Assert.Contains("<br>Invalid License Key<br><b>", page);
            Assert.Contains("<br><br>License Key Error<br><b>", page);
        }

        [Fact]
        public void UrlFilterFillsTheFilterToken()
        {
            // urlfilter fills the {filter} token in a property filter, and the next check shows
            // the same for a group filter.
            Assert.Equal(new[] { "henry", "bob", "jack", "erin", "alice" },
                Accounts(site.Get("Default.aspx?" + Q("template", "({AccountName})", "filter", "[Department]='{filter}'", "urlfilter", "Sales"))));
            Assert.Equal(new[] { "henry", "irene" },
                Accounts(site.Get("Default.aspx?" + Q("template", "({AccountName})", "group", "{filter}", "urlfilter", "Contoso Visitors"))));
        }

        [Fact]
        public void ProviderHandsOnTheSelectedMember()
        {
            // The accountname parameter is handed to the consumer part exactly as typed, in lower
            // case.
            Assert.Contains("Filter consumer received Team Members Filter Value: contoso\\bob</p>", site.Get("Default.aspx?accountname=contoso%5Cbob"));
            // The Xmit.txt template writes a link for each member with the account URL-encoded.
            Assert.Contains("?accountname=CONTOSO%5Chenry'>", site.Get("Default.aspx?template=Xmit.txt"));
        }

        [Fact]
        public void ToolPaneShowsTheEditorWithDaysLeft()
        {
            // ToolPaneView=2 opens the tool pane, and the trace confirms that the editor is on.
            string page = site.Get("Default.aspx?ToolPaneView=2&AEtrace=99");
            Assert.Contains("<li>wpEditor=True", page);
            Assert.Contains("<div id=\"TeamMembers_editorPart\">", page);
            Assert.Contains("Team Members Web Part", page);
            Assert.Contains("<span style='color:gray'>Version 1.0.66</span>", page);
            Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", page);
            Assert.DoesNotContain("TeamMembers_editorPart", site.Get("Default.aspx"));
        }

        [Fact]
        public void SharePoint2010Mode()
        {
            string q = "Default.aspx?" + Q("template", "{WorkEmail/icon}[{PictureURL}]{Presence}{AccountName/popup}", "group", "!contoso\\dave");
            // Firefox's user agent gets the IE=10 compatibility meta tag. Chrome's does not, as
            // the later check shows.
            string page = sites.Sp2010.Get(q, Firefox);
            Assert.Contains("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=10\"", page);
            // SharePoint 2010 paths have no "15" folder.
            Assert.Contains("<img src='/_layouts/images/EldeRex/email.gif'", page);
            // Without a profile picture, the image comes from WebResource.axd, the handler for
            // embedded resources such as the assembly's avatar.gif.
            Assert.Contains("[/WebResource.axd?d=", page);
            // Presence uses the IMNRC script on the header image rather than the span form.
            Assert.Contains("src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('dave@contoso.example')\"", page);
            Assert.DoesNotContain("X-UA-Compatible", sites.Sp2010.Get(q, Chrome));
            Assert.Equal(new[] { "_layouts/EldeRex/AEUserDetails.aspx?username=CONTOSO\\dave&template=Template.txt" }, DetailLinks(page));
            Assert.Contains("<b>Dave Weber</b>", sites.Sp2010.Get(DetailLinks(page)[0]));
        }
    }
}
