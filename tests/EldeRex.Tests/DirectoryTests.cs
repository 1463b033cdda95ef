/*
 * Tests the HTML that the team members web part renders on the shared test site: the default
 * directory, templates with placeholders, labels and icons, pictures, headers, footers and styles,
 * error messages, the details popup, sorting, template files, options, tracing and switches. Each
 * test calls Site.Get with query parameters. It then checks substrings, the order in which names
 * appear, or how many pieces the page splits into. Because the class is in the "site" collection,
 * xUnit gives it the shared Sites instance through its constructor and does not run its tests at
 * the same time as other tests in that collection.
 */
using System.Linq;
using Xunit;
using static EldeRex.Tests.Site;

namespace EldeRex.Tests
{
    // Team directory, sorting, template files, options and switches.
    [Collection("site")]
    public class DirectoryTests
    {
        /// <summary>
        /// Kept so that a test can also request pages as the Visitor site's user.
        /// </summary>
        readonly Sites sites;
        readonly Site site;

        public DirectoryTests(Sites sites)
        {
            this.sites = sites;
            site = sites.Main;
        }

        [Fact]
        public void DirectoryListsProfilesByLastNameInThreeColumns()
        {
            // With no query parameters, the page shows the part's own settings.
            string page = site.Get("Default.aspx");

            string[] order = { "Baumann", "Brunner", "Fischer", "Frei", "Huber", "Keller" };
            // This is the position of each name as it closes its bold tag. IndexOf gives -1 for a
            // name that is missing.
            int[] at = order.Select(n => page.IndexOf(n + "</b>")).ToArray();
            // Every name must be found and the positions must already be ascending, which shows
            // last-name order. On failure, the message lists the positions.
            Assert.True(at.All(i => i > 0) && at.SequenceEqual(at.OrderBy(i => i)), string.Join(",", at));
            // Meyer comes seventh in last-name order, and the first page holds six members.
            Assert.DoesNotContain("Meyer</b>", page); // on page 2
            // Takes the text before the first "</tr>" and counts its cells. Three cells split that
            // text into four pieces, and 4 - 1 = 3 columns. The 0 is StringSplitOptions.None.
            Assert.Equal(3, page.Split(new[] { "</tr>" }, 0)[0].Split(new[] { "class=AETMcell" }, 0).Length - 1);
            Assert.Contains("<a class=AETMmail href='mailto:bob@contoso.example'>bob@contoso.example</a>", page);
            // Alice Meyer is named as a manager here even though her own entry is on page 2. A
            // non-breaking space joins her first and last names.
            Assert.Contains("Manager: Alice&nbsp;Meyer", page);
            Assert.Contains("Page 1 of 2", page);
            Assert.DoesNotContain("Error", page);
        }

        [Fact]
        public void TemplateFillsPlaceholdersLabelsAndIcons()
        {
            // The template's placeholders are separated by pipes, so each value can be checked in
            // order. The "!" entries list exactly two accounts, and nbrcolumns=1 puts each of them
            // on its own row.
            string page = site.Get("Default.aspx?" + Q("group", "!contoso\\alice;!contoso\\bob", "nbrcolumns", "1", "template",
                "({AccountName})|{SPS-Skills}|{SPS-Birthday/m}|{SPS-HireDate/m}|{Title/@~^\\w+}|{Department/@ales}|[Office=At ]{Office/icon}|{WorkEmail/icon}|[Assistant=Assisted by ]{Assistant}|[Manager=Reports to ]{Manager}|{Presence}"));

            // From here on, the checks look only at Alice's part of the page and what follows it.
            string alice = page.Substring(page.IndexOf("(CONTOSO\\alice)"));
            // According to the expected output, the /m dates show month and day. Title/@~^\w+
            // gives "Sales", Department/@ales gives "S", and the "At " label appears because Alice
            // has an office.
            Assert.StartsWith("(CONTOSO\\alice)|Negotiation, Forecasting|March 14|February 01|Sales|S|At <img src='/_layouts/15/images/EldeRex/marker.png'", alice);
            // The office icon links to Alice's My Site person page and shows her office, Zurich.
            Assert.Contains("href='http://my.contoso.example/Person.aspx?accountname=CONTOSO\\alice'>Zurich</a>", alice);
            Assert.Contains("<a class=AETMmail href='mailto:alice@contoso.example'><img src='/_layouts/15/images/EldeRex/email.gif'", alice);
            Assert.Contains("|Assisted by Henry&nbsp;Baumann||<span class='ms-imnSpan'", alice); // no manager: no label
            Assert.Contains("sip='alice@contoso.example'", alice);
            // Bob has a manager, so his row carries the "Reports to " label.
            Assert.Contains("|Reports to Alice&nbsp;Meyer|", page); // Bob
            // With one column, each of the two members gets one row: three pieces minus one gives
            // two.
            Assert.Equal(2, page.Split(new[] { "<tr>" }, 0).Length - 1);

            // A template given in the query is HTML-encoded, together with the member's name.
            Assert.Contains(">&lt;i&gt;Bob Fischer&lt;/i&gt;<", site.Get("Default.aspx?" + Q("template", "<i>{PreferredName}</i>", "group", "!contoso\\bob")));
        }

        [Fact]
        public void PicturesFollowThumbnailAndPhotoOptions()
        {
            string q = Q("group", "!contoso\\alice;!contoso\\dave", "template", "[{PictureURL}]");

            // The regex collects every bracketed value in page order. Alice's value is her medium
            // thumbnail under the _t folder. Dave's is the default person image.
            Assert.Equal(new[] { "[http://my.contoso.example/User Photos/Profile Pictures/_t/contoso_alice_MThumb_jpg.jpg]", "[/_layouts/images/person.gif]" },
                System.Text.RegularExpressions.Regex.Matches(site.Get("Default.aspx?" + q), @"\[[^\]]*\]").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray());
            // The /L form asks for the large thumbnail, which is not in the _t folder.
            Assert.Contains("[http://my.contoso.example/User Photos/Profile Pictures/contoso_alice_LThumb.jpg]",
                site.Get("Default.aspx?" + Q("group", "!contoso\\alice", "template", "[{PictureURL/L}]")));
            // The userphoto=1 option switches to the userphoto.aspx address, medium size.
            Assert.Contains("/_layouts/15/userphoto.aspx?accountname=CONTOSO\\alice&size=M]", site.Get("Default.aspx?" + q + "&" + Q("options", "userphoto=1")));
            // photopath replaces the My Site photo folder with /photos.
            Assert.Contains("[/photos/contoso_alice_MThumb.jpg]", site.Get("Default.aspx?" + q + "&" + Q("options", "photopath=/photos")));
        }

        [Fact]
        public void HeaderFooterAndStyleForms()
        {
            string page = site.Get("Parts.aspx?nbrcolumns=2");

            Assert.Contains("<p class=AETMheader style='margin-top:2px; margin-bottom:3px;'>Plain Header</p>", page);
            Assert.Contains("<table class=AETMcontainer style='border-collapse:collapse;width:50%'", page);
            Assert.Contains("</script>\n<p class=Foot>Footer</p>", page);
            // The row header spans both columns that nbrcolumns=2 asks for.
            Assert.Contains("<tr><td style='' colspan=2>Row Header</td></tr>", page);
            Assert.Contains("@<h2>Raw</h2>", page);
            Assert.Contains("<h3>Custom</h3>", page);
            Assert.DoesNotContain("!<h3>", page);

            // Options are separated by "|". Each value holds a character that needs escaping where
            // it lands.
            page = site.Get("Parts.aspx?" + Q("template", "{AccountName/popup}", "options", "headercss=font-family:'Segoe UI'|popuptitle=Bob's details|css=.Foot:after{content:'<'}"));
            // Quotes in headercss are encoded as &#39; so they stay inside the single-quoted style
            // attribute.
            Assert.Contains("<p class=AETMheader style='margin-top:2px; margin-bottom:3px;font-family:&#39;Segoe UI&#39;'>", page);
            Assert.Contains("title:'Bob\\u0027s details'})", page);
            // A "<" in the css option becomes the CSS escape \3C, so it cannot end the style
            // element early.
            Assert.Contains("{content:'\\3C '}</style>", page);
        }

        [Fact]
        public void TemplateErrorsAreReported()
        {
            // An empty template gives the "not yet configured" message.
            Assert.Contains("Team Members web part not yet configured", site.Get("Default.aspx?template="));
            // An unknown profile property is reported under its own name.
            Assert.Contains("User Profile Property Error for <b>Nickname</b>", site.Get("Default.aspx?" + Q("template", "{Nickname}")));
            // A filter that matches nobody gives a message rather than an empty page.
            Assert.Contains("No users found", site.Get("Default.aspx?" + Q("template", "({AccountName})", "filter", "[Department]='Legal'")));
        }

        [Fact]
        public void PopupOpensTheMembersDetailsPage()
        {
            string page = site.Get("Default.aspx?" + Q("template", "{PreferredName} {AccountName/popup}", "group", "!contoso\\bob;!contoso\\dave"));
            // The popup needs the dialog script, and the next check confirms that the site serves
            // it.
            Assert.Contains("<script src=\"/_layouts/sp.ui.dialog.js\"></script>", page);
            Assert.Contains("SP.UI.ModalDialog", site.Get("_layouts/sp.ui.dialog.js"));
            // Each popup opens the details page with the account written with an upper-case domain
            // and the Template.txt template, in the same order as the group.
            Assert.Equal(new[] { "bob", "dave" }.Select(n => "_layouts/15/EldeRex/AEUserDetails.aspx?username=CONTOSO\\" + n + "&template=Template.txt"), DetailLinks(page));

            // The second link is Dave's.
            string details = site.Get(DetailLinks(page)[1]);
            Assert.Contains("<b>Dave Weber</b><br>Developer<br>Engineering<br><a class=AETMmail href='mailto:dave@contoso.example'>dave@contoso.example</a><br>+41 44 555 02 02<br>Manager: Carol&nbsp;Brunner", details);
            // Two pieces mean one cell: the details page shows one member.
            Assert.Equal(2, details.Split(new[] { "class=AETMcell" }, 0).Length);
        }

        [Fact]
        public void SortByLastNameDescending()
        {
            // Six names are shown because the directory pages at six members.
            Assert.Equal(new[] { "dave", "irene", "grace", "alice", "erin", "frank" },
                Accounts(site.Get("Default.aspx?" + Q("template", "({AccountName})", "sortby", "LastName desc"))));
            Assert.Equal(new[] { "alice", "bob", "carol", "dave", "erin", "frank" },
                Accounts(site.Get("Default.aspx?" + Q("template", "({AccountName})", "sortby", "FirstName"))));
        }

        [Fact]
        public void TemplateFileIsReadFromTheImagesFolder()
        {
            // A template value that names a .txt file is read from the images folder, and its
            // markup is not encoded.
            string page = site.Get("Default.aspx?" + Q("template", "Card.txt", "group", "!contoso\\erin"));
            Assert.Contains("<span class=Card>(CONTOSO\\erin) Sales</span>", page);

            // The message shows the path as it was built from the site folder.
            Assert.Contains("Template File not found: " + site.Dir + "/\\Images\\EldeRex\\Missing.txt", site.Get("Default.aspx?template=Missing.txt"));
            // A path that climbs out of the folder with ".." is reported as not found.
            Assert.Contains("Template File not found: ", site.Get("Default.aspx?" + Q("template", "/../Images/EldeRex/Card.txt"))); // outside the folder
        }

        [Fact]
        public void OptionsTraceAndSwitches()
        {
            // maxitems, wpclass and css are options. AEtrace=99 turns on the trace list,
            // aepresence=0 turns off presence, and the filter uses the {today} token.
            string q = "Default.aspx?" + Q("template", "({AccountName}){Presence}", "options", "maxitems=2|wpclass=Wide|css=.Wide{color:red}", "AEtrace", "99", "aepresence", "0", "filter", "[SPS-HireDate] < {today}");
            string page = site.Get(q);
            // maxitems=2 stops the list after its first two members.
            Assert.Equal(new[] { "henry", "carol" }, Accounts(page));
            Assert.Contains("<div id=\"TeamMembers\" class=\"Wide\">", page);
            Assert.Contains("<style>.AETMcell {padding-bottom:5px} .Wide{color:red}</style>", page);
            Assert.DoesNotContain("ms-imnSpan", page);
            Assert.Contains("<li>Option maxitems=2<li>Option wpclass=Wide", page);
            // The trace shows the filter after {today} is replaced, with "<" encoded.
            Assert.Contains("<li>Property Filter=[SPS-HireDate] &lt; #", page);
            // The trace list is shown only to a site administrator.
            Assert.DoesNotContain("<li>Option", sites.Visitor.Get(q)); // not a site administrator

            // AEdisabled=1 renders the part's container with nothing in it.
            Assert.Matches("<div id=\"TeamMembers\">\\s*</div>", site.Get("Default.aspx?AEdisabled=1"));
            Assert.Matches("<div id=\"Disabled\">\\s*</div>", site.Get("Parts.aspx"));
        }
    }
}
