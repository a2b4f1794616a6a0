using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QFile.Tests
{
    public class SearchTests : IDisposable
    {
        private readonly string _root = UiTestHelper.CreateTempFolder();
        private readonly string _keyword = "kw" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string MakeFile(params string[] parts)
        {
            string path = Path.Combine(_root, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "x");
            return path;
        }

        private static List<UsnFileEntry> Search(NtfsUsnJournalSearcher searcher, string root, string keyword, int maxResults, CancellationToken token)
        {
            return searcher.SearchDocumentsAsync(root, keyword, maxResults, token).GetAwaiter().GetResult();
        }

        [Fact]
        public void SearchBox_EnterFillsTheListFromTheDriveAndReportsTheCount()
        {
            string report = MakeFile("docs", _keyword.ToUpperInvariant() + "-report.docx");
            string notes = MakeFile("docs", "deep", "notes-" + _keyword + ".txt");
            MakeFile("docs", _keyword + ".exe");

            using (var form = UiTestHelper.ShowMainWindow())
            {
                var searchBar = UiTestHelper.Find<SearchBar>(form);
                searchBar.Text = _keyword;
                UiTestHelper.PressKey(UiTestHelper.Find<TextBox>(searchBar), Keys.Enter);
                UiTestHelper.PumpUntil(() => UiTestHelper.StatusText(form).StartsWith("搜索完成"), 120000);

                Assert.Equal("搜索完成，找到 2 个结果。", UiTestHelper.StatusText(form));
                var items = UiTestHelper.Find<ListView>(form).Items.Cast<ListViewItem>().OrderBy(i => i.SubItems[3].Text).ToList();
                Assert.Equal(new[] { report, notes }.OrderBy(p => p), items.Select(i => i.SubItems[3].Text));
                Assert.Equal(Path.GetFileName(report), items.Single(i => i.SubItems[3].Text == report).Text);
                Assert.Equal(".docx", items.Single(i => i.SubItems[3].Text == report).SubItems[1].Text);
            }
        }

        [Fact]
        public void SearchBox_BlankKeywordDoesNothingAndEscCancelsARunningSearch()
        {
            using (var form = UiTestHelper.ShowMainWindow())
            {
                var searchBar = UiTestHelper.Find<SearchBar>(form);
                var textBox = UiTestHelper.Find<TextBox>(searchBar);
                string[] before = UiTestHelper.ListPaths(form);

                searchBar.Text = "   ";
                UiTestHelper.PressKey(textBox, Keys.Enter);
                UiTestHelper.Pump(300);
                Assert.Equal(before, UiTestHelper.ListPaths(form));
                Assert.Equal("就绪", UiTestHelper.StatusText(form));

                searchBar.Text = _keyword;
                UiTestHelper.PressKey(textBox, Keys.Enter);
                UiTestHelper.Pump(200);
                UiTestHelper.PressKey(textBox, Keys.Escape);
                UiTestHelper.PumpUntil(() => UiTestHelper.StatusText(form) == "搜索已取消。", 10000);

                Assert.Equal("搜索已取消。", UiTestHelper.StatusText(form));
            }
        }

        [Fact]
        public void Searcher_MatchesDocumentFilesByKeywordIgnoringCaseAndSurvivesALinkLoop()
        {
            string report = MakeFile("Report-" + _keyword.ToUpperInvariant() + ".DOCX");
            string notes = MakeFile("a", "b", "c", _keyword + "_notes.md");
            MakeFile(_keyword + ".exe");
            MakeFile("other.pdf");
            Directory.CreateDirectory(Path.Combine(_root, _keyword + ".pdf"));
            Process.Start("ln", "-s \"" + _root + "\" \"" + Path.Combine(_root, "a", "loop") + "\"").WaitForExit();

            var searcher = new NtfsUsnJournalSearcher();
            var found = new List<UsnFileEntry>();
            var messages = new List<string>();
            searcher.ResultFound += (s, e) => found.Add(e.Entry);
            searcher.ProgressChanged += (s, e) => messages.Add(e.Message);

            var results = Search(searcher, _root, _keyword, 500, CancellationToken.None);

            Assert.Equal(new[] { notes, report }, results.Select(r => r.FullPath).OrderBy(p => p));
            Assert.Equal(results, found);
            var entry = results.Single(r => r.FullPath == report);
            Assert.Equal(Path.GetFileName(report), entry.Name);
            Assert.Equal(".DOCX", entry.Extension);
            Assert.Equal("搜索完成，找到 2 个结果。", messages.Last());
        }

        [Fact]
        public void Searcher_StopsAtMaxResults()
        {
            for (int i = 0; i < 6; i++)
                MakeFile("d" + i, _keyword + i + ".txt");

            var searcher = new NtfsUsnJournalSearcher();
            int raised = 0;
            searcher.ResultFound += (s, e) => raised++;

            var results = Search(searcher, _root, _keyword, 3, CancellationToken.None);

            Assert.Equal(3, results.Count);
            Assert.Equal(3, raised);
        }

        [Fact]
        public void Searcher_CancelledTokenThrowsAndRaisesNothingAfterIt()
        {
            for (int i = 0; i < 20; i++)
                MakeFile(_keyword + i + ".csv");

            var searcher = new NtfsUsnJournalSearcher();
            var cancellation = new CancellationTokenSource();
            int raisedAfterCancel = 0;
            searcher.ResultFound += (s, e) =>
            {
                if (cancellation.IsCancellationRequested)
                    raisedAfterCancel++;
                cancellation.Cancel();
            };
            searcher.ProgressChanged += (s, e) =>
            {
                if (cancellation.IsCancellationRequested)
                    raisedAfterCancel++;
            };

            Assert.ThrowsAny<OperationCanceledException>(() => Search(searcher, _root, _keyword, 500, cancellation.Token));
            Assert.Equal(0, raisedAfterCancel);
        }

        [Fact]
        public void AppLogger_TheFallbackWritesItsReasonToTodaysLog()
        {
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");

            Search(new NtfsUsnJournalSearcher(), _root, _keyword, 500, CancellationToken.None);

            Assert.Contains("[WARN]", File.ReadAllText(logFile));
            Assert.Contains(_root, File.ReadAllText(logFile));
        }
    }
}
