using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QFile.Tests
{
    public class FrmDemoTests : IDisposable
    {
        private readonly string _root = UiTestHelper.CreateTempFolder();
        private readonly FrmDemo _form = UiTestHelper.ShowMainWindow();

        public FrmDemoTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "zeta", "inner"));
            Directory.CreateDirectory(Path.Combine(_root, "Beta"));
            Directory.CreateDirectory(Path.Combine(_root, "alpha"));
            File.WriteAllText(Path.Combine(_root, "a-first.txt"), "x");
            File.WriteAllText(Path.Combine(_root, "README"), "x");
        }

        public void Dispose()
        {
            _form.Dispose();
            Directory.Delete(_root, true);
        }

        private BreadcrumbBar Bar
        {
            get { return UiTestHelper.Find<BreadcrumbBar>(_form); }
        }

        [Fact]
        public void Start_ListsTheDesktopFoldersFirstWithReadyStatus()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var listView = UiTestHelper.Find<ListView>(_form);

            Assert.Equal(desktop, Bar.CurrentPath);
            Assert.Equal("就绪", UiTestHelper.StatusText(_form));
            Assert.Equal(new[] { "名称", "类型", "修改时间", "路径" }, listView.Columns.Cast<ColumnHeader>().Select(c => c.Text));
            var dirInfo = new DirectoryInfo(desktop);
            Assert.Equal(
                dirInfo.GetDirectories().Select(d => d.FullName).Concat(dirInfo.GetFiles().Select(f => f.FullName)),
                UiTestHelper.ListPaths(_form));
        }

        [Fact]
        public void TypedPath_ListsSubfoldersBeforeFilesWithTypeAndFullPath()
        {
            Environment.SetEnvironmentVariable("FW_TEST_ROOT", _root);

            UiTestHelper.TypePath(_form, "\"%FW_TEST_ROOT%\"");

            Assert.Equal(_root, Bar.CurrentPath);
            var items = UiTestHelper.Find<ListView>(_form).Items.Cast<ListViewItem>().ToList();
            Assert.Equal(5, items.Count);
            Assert.All(items.Take(3), i => Assert.Equal("文件夹", i.SubItems[1].Text));
            var file = items.Single(i => i.Text == "a-first.txt");
            Assert.Equal(".txt", file.SubItems[1].Text);
            Assert.Equal(Path.Combine(_root, "a-first.txt"), file.SubItems[3].Text);
            Assert.Equal("", items.Single(i => i.Text == "README").SubItems[1].Text);
            Assert.True(items.IndexOf(file) >= 3);
        }

        [Fact]
        public void TypedPath_WrongOrEmptyLeavesPathAndListAndEscCancels()
        {
            UiTestHelper.TypePath(_form, _root);
            string[] before = UiTestHelper.ListPaths(_form);

            UiTestHelper.TypePath(_form, Path.Combine(_root, "missing"));
            Assert.Equal(_root, Bar.CurrentPath);
            Assert.Equal(before, UiTestHelper.ListPaths(_form));
            Assert.False(UiTestHelper.Find<TextBox>(Bar).Visible);

            UiTestHelper.TypePath(_form, "   ");
            Assert.Equal(_root, Bar.CurrentPath);

            UiTestHelper.TypePath(_form, "'");
            Assert.Equal(_root, Bar.CurrentPath);

            var panel = UiTestHelper.Find<FlowLayoutPanel>(Bar);
            UiTestHelper.Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, panel.Width - 5, 5, 0));
            var box = UiTestHelper.Find<TextBox>(Bar);
            box.Text = Path.Combine(_root, "alpha");
            UiTestHelper.PressKey(box, Keys.Escape);
            Assert.False(box.Visible);
            Assert.Equal(_root, Bar.CurrentPath);
            Assert.Equal(before, UiTestHelper.ListPaths(_form));
        }

        [Fact]
        public void SegmentClick_ListsThatFolder()
        {
            UiTestHelper.TypePath(_form, Path.Combine(_root, "zeta", "inner"));

            var segment = UiTestHelper.Find<FlowLayoutPanel>(Bar).Controls.OfType<Button>().Single(b => b.Text == "zeta");
            UiTestHelper.Raise(segment, "OnClick", EventArgs.Empty);

            Assert.Equal(new[] { Path.Combine(_root, "zeta", "inner") }, UiTestHelper.ListPaths(_form));
            Assert.Equal(Path.Combine(_root, "zeta"), Bar.CurrentPath);
            Assert.True(segment.IsDisposed);
        }

        [Fact]
        public void SeparatorMenu_ChoosingTheSecondSortedChildNavigatesThere()
        {
            UiTestHelper.TypePath(_form, Path.Combine(_root, "zeta"));

            var separator = UiTestHelper.Find<FlowLayoutPanel>(Bar).Controls.OfType<Label>().Last();
            UiTestHelper.Raise(separator, "OnClick", EventArgs.Empty);
            // The menu opens below the separator with items 22 pixels high: the second is clicked.
            var point = separator.PointToScreen(new System.Drawing.Point(separator.Width / 2, separator.Height + 34));
            UiTestHelper.ClickScreen(point);
            UiTestHelper.PumpUntil(() => Bar.CurrentPath != Path.Combine(_root, "zeta"), 2000);

            Assert.Equal(Path.Combine(_root, "Beta"), Bar.CurrentPath);
        }

        [Fact]
        public void DoubleClickOnFolderRow_OpensItInTheList()
        {
            UiTestHelper.TypePath(_form, _root);
            var listView = UiTestHelper.Find<ListView>(_form);
            listView.Items.Cast<ListViewItem>().Single(i => i.Text == "zeta").Selected = true;

            UiTestHelper.Raise(listView, "OnDoubleClick", EventArgs.Empty);

            Assert.Equal(Path.Combine(_root, "zeta"), Bar.CurrentPath);
            Assert.Equal(new[] { Path.Combine(_root, "zeta", "inner") }, UiTestHelper.ListPaths(_form));
        }

        [Fact]
        public void RightClickOnRow_WithoutTheWindowsShellLeavesTheWindowAsItWas()
        {
            UiTestHelper.TypePath(_form, _root);
            var listView = UiTestHelper.Find<ListView>(_form);
            listView.Items[0].Selected = true;
            string[] before = UiTestHelper.ListPaths(_form);

            UiTestHelper.Raise(listView, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 10, 10, 0));

            Assert.Equal(before, UiTestHelper.ListPaths(_form));
            Assert.Equal(_root, Bar.CurrentPath);
            Assert.False(_form.IsDisposed);
        }
    }
}
