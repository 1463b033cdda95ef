using System.Linq;
using Xunit;

namespace EldeRex.Tests
{
    [Collection("site")]
    public class DirectoryTests
    {
        readonly Sites sites;

        public DirectoryTests(Sites sites)
        {
            this.sites = sites;
        }

        [Fact]
        public void DirectoryListsProfilesByLastNameInThreeColumns()
        {
            string page = sites.Main.Get("Default.aspx");

            Assert.Contains("<b>Henry Baumann</b>", page);
            string[] order = { "Baumann", "Brunner", "Fischer", "Frei", "Huber", "Keller" };
            int[] at = order.Select(n => page.IndexOf(n + "</b>")).ToArray();
            Assert.True(at.All(i => i > 0) && at.SequenceEqual(at.OrderBy(i => i)), string.Join(",", at));
            Assert.DoesNotContain("Meyer</b>", page); // page 2
            Assert.Equal(3, page.Split(new[] { "</tr>" }, 0)[0].Split(new[] { "class=AETMcell" }, 0).Length - 1);
            Assert.Contains("<a class=AETMmail href='mailto:bob@contoso.example'>bob@contoso.example</a>", page);
            Assert.Contains("Manager: Alice&nbsp;Meyer", page);
            Assert.Contains("Page 1 of 2", page);
            Assert.DoesNotContain("Error", page);
        }
    }
}
