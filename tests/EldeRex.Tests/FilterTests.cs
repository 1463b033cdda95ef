/*
 * Tests the property and group filters. Each query goes through List, which fixes the template to
 * "({AccountName})" so that Accounts can read the listed members in page order. Expected arrays
 * follow the page's default last-name order unless a sortby says otherwise. Filter values are
 * plain expressions. Group values use prefixes: "!" for single accounts, "#" for an ID, "@" or
 * "@@" for domain groups, and "$" for the recursive search.
 */
using System;
using Xunit;
using static EldeRex.Tests.Site;

namespace EldeRex.Tests
{
    // Property filters and group filters.
    [Collection("site")]
    public class FilterTests
    {
        readonly Site site;

        public FilterTests(Sites sites)
        {
            site = sites.Main;
        }

        /// <summary>
        /// Further parameters come in name and value pairs and are joined after the template with
        /// "&amp;".
        /// </summary>
        string[] List(params string[] query)
        {
            return Accounts(site.Get("Default.aspx?" + Q("template", "({AccountName})") + "&" + Q(query))).ToArray();
        }

        [Fact]
        public void PropertyFilterListsMatchingProfiles()
        {
            Assert.Equal(new[] { "henry", "bob", "jack", "erin", "alice" }, List("filter", "[Department]='Sales'"));
            Assert.Equal(new[] { "frank", "dave" }, List("filter", "[SPS-Skills] LIKE '%SQL%'"));
            Assert.Equal(new[] { "carol", "frank", "grace", "irene", "dave" }, List("filter", "/search=Basel"));
        }

        [Fact]
        public void PropertyFilterTokens()
        {
            // {dept} is filled from the query parameter of the same name.
            Assert.Equal(new[] { "carol", "frank", "grace", "irene", "dave" }, List("filter", "[Department]='{dept}'", "dept", "Engineering"));
            // Without an accountname parameter, the token is the signed-in user's account, so
            // these four are her reports.
            Assert.Equal(new[] { "henry", "bob", "jack", "erin" }, List("filter", "[Manager]='{accountname}'")); // the signed-in user
            // The parameter overrides the signed-in user.
            Assert.Equal(new[] { "frank", "grace", "irene", "dave" }, List("filter", "[Manager]='{accountname}'", "accountname", "CONTOSO\\carol"));

            // This is the number of days from today to the first day of the year the code names,
            // so the filter points at that day whenever the test runs.
            int ahead = (new DateTime(2027, 1, 1) - DateTime.Today).Days;
            Assert.Equal(new[] { "irene" }, List("filter", "[SPS-HireDate] > {today+" + ahead + "}"));
            // back makes {today-back} exactly Erin's hire date, so ">=" keeps her, and sorting by
            // hire date puts her first.
            int back = (DateTime.Today - new DateTime(2020, 10, 1)).Days; // Erin's hire date
            Assert.Equal(new[] { "erin", "grace", "irene" }, List("filter", "[SPS-HireDate] >= {today-" + back + "}", "sortby", "SPS-HireDate"));
        }

        [Fact]
        public void PropertyFilterErrorIsReported()
        {
            Assert.Contains("Property Filter Error: ", site.Get("Default.aspx?" + Q("template", "{Department}", "filter", "[Department] ==")));
        }

        [Fact]
        public void GroupFilterBySharePointGroup()
        {
            string[] members = { "bob", "jack", "erin", "alice" };
            // The same members come back by name, by group ID 3, and with getmemberprofiles=1.
            Assert.Equal(members, List("group", "Contoso Members"));
            Assert.Equal(members, List("group", "#3"));
            Assert.Equal(members, List("group", "Contoso Members", "options", "getmemberprofiles=1"));
            // "[site] Visitors" gives the same two members as the Contoso Visitors group named
            // through the {team} token below.
            Assert.Equal(new[] { "henry", "irene" }, List("group", "[site] Visitors/elevated"));
            Assert.Equal(new[] { "henry", "irene" }, List("group", "{team}", "team", "Contoso Visitors/local/elevated"));
            Assert.Equal(new[] { "alice", "dave" }, List("group", "!contoso\\alice;!contoso\\dave"));
        }

        [Fact]
        public void GroupFilterResolvesNestedDomainGroups()
        {
            Assert.Equal(new[] { "carol", "frank", "grace", "irene", "dave" }, List("group", "@CONTOSO\\Engineering"));
            Assert.Equal(new[] { "carol", "frank", "grace", "irene", "dave" }, List("group", "@{ad}", "ad", "CONTOSO\\Engineering/siteusers"));
            // After "@@" and the group, "|" adds a single account, here Alice.
            Assert.Equal(new[] { "frank", "alice", "grace" }, List("group", "@@CONTOSO\\Testers|contoso\\alice"));
            Assert.Equal(new[] { "carol", "frank", "grace", "irene", "dave" }, List("group", "@CONTOSO\\Engineering/suppressdomain"));
            Assert.Equal(new[] { "frank", "grace" }, List("group", "@@CONTOSO\\Testers/suppressdomain"));
        }

        [Fact]
        public void GroupFilterErrorsAreReported()
        {
            // Naming Contoso Owners gives the group filter's error message.
            Assert.Contains("Group Filter Error: ", site.Get("Default.aspx?" + Q("group", "Contoso Owners")));
        }

        [Fact]
        public void GroupFilterFindsDomainGroupMembersRecursively()
        {
            string[] engineering = { "carol", "frank", "grace", "irene", "dave" };
            Assert.Equal(engineering, List("group", "$CONTOSO\\Engineering"));
            Assert.Equal(engineering, List("group", "$CONTOSO\\Engineering/suppressdomain"));
            // The first call fills the group cache for five minutes, and its result is not
            // checked.
            List("group", "$CONTOSO\\Engineering/ADFS", "cache", "5");
            Assert.Equal(engineering, List("group", "$CONTOSO\\Engineering/ADFS", "cache", "5")); // from the group cache
            // An unknown domain group lists nobody, and it is not reported as an error.
            Assert.Contains("No users found", site.Get("Default.aspx?" + Q("template", "({AccountName})", "group", "$CONTOSO\\Nobody")));
        }
    }
}
