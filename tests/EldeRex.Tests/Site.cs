/*
 * Starts a private copy of the example web site and talks to it over HTTP. The constructor copies
 * the example and the tests' SiteFiles into a fresh temp folder and rewrites
 * App_Data/SharePoint.xml. It then launches run.sh on a free loopback port and polls until
 * Default.aspx answers. Get and PostBack send requests, while Accounts and DetailLinks pull values
 * from the returned HTML. Sites builds each variant on first use and is shared by xUnit, which
 * disposes the started ones at the end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace EldeRex.Tests
{
    // A copy of the example site, with the tests' own pages, served by run.sh as the README starts it.
    public sealed class Site : IDisposable
    {
        public const string Chrome = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";
        public const string Firefox = "Mozilla/5.0 (X11; Linux x86_64; rv:120.0) Gecko/20100101 Firefox/120.0";

        readonly Process server;
        readonly int port;
        public readonly string Dir;

        public Site(string farmVersion, string user = null)
        {
            // Climbs from the test binaries' folder until it reaches the folder holding run.sh.
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "run.sh"))) repo = Path.GetDirectoryName(repo);

            Dir = Path.Combine(Path.GetTempPath(), "elderex-site-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(repo, "example"), Dir);
            // This copy runs after the example's, and File.Copy does not overwrite, so a file
            // present in both sources would throw.
            Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiteFiles"), Dir);
            string data = Path.Combine(Dir, "App_Data", "SharePoint.xml");
            // Both replacements use regex replacement patterns, so a "$" in farmVersion or user
            // would be read as a substitution. Each replacement changes every match in the file.
            string xml = Regex.Replace(File.ReadAllText(data), "<farm version=\"[^\"]*\"", "<farm version=\"" + farmVersion + "\"");
            if (user != null) xml = Regex.Replace(xml, " user=\"[^\"]*\"", " user=\"" + user + "\"");
            File.WriteAllText(data, xml);

            port = FreePort();
            server = Process.Start(new ProcessStartInfo("bash", Path.Combine(repo, "run.sh") + " " + port + " " + Dir)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Output is read and dropped asynchronously, so the child never stalls writing to a
            // full pipe.
            server.OutputDataReceived += (s, e) => { };
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();

            // Tries once per second, and a WebException is retried while i is below 120. The 121st
            // failure, like any other exception, stops the server and deletes the copy before
            // rethrowing.
            for (int i = 0; ; i++)
            {
                try
                {
                    Get("Default.aspx");
                    break;
                }
                catch (WebException) when (i < 120)
                {
                    Thread.Sleep(1000);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
        }

        static void Copy(string from, string to)
        {
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(from.Length + 1);
                // Since && binds tighter than ||, bin/ and backslash paths are skipped from both
                // sources, but Images/ and _layouts/ only from the example.
                if (rel.StartsWith("bin/") || rel.StartsWith("\\") || (rel.StartsWith("Images/") || rel.StartsWith("_layouts/")) && from.EndsWith("example")) continue; // run.sh's
                if (rel == "App_Data/Personalization.txt") continue; // the example's own
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, rel)));
                File.Copy(f, Path.Combine(to, rel));
            }
        }

        // A query string of the names and values given in turn.
        public static string Q(params string[] nameValues)
        {
            string q = "";
            // Names go in as given and only values are escaped. Q("aesearch", "Geneva", "cache",
            // "5") gives aesearch=Geneva&cache=5, and an odd count throws on the missing value.
            for (int i = 0; i < nameValues.Length; i += 2)
                q += (i > 0 ? "&" : "") + nameValues[i] + "=" + Uri.EscapeDataString(nameValues[i + 1]);
            return q;
        }

        static int FreePort()
        {
            while (true)
            {
                // Port 0 lets the OS pick a free port p. p is kept only if p+1 can also be bound;
                // otherwise another port is tried.
                TcpListener a = new TcpListener(IPAddress.Loopback, 0);
                a.Start();
                int p = ((IPEndPoint)a.LocalEndpoint).Port;
                try
                {
                    TcpListener b = new TcpListener(IPAddress.Loopback, p + 1);
                    b.Start();
                    b.Stop();
                    return p;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    a.Stop();
                }
            }
        }

        WebClient Client(string userAgent)
        {
            WebClient client = new WebClient { Encoding = System.Text.Encoding.UTF8 };
            client.Headers[HttpRequestHeader.UserAgent] = userAgent;
            return client;
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + port + "/" + path;
        }

        public string Get(string path, string userAgent = Chrome)
        {
            return Client(userAgent).DownloadString(Url(path));
        }

        // Posts the form of a page back to it, with its hidden fields, as a browser does.
        public string PostBack(string path, string page, string eventTarget, Dictionary<string, string> fields = null)
        {
            NameValueCollection form = new NameValueCollection();
            // Only inputs whose type="hidden" comes before name are picked up. A missing value
            // becomes an empty string, and values are HTML-decoded because the page escapes them
            // as attributes.
            foreach (Match input in Regex.Matches(page, "<input type=\"hidden\"[^>]*?name=\"([^\"]+)\"(?:[^>]*?value=\"([^\"]*)\")?"))
                form[input.Groups[1].Value] = WebUtility.HtmlDecode(input.Groups[2].Value);
            form["__EVENTTARGET"] = eventTarget;
            // These are set after the hidden fields, so the event target, then the given fields,
            // replace any same-named value from the page.
            if (fields != null) foreach (var f in fields) form[f.Key] = f.Value;
            return System.Text.Encoding.UTF8.GetString(Client(Chrome).UploadValues(Url(path), form));
        }

        // The account names that a ({AccountName}) template lists, in page order.
        public static List<string> Accounts(string page)
        {
            List<string> names = new List<string>();
            foreach (Match m in Regex.Matches(page, @"\(CONTOSO\\(\w+)\)")) names.Add(m.Groups[1].Value);
            return names;
        }

        // The site paths that a page's {AccountName/popup} links open in the dialog, in page order.
        public static List<string> DetailLinks(string page)
        {
            List<string> links = new List<string>();
            // Keeps the path after the host and turns each doubled backslash, escaped in the
            // script string, into one.
            foreach (Match m in Regex.Matches(page, @"showModalDialog\(\{url:'http://[^/]*/([^']*)'")) links.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
            return links;
        }

        public void Dispose()
        {
            // Sends SIGTERM through kill and waits up to 20 seconds for the server. The copy is
            // then deleted whether or not the server has exited.
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            server.WaitForExit(20000);
            Directory.Delete(Dir, true);
        }
    }

    // The example site at SharePoint 2013, a copy whose farm is SharePoint 2010, and one whose signed-in user is no site
    // administrator, each started once.
    public sealed class Sites : IDisposable
    {
        readonly Lazy<Site> main = new Lazy<Site>(() => new Site("15.0.4569.1000"));
        readonly Lazy<Site> sp2010 = new Lazy<Site>(() => new Site("14.0.7015.1000"));
        readonly Lazy<Site> visitor = new Lazy<Site>(() => new Site("15.0.4569.1000", "i:0#.w|contoso\\bob"));

        public Site Main => main.Value;

        public Site Sp2010 => sp2010.Value;

        public Site Visitor => visitor.Value;

        public void Dispose()
        {
            // Only instances already built are disposed, so a site that was never used is never
            // started here.
            if (main.IsValueCreated) main.Value.Dispose();
            if (sp2010.IsValueCreated) sp2010.Value.Dispose();
            if (visitor.IsValueCreated) visitor.Value.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one Sites for all classes in the "site" collection, passes it to their
    /// constructors and disposes it after they all run.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<Sites>
    {
    }
}
