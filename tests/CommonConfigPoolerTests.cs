/*
 * Exercises the static configuration pooler through real files. Each test writes XML into its own
 * temporary folder, points the pooler's path resolver at a chosen folder and reloads before
 * asserting. The files on disk are removed in Dispose. The pooler's state, including the resolver
 * and any event handlers, stays static across tests, so each test sets it up itself and undoes any
 * subscriptions it adds. The tests cover parent-folder search, merging of the common and local
 * files per attribute, typed getters with defaults, nested sections, error cases, reloads under
 * load, the file watch and key-attribute detection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Torvano.CommonConfiguration;
using Xunit;

// The pooler is static and loads once per process, so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvano.CommonConfiguration.Tests
{
    public class CommonConfigPoolerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a unique folder; the "N"
        /// format gives hex digits with no hyphens.
        /// </summary>
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "commonconfig-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // Recursive, so nested level folders and the files written into them go too.
            Directory.Delete(_root, true);
        }

        private static string Config(string body)
        {
            // Wraps the sections in the GlobalConfig root so each test passes only its sections.
            return "<GlobalConfig>" + body + "</GlobalConfig>";
        }

        // Writes the given files into a folder below this test's temporary root, points the
        // pooler at that folder and reloads.
        private string Use(string folder, string common, string local = null)
        {
            // Passing null for common or local skips that file, so a folder can hold one file,
            // both or none.
            var path = Path.Combine(_root, folder);
            Directory.CreateDirectory(path);
            if (common != null)
                File.WriteAllText(Path.Combine(path, CommonConfigPooler.CONFIG_NAME), common);
            if (local != null)
                File.WriteAllText(Path.Combine(path, CommonConfigPooler.LOCAL_CONFIG_NAME), local);
            // The lambda captures this folder, so later Refresh calls keep searching from it until
            // something sets the resolver again.
            CommonConfigPooler.PathResolver = () => path;
            CommonConfigPooler.Refresh();
            return path;
        }

        [Fact]
        public void SearchFindsBothFilesInParentFoldersAndLocalWinsPerAttribute()
        {
            // The common file sits in the root, the local file one level down, and nothing in
            // level2. The last Use points the search at level2, so both files can only be found by
            // walking up through parent folders.
            Use("", Config("<A b=\"common\" c=\"common\"/>"));
            Use("level1", null, Config("<A b=\"local\"/>"));
            Use(Path.Combine("level1", "level2"), null);

            // b comes from the local file, while c falls back to the common file because the local
            // A lacks it.
            Assert.Equal("local", CommonConfigPooler.GetConfigValue("A", "b"));
            Assert.Equal("common", CommonConfigPooler.GetConfigValue("A", "c"));
        }

        [Fact]
        public void LoadsWithoutFilesAndReportsTheSectionNotFound()
        {
            // A folder with no files at all still has to load without an error.
            Use("empty", null);

            Assert.False(CommonConfigPooler.Contains("A"));
            var error = Assert.Throws<ArgumentException>(() => CommonConfigPooler.GetSection("A"));
            Assert.Contains("not found", error.Message);
        }

        [Fact]
        public void ContainsLooksInBothFilesAndAMissingAttributeIsAnError()
        {
            // C exists only in the common file. L exists in both, with b in the local file and c
            // only in the common one.
            Use("values", Config("<C b=\"1\"/><L c=\"3\"/>"), Config("<L b=\"2\"/>"));

            Assert.True(CommonConfigPooler.Contains("C"));
            Assert.True(CommonConfigPooler.Contains("L"));
            Assert.False(CommonConfigPooler.Contains("Z"));
            Assert.True(CommonConfigPooler.Contains("L", "b"));
            Assert.False(CommonConfigPooler.Contains("L", "x"));
            // The common file's attribute counts where the local section lacks it, as in GetConfigValue.
            Assert.True(CommonConfigPooler.Contains("L", "c"));
            Assert.False(CommonConfigPooler.Contains("Z", "b"));
            // Assert.Throws matches the exact type, so this expects a plain Exception and not a
            // subclass.
            var error = Assert.Throws<Exception>(() => CommonConfigPooler.GetConfigValue("L", "x"));
            Assert.Contains("Could not find attribute x in section L", error.Message);
        }

        [Fact]
        public void TypedValuesParseOrFallBackToTheirDefault()
        {
            // The value "x" parses as none of the types, so each getter given a default returns
            // it. The host name only has to resolve to loopback, either IPv4 or IPv6, so only that
            // and the port are checked.
            Use("typed", Config("<T i=\"42\" d=\"2.5\" f=\"true\" bad=\"x\" ip=\"127.0.0.1:9000\" host=\"localhost:9001\"/>"));

            Assert.Equal(42, CommonConfigPooler.GetInt32("T", "i"));
            Assert.Equal(7, CommonConfigPooler.GetInt32("T", "bad", 7));
            Assert.Equal(double.Parse("2.5"), CommonConfigPooler.GetDouble("T", "d"));
            Assert.Equal(1.5, CommonConfigPooler.GetDouble("T", "bad", 1.5));
            Assert.True(CommonConfigPooler.GetBoolean("T", "f"));
            Assert.True(CommonConfigPooler.GetBoolean("T", "bad", true));
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 9000), CommonConfigPooler.GetIPEndPoint("T", "ip"));
            var host = CommonConfigPooler.GetIPEndPoint("T", "host");
            Assert.True(IPAddress.IsLoopback(host.Address));
            Assert.Equal(9001, host.Port);
        }

        [Fact]
        public void SectionsSkipCommentsAndReadTheirChildren()
        {
            Use("sections", Config(
                "<Feeds><!-- note --><Feed name=\"Prices\" port=\"81\" rate=\"2.5\" live=\"true\" at=\"127.0.0.1:9000\"/>" +
                "<Feed name=\"Orders\"/><Group><Inner key=\"deep\"> text </Inner></Group></Feeds>"));

            // The comment node is skipped. With one argument, every child element is returned in
            // document order, including Group; a second argument filters the children by element
            // name.
            Assert.Equal(new[] { "Feed", "Feed", "Group" }, CommonConfigPooler.GetSections("Feeds").Select(s => s.Name));
            var feeds = CommonConfigPooler.GetSections("Feeds", "Feed");
            Assert.Equal(new[] { "Prices", "Orders" }, feeds.Select(s => s.GetConfigValue("name")));
            Assert.True(feeds[0].Contains("port"));
            Assert.False(feeds[1].Contains("port"));
            Assert.Equal(81, feeds[0].GetInt32("port"));
            Assert.Equal(double.Parse("2.5"), feeds[0].GetDouble("rate"));
            Assert.True(feeds[0].GetBoolean("live"));
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 9000), feeds[0].GetIPEndPoint("at"));
            Assert.Equal(5, feeds[1].GetInt32("port", 5));

            // The indexer follows a dotted path into nested children. Text comes back trimmed,
            // while the pooler's Text returns Group's inner XML exactly as written.
            var inner = CommonConfigPooler.GetSection("Feeds")["Group.Inner"];
            Assert.Equal("deep", inner.GetConfigValue("key"));
            Assert.Equal("text", inner.Text);
            Assert.Equal("<Inner key=\"deep\"> text </Inner>", CommonConfigPooler.Text("Feeds.Group"));
        }

        [Fact]
        public void MissingAndRepeatedSectionsAreErrors()
        {
            // Twice appears twice at the top level, and Feed appears twice inside Feeds.
            Use("errors", Config("<Twice/><Twice/><Feeds><Feed/><Feed/></Feeds>"));

            Assert.Throws<ArgumentException>(() => CommonConfigPooler.GetSection("Missing"));
            Assert.Throws<ArgumentException>(() => CommonConfigPooler.GetSections("Missing"));
            Assert.Throws<ArgumentException>(() => CommonConfigPooler.GetSection("Twice"));
            var feeds = CommonConfigPooler.GetSection("Feeds");
            // The section indexer throws on a duplicate name but returns null for an absent one,
            // unlike GetSection, which throws in both cases.
            Assert.Throws<ArgumentException>(() => feeds["Feed"]);
            Assert.Null(feeds["None"]);
        }

        [Fact]
        public void RefreshPicksUpAnEdit()
        {
            var path = Use("refresh", Config("<A b=\"1\"/>"));
            var file = Path.Combine(path, CommonConfigPooler.CONFIG_NAME);
            // Lookups made while reloads run on another thread find the section every time.
            var reloads = Task.Run(() => { for (var i = 0; i < 500; i++) CommonConfigPooler.Refresh(); });
            var missed = 0;
            while (!reloads.IsCompleted)
                if (!CommonConfigPooler.Contains("A")) missed++;
            reloads.Wait();
            Assert.Equal(0, missed);
            File.WriteAllText(file, Config("<A b=\"2\"/>"));

            CommonConfigPooler.Refresh();

            Assert.Equal("2", CommonConfigPooler.GetConfigValue("A", "b"));
            // A malformed edit fails the reload and keeps the values loaded before it.
            File.WriteAllText(file, "<GlobalConfig>");
            // An unclosed root makes Refresh throw XmlException, and the next line expects the
            // earlier values to survive.
            Assert.Throws<XmlException>(() => CommonConfigPooler.Refresh());
            Assert.Equal("2", CommonConfigPooler.GetConfigValue("A", "b"));
        }

        [Fact]
        public void WriteToTheWatchedFileRaisesConfigurationChanged()
        {
            var path = Use("watch", Config("<A b=\"1\"/>"));
            var file = Path.Combine(path, CommonConfigPooler.CONFIG_NAME);
            // Dates the loaded file back, so the write below is newer even on a coarse clock.
            File.SetLastWriteTime(file, DateTime.Now.AddSeconds(-10));
            // Reloading after backdating makes the loaded state match the older write time.
            CommonConfigPooler.Refresh();
            using (var changed = new ManualResetEventSlim())
            using (var errors = new ErrorListener())
            {
                // Kept in a variable so the finally block can unsubscribe it. The event is static,
                // so a leftover handler would outlive this test.
                ConfigurationChangedHandler handler = () => changed.Set();
                CommonConfigPooler.ConfigurationChanged += handler;
                Trace.Listeners.Add(errors);
                try
                {
                    // A half-written file fails the reload, is reported, and is read again on a
                    // later tick once whole, though its write time has not moved.
                    var written = DateTime.Now.AddSeconds(-5);
                    // Both writes get the same time, five seconds ago: newer than the loaded file,
                    // but unchanged between them. The second write therefore has to be picked up
                    // by a retry, not by a new timestamp.
                    File.WriteAllText(file, "<GlobalConfig>");
                    File.SetLastWriteTime(file, written);
                    // Waits up to ten seconds for the failed reload to be traced with the file
                    // name in the message.
                    Assert.True(errors.Reported.Wait(TimeSpan.FromSeconds(10)));
                    Assert.Equal("1", CommonConfigPooler.GetConfigValue("A", "b"));
                    File.WriteAllText(file, Config("<A b=\"2\"/>"));
                    File.SetLastWriteTime(file, written);

                    Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
                    Assert.Equal("2", CommonConfigPooler.GetConfigValue("A", "b"));
                }
                finally
                {
                    Trace.Listeners.Remove(errors);
                    CommonConfigPooler.ConfigurationChanged -= handler;
                }
            }
        }

        // Notes the error that the watch reports for a failed reload.
        private sealed class ErrorListener : TraceListener
        {
            public readonly ManualResetEventSlim Reported = new ManualResetEventSlim();

            public override void Write(string message)
            {
            }

            /// <summary>
            /// Only whole lines that name the config file count; Write is ignored.
            /// </summary>
            public override void WriteLine(string message)
            {
                if (message.Contains(CommonConfigPooler.CONFIG_NAME))
                    Reported.Set();
            }
        }

        [Fact]
        public void SettingPathResolverMovesTheSearch()
        {
            var path = Path.Combine(_root, "resolver");
            Directory.CreateDirectory(path);
            // The file is written before the resolver points here, so the Refresh that follows,
            // still using the earlier resolver, must not find it.
            File.WriteAllText(Path.Combine(path, CommonConfigPooler.CONFIG_NAME), Config("<Resolved b=\"yes\"/>"));
            CommonConfigPooler.Refresh();
            Assert.False(CommonConfigPooler.Contains("Resolved"));

            CommonConfigPooler.PathResolver = () => path;
            CommonConfigPooler.Refresh();

            Assert.Equal("yes", CommonConfigPooler.GetConfigValue("Resolved", "b"));
        }

        [Fact]
        public void FindKeyAttributeNamesTheAttributeThatIsThere()
        {
            var document = new XmlDocument();
            // The five elements carry Name, name, Id, id and an unrelated attribute.
            document.LoadXml("<r><a Name=\"1\"/><a name=\"2\"/><a Id=\"3\"/><a id=\"4\"/><a other=\"5\"/></r>");
            var nodes = document.DocumentElement.ChildNodes.Cast<XmlNode>().ToArray();

            // For each of the first four, the returned name must index the attribute that is
            // there, giving its value "1" to "4".
            for (var i = 0; i < 4; i++)
                Assert.Equal((i + 1).ToString(), nodes[i].Attributes[CommonConfigSection.FindKeyAttribute(nodes[i])].Value);
            // With none of those attributes present, the result is an empty string rather than
            // null.
            Assert.Equal(string.Empty, CommonConfigSection.FindKeyAttribute(nodes[4]));
        }
    }
}
