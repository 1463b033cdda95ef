/*
 * Drives the people list on Default.aspx and Search.aspx of the shared main site through GETs and
 * postbacks, and checks pager state, pager styling and search results. Each postback sends back
 * the HTML of the previous response, so the steps within a test depend on their order.
 */
using System.Collections.Generic;
using Xunit;
using static EldeRex.Tests.Site;

namespace EldeRex.Tests
{
    // Paging and people search, through postbacks.
    [Collection("site")]
    public class PagingSearchTests
    {
        readonly Site site;

        public PagingSearchTests(Sites sites)
        {
            site = sites.Main;
        }

        /// <summary>
        /// Markup of a pager link rendered disabled: on the first page the previous link is
        /// disabled, and on the last page the next link is disabled.
        /// </summary>
        const string Prev = "<a id=\"TeamMembers_AETMprev\" class=\"aspNetDisabled AETMpager\"";
        const string Next = "<a id=\"TeamMembers_AETMnext\" class=\"aspNetDisabled AETMpager\"";

        [Fact]
        public void PagerMovesOnePageEachWayWithinBounds()
        {
            // The template makes each entry render in the parenthesised form that Accounts parses.
            string path = "Default.aspx?" + Q("template", "({AccountName})");
            string first = site.Get(path);
            Assert.Contains("Page 1 of 2", first);
            Assert.Contains(Prev, first);
            Assert.DoesNotContain(Next, first);

            // Posting with __EVENTTARGET set to the next link's name moves to page 2. With two
            // pages, that page must show next disabled and previous enabled.
            string last = site.PostBack(path, first, "TeamMembers$AETMnext");
            Assert.Contains("Page 2 of 2", last);
            Assert.Equal(new[] { "alice", "grace", "irene", "dave" }, Accounts(last));
            Assert.Contains(Next, last);
            Assert.DoesNotContain(Prev, last);

            string back = site.PostBack(path, last, "TeamMembers$AETMprev");
            Assert.Contains("Page 1 of 2", back);
            Assert.Equal(Accounts(first), Accounts(back));
        }

        [Fact]
        public void PagerStyleOptions()
        {
            string page = site.Get("Default.aspx?" + Q("options", "pagerstyle=color:red|pagertextstyle=font-size:9pt"));
            Assert.Contains("style=\"text-decoration:none;color:red\">></a>", page);
            Assert.Contains("<span style='font-size:9pt'>  Page 1 of 2&nbsp;</span>", page);
        }

        [Fact]
        public void SearchBoxListsWhatThePostedTextFinds()
        {
            string empty = site.Get("Search.aspx");
            Assert.Contains("<input type=\"text\"", empty);
            // Only the text after the search box is checked, so bold text elsewhere on the page
            // cannot fail the test.
            Assert.DoesNotContain("<b>", empty.Substring(empty.IndexOf("AETMsearchbox")));

            string found = site.PostBack("Search.aspx", empty, "TeamMembers$ctl00", new Dictionary<string, string> { { "TeamMembers$ctl00", "geneva" } });
            Assert.Contains("<b>Jack Frei</b>", found);
            Assert.Contains("<b>Erin Keller</b>", found);
            // Splitting on "<b>" gives one more part than there are tags, so exactly two bold
            // names must appear.
            Assert.Equal(2, found.Split(new[] { "<b>" }, 0).Length - 1);

            string none = site.PostBack("Search.aspx", found, "TeamMembers$ctl00", new Dictionary<string, string> { { "TeamMembers$ctl00", "" } });
            Assert.Contains("No entry found", none);
        }

        [Fact]
        public void SearchTextFromTheQueryString()
        {
            string page = site.Get("Search.aspx?tms=Testing");
            Assert.Contains("value=\"Testing\"", page);
            Assert.Contains("<b>Frank Huber</b>", page);
            Assert.Equal(new[] { "frank" }, Accounts(site.Get("Default.aspx?" + Q("template", "({AccountName})", "aesearch", "Testing"))));

            // This call only fills the cache. The next call uses the same cache option but other
            // search text, and must still list the Geneva accounts rather than the Testing result.
            Accounts(site.Get("Default.aspx?" + Q("template", "({AccountName})", "aesearch", "Testing", "cache", "5")));
            Assert.Equal(new[] { "jack", "erin" }, Accounts(site.Get("Default.aspx?" + Q("template", "({AccountName})", "aesearch", "Geneva", "cache", "5"))));
        }
    }
}
