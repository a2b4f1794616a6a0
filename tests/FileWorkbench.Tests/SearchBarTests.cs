using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QFile.Tests
{
    public class SearchBarTests
    {
        private static readonly string Root = Path.GetPathRoot(Path.GetTempPath());

        private static string[] SavedRoots()
        {
            return JObject.Parse(File.ReadAllText(UiTestHelper.ConfigPath))["SearchBarSelectedDriveRoots"].Select(t => (string)t).ToArray();
        }

        [Fact]
        public void DriveScope_FirstStartSavesTheDefaultAndAMenuToggleIsSaved()
        {
            File.Delete(UiTestHelper.ConfigPath);

            using (var form = UiTestHelper.ShowMainWindow())
            {
                var searchBar = UiTestHelper.Find<SearchBar>(form);
                Assert.Equal(new[] { Root }, searchBar.SelectedDriveRoots);
                Assert.Equal(new[] { Root }, SavedRoots());

                // The drive button sits at the left of the box; its menu opens below it.
                UiTestHelper.Raise(searchBar, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 40, 15, 0));
                UiTestHelper.ClickScreen(searchBar.PointToScreen(new System.Drawing.Point(50, 27 + 12)));
                UiTestHelper.PumpUntil(() => searchBar.SelectedDriveRoots.Count == 0, 2000);

                Assert.Empty(searchBar.SelectedDriveRoots);
                Assert.Empty(SavedRoots());
            }
        }

        [Theory]
        [InlineData("{ \"Other\": 1, \"SearchBarSelectedDriveRoots\": [ \"ROOT\", \"abc\" ] }")]
        [InlineData("{ \"SearchBarSelectedDriveRoots\": \"\\\"ROOT\\\"；abc\" }")]
        public void DriveScope_SavedArrayOrDelimitedStringIsReadBack(string json)
        {
            json = json.Replace("ROOT", Root);
            File.WriteAllText(UiTestHelper.ConfigPath, json);

            using (var searchBar = new SearchBar())
            {
                Assert.Equal(new[] { Root }, searchBar.SelectedDriveRoots);
            }

            Assert.Equal(json, File.ReadAllText(UiTestHelper.ConfigPath));
        }

        [Fact]
        public void SearchBox_ShowsThePlaceholderWhileEmptyAndTheClearButtonClears()
        {
            using (var form = UiTestHelper.ShowMainWindow())
            {
                var searchBar = UiTestHelper.Find<SearchBar>(form);
                var placeholder = UiTestHelper.Find<Label>(searchBar);
                Assert.True(placeholder.Visible);
                Assert.Equal("搜索文件", placeholder.Text);

                searchBar.Text = "报告";
                UiTestHelper.Pump(50);
                Assert.False(placeholder.Visible);

                // The round clear button stands just left of the magnifier at the right end.
                UiTestHelper.Raise(searchBar, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, searchBar.Width - 32 - 12, searchBar.Height / 2, 0));

                Assert.Equal("", searchBar.Text);
            }
        }
    }
}
