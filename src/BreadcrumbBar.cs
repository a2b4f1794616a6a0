/*
 * Shows a folder path as a row of segment buttons separated by ">" labels, and can switch to a
 * text box for typing a path. SetPath checks that the directory exists, rebuilds the row through
 * GetBreadcrumbItems and BuildItems, and mirrors the path in the text box. Clicking a segment
 * raises ItemClicked with that segment's path. Clicking a separator opens a menu of the subfolders
 * of the segment to its left, and choosing one both sets the path and raises the event. Clicking
 * bare space in the row hides the panel and shows the text box. Enter or leaving the box commits,
 * Escape cancels, and _isEditing keeps the two modes apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows.Forms;

namespace QFile
{
    public class BreadcrumbBar : UserControl
    {
        /// <summary>
        /// These constants describe the content strip. The panel's padding and the text box bounds
        /// both use them, so the typed path appears exactly where the buttons were.
        /// </summary>
        private const int ContentTop = 4;
        private const int ContentHorizontalPadding = 4;
        private const int ContentHeight = 24;

        private readonly FlowLayoutPanel _panel;
        private readonly TextBox _pathTextBox;
        /// <summary>
        /// Holds only a path that existed when SetPath accepted it, and stays null until the first
        /// valid SetPath.
        /// </summary>
        private string _currentPath;
        /// <summary>
        /// True while the text box is shown. It makes BeginEditPath ignore a repeated call and lets
        /// Leave commit only during an edit.
        /// </summary>
        private bool _isEditing;

        public event EventHandler<BreadcrumbNavigateEventArgs> ItemClicked;

        public string CurrentPath
        {
            get { return _currentPath; }
            // The setter goes through SetPath, so a blank or nonexistent path is silently ignored
            // and the previous value stays.
            set { SetPath(value); }
        }

        public BreadcrumbBar()
        {
            Height = 36;
            Dock = DockStyle.Top;
            BackColor = Color.White;

            // 1. 按钮容器：显示态面包屑
            _panel = new FlowLayoutPanel();
            _panel.Dock = DockStyle.Fill;
            _panel.AutoScroll = true;
            _panel.WrapContents = false;
            _panel.FlowDirection = FlowDirection.LeftToRight;

            // The top padding equals ContentTop, so buttons of ContentHeight line up with the
            // place LayoutPathTextBox gives the text box.
            _panel.Padding = new Padding(ContentHorizontalPadding, ContentTop, ContentHorizontalPadding, 2);

            _panel.BackColor = Color.White;
            _panel.MouseDown += Panel_MouseDown;

            // 2. 输入态 TextBox：只在内容区域内部显示
            _pathTextBox = new TextBox();
            _pathTextBox.Dock = DockStyle.None;
            _pathTextBox.Visible = false;
            _pathTextBox.BorderStyle = BorderStyle.FixedSingle;
            _pathTextBox.Font = Font;
            _pathTextBox.Margin = new Padding(0);
            // With AutoSize off, Height can be forced to ContentHeight instead of the font's
            // natural height.
            _pathTextBox.AutoSize = false;
            _pathTextBox.Height = ContentHeight;
            _pathTextBox.KeyDown += PathTextBox_KeyDown;
            _pathTextBox.Leave += PathTextBox_Leave;

            // Both controls share this parent. Bringing the panel to the front makes it the
            // visible layer at start, and the text box is hidden until editing begins.
            Controls.Add(_pathTextBox);
            Controls.Add(_panel);

            _panel.BringToFront();

            Resize += BreadcrumbBar_Resize;
            // Sets the initial layout; the Resize handler keeps the text box bounds in step after
            // that.
            LayoutPathTextBox();
        }

        private void BreadcrumbBar_Resize(object sender, EventArgs e)
        {
            LayoutPathTextBox();
        }

        // 输入框放到内容区域内部
        private void LayoutPathTextBox()
        {
            try
            {
                // Example: with a client area of 300×36, the height is min(24, 32) = 24, top is 4
                // and width is 292. With a client height of 20, the height becomes 16 and top
                // becomes 4 + 4 = 8, which centres it in the 24-pixel strip.
                int textBoxHeight = Math.Min(ContentHeight, Math.Max(1, ClientSize.Height - ContentTop));
                int top = ContentTop + Math.Max(0, (ContentHeight - textBoxHeight) / 2);
                int width = Math.Max(0, ClientSize.Width - 2 * ContentHorizontalPadding);

                _pathTextBox.SetBounds(ContentHorizontalPadding, top, width, textBoxHeight);
            }
            catch
            {
            }
        }

        private void Panel_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a left press on bare panel space enters edit mode. GetChildAtPoint finds a
            // button or separator under the cursor, and those keep their own click behaviour.
            if (e.Button != MouseButtons.Left)
                return;

            // 不在任何按钮或分隔符上 -> 编辑路径
            if (_panel.GetChildAtPoint(e.Location) == null)
            {
                BeginEditPath();
            }
        }

        private void PathTextBox_TextChanged(object sender, EventArgs e)
        {
            if (_isEditing)
            {
                string text = _pathTextBox.Text;
                if (Directory.Exists(text))
                {
                    SetPath(text);
                }
            }
        }

        private void PathTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Marking the key press as suppressed keeps Enter and Escape from being processed
                // further by the text box once they have been handled here.
                e.SuppressKeyPress = true;
                CommitEditPath();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                CancelEditPath();
            }
        }

        private void PathTextBox_Leave(object sender, EventArgs e)
        {
            // Commit and Cancel both clear _isEditing before they hide the text box, so a Leave
            // raised while it is being hidden does not commit a second time.
            if (_isEditing)
            {
                CommitEditPath();
            }
        }

        /// <summary>
        /// 设置当前路径并刷新面包屑
        /// </summary>
        public void SetPath(string path)
        {
            // Changes only the display and never raises ItemClicked. The path text is kept as
            // given, while the segments are built from its full form.
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (!Directory.Exists(path))
                return;

            _currentPath = path;
            BuildItems(path);
            _pathTextBox.Text = path;
        }

        /// <summary>
        /// 进入路径编辑模式
        /// </summary>
        public void BeginEdit()
        {
            // Public entry to edit mode; it does nothing if an edit is already under way.
            BeginEditPath();
        }

        // ===== 面包屑按钮构建 =====

        private void BuildItems(string path)
        {
            // Suspending layout batches the removals and additions so that the flow panel lays
            // itself out once.
            _panel.SuspendLayout();
            // Disposing a button or separator also removes it from the panel and frees its handle.
            while (_panel.Controls.Count > 0)
                _panel.Controls[0].Dispose();

            List<BreadcrumbItem> items = GetBreadcrumbItems(path);

            for (int i = 0; i < items.Count; i++)
            {
                BreadcrumbItem item = items[i];

                Button btn = CreateButton(item);
                _panel.Controls.Add(btn);

                // 最后一段后面不需要 ">"
                if (i < items.Count - 1)
                {
                    // The separator after item i carries item i's path, so it lists that segment's
                    // children. For C:\A\B, the two separators carry C:\ and C:\A.
                    Label separator = CreateSeparator(item.Path);
                    _panel.Controls.Add(separator);
                }
            }

            _panel.ResumeLayout();
        }

        private Label CreateSeparator(string parentPath)
        {
            Label separator = new Label();
            separator.Text = ">";
            separator.Tag = parentPath;

            separator.AutoSize = false;
            separator.Width = 18;
            separator.Height = ContentHeight;

            separator.TextAlign = ContentAlignment.MiddleCenter;
            separator.Margin = new Padding(1, 0, 1, 0);
            separator.ForeColor = Color.Gray;
            separator.BackColor = Color.White;
            separator.Cursor = Cursors.Hand;

            separator.MouseEnter += (s, e) =>
            {
                separator.BackColor = Color.FromArgb(230, 240, 255);
                separator.ForeColor = Color.FromArgb(30, 90, 180);
            };
            separator.MouseLeave += (s, e) =>
            {
                separator.BackColor = Color.White;
                separator.ForeColor = Color.Gray;
            };
            separator.Click += (s, e) => ShowChildFolderMenu(separator);

            return separator;
        }

        private void ShowChildFolderMenu(Label separator)
        {
            if (separator == null) return;

            // The tag holds the segment path set in CreateSeparator. The directory is checked
            // again because it may have been removed since the row was built.
            string parentPath = Convert.ToString(separator.Tag);
            if (string.IsNullOrWhiteSpace(parentPath) || !Directory.Exists(parentPath))
                return;

            // A new menu is built on every click and is disposed once it has closed.
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Closed += (s, e) => menu.BeginInvoke((Action)menu.Dispose);

            try
            {
                // GetDirectories returns full paths. Under one parent, sorting them
                // case-insensitively orders the menu by folder name.
                string[] dirs = Directory.GetDirectories(parentPath);
                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);

                if (dirs.Length == 0)
                {
                    menu.Items.Add(new ToolStripMenuItem("无子文件夹") { Enabled = false });
                }
                else
                {
                    foreach (string dir in dirs)
                    {
                        ToolStripMenuItem item = new ToolStripMenuItem(GetDirectoryDisplayName(dir));
                        item.Tag = dir;
                        item.Click += ChildFolderMenuItem_Click;
                        menu.Items.Add(item);
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access and I/O errors become a single disabled entry, so the menu still opens
                // and shows why it is empty. Other exception types are not caught here.
                menu.Items.Add(new ToolStripMenuItem("无权限访问") { Enabled = false });
            }
            catch (IOException)
            {
                menu.Items.Add(new ToolStripMenuItem("无法读取文件夹") { Enabled = false });
            }

            // Opens the menu just below the separator's bottom-left corner.
            menu.Show(separator, new Point(0, separator.Height));
        }

        private void ChildFolderMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = sender as ToolStripMenuItem;
            // The tag holds the full subfolder path set in ShowChildFolderMenu.
            string selectedPath = menuItem != null ? Convert.ToString(menuItem.Tag) : null;

            if (string.IsNullOrWhiteSpace(selectedPath) || !Directory.Exists(selectedPath))
                return;

            // Unlike a segment button, choosing from the menu rebuilds the row itself before
            // raising ItemClicked.
            SetPath(selectedPath);
            OnItemClicked(selectedPath);
        }

        private static string GetDirectoryDisplayName(string path)
        {
            try
            {
                // Trailing separators are removed first because Path.GetFileName returns an empty
                // string for a path that ends in one. A root such as C:\ still gives an empty
                // name, so the whole path is shown instead.
                string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return string.IsNullOrWhiteSpace(name) ? path : name;
            }
            catch
            {
                return path;
            }
        }

        private Button CreateButton(BreadcrumbItem item)
        {
            Button btn = new Button();
            btn.Text = item.Text;
            btn.Tag = item.Path;

            // The width is set from the measured text below rather than by AutoSize.
            btn.AutoSize = false;
            btn.Height = ContentHeight;
            btn.FlatStyle = FlatStyle.Flat;
            btn.BackColor = Color.White;
            btn.ForeColor = Color.FromArgb(40, 40, 40);
            btn.Margin = new Padding(0);
            btn.Padding = new Padding(4, 0, 4, 0);
            btn.TextAlign = ContentAlignment.MiddleCenter;
            // Turning off UseMnemonic, together with NoPrefix when measuring, keeps an & in a
            // folder name shown literally instead of as an access-key underline.
            btn.UseMnemonic = false;
            btn.AutoEllipsis = false;
            btn.FlatAppearance.BorderSize = 0;

            // 宽度按文字自适应，内容长也不会被截断
            Size measured = TextRenderer.MeasureText(
                item.Text,
                btn.Font,
                new Size(int.MaxValue, btn.Height),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

            // Example: text measuring 50 px gives a 66 px button, while text measuring 10 px is
            // raised to the 28 px minimum.
            btn.Width = Math.Max(28, measured.Width + 16);

            btn.MouseEnter += (s, e) => btn.BackColor = Color.FromArgb(230, 240, 255);
            btn.MouseLeave += (s, e) => btn.BackColor = Color.White;

            // A segment click only raises ItemClicked; CurrentPath and the row are left unchanged
            // here.
            btn.Click += (s, e) =>
            {
                string targetPath = Convert.ToString(btn.Tag);
                if (!string.IsNullOrWhiteSpace(targetPath))
                {
                    OnItemClicked(targetPath);
                }
            };

            return btn;
        }

        private List<BreadcrumbItem> GetBreadcrumbItems(string path)
        {
            List<BreadcrumbItem> items = new List<BreadcrumbItem>();

            // The path is made absolute so that the root can be cut off by length. For example,
            // E:\Data\Docs gives root E:\ and rest Data\Docs.
            string fullPath = Path.GetFullPath(path);

            string rootPath = Path.GetPathRoot(fullPath);
            string restPath = fullPath.Substring(rootPath.Length);

            // 第一段：盘符
            if (!string.IsNullOrEmpty(rootPath))
            {
                items.Add(new BreadcrumbItem
                {
                    Text = rootPath,  // 盘符带斜杠，如 E:\
                    Path = rootPath
                });
            }

            // 后续段落
            string[] parts = restPath.Split(
                new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);

            // Segment paths are built up one step at a time, so E:\Data\Docs yields E:\, E:\Data
            // and E:\Data\Docs. RemoveEmptyEntries drops the empty pieces left by doubled or
            // trailing separators.
            string tempPath = rootPath;

            foreach (string part in parts)
            {
                tempPath = Path.Combine(tempPath, part);
                items.Add(new BreadcrumbItem
                {
                    Text = part,
                    Path = tempPath
                });
            }

            return items;
        }

        private void OnItemClicked(string path)
        {
            // The delegate is copied to a local before the null check, so a handler removed in
            // between is not invoked as null.
            EventHandler<BreadcrumbNavigateEventArgs> handler = ItemClicked;
            if (handler != null)
            {
                handler(this, new BreadcrumbNavigateEventArgs(path));
            }
        }

        // ===== 路径编辑逻辑 =====

        private void BeginEditPath()
        {
            if (_isEditing)
                return;

            _isEditing = true;

            // Editing always starts from the current path, or from an empty box before any path
            // has been set. All text is selected, so typing replaces it at once.
            _pathTextBox.Text = _currentPath ?? "";
            LayoutPathTextBox();
            _pathTextBox.Visible = true;
            _panel.Visible = false;
            _pathTextBox.BringToFront();
            _pathTextBox.Focus();
            _pathTextBox.SelectAll();
        }

        private void CancelEditPath()
        {
            // Whatever was typed is discarded; the box is refilled from _currentPath the next time
            // editing starts.
            _isEditing = false;
            _pathTextBox.Visible = false;
            _panel.Visible = true;
            _panel.BringToFront();
        }

        private void CommitEditPath()
        {
            if (!_isEditing)
                return;

            // The input is normalized before the existence check, so quoted paths, environment
            // variables and relative paths are all accepted.
            string input = NormalizeInputPath(_pathTextBox.Text);

            if (!string.IsNullOrWhiteSpace(input) && Directory.Exists(input))
            {
                // Edit mode is left before SetPath and ItemClicked run, so handlers find the bar
                // back in its normal state.
                _isEditing = false;
                _pathTextBox.Visible = false;
                _panel.Visible = true;
                _panel.BringToFront();

                SetPath(input);
                OnItemClicked(input);
            }
            else
            {
                // 路径无效时播放系统提示音并退出编辑
                SystemSounds.Beep.Play();
                // On an invalid path, _currentPath and the row stay as they were.
                CancelEditPath();
            }
        }

        private string NormalizeInputPath(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            string trimmed = input.Trim();

            // 去掉引号（剪贴板里复制路径时可能带引号）
            if (trimmed.Length >= 2 &&
                ((trimmed.StartsWith("\"") && trimmed.EndsWith("\"")) ||
                (trimmed.StartsWith("'") && trimmed.EndsWith("'"))))
            {
                // The quotes are removed only when they match at both ends; a single quote
                // character on its own is left as it is.
                trimmed = trimmed.Substring(1, trimmed.Length - 2);
            }

            // 展开环境变量（例如 %USERPROFILE%）
            trimmed = Environment.ExpandEnvironmentVariables(trimmed);

            try
            {
                // Relative input resolves against the process's current directory. A path that
                // GetFullPath rejects gives null, which CommitEditPath treats as invalid.
                trimmed = Path.GetFullPath(trimmed);
            }
            catch
            {
                return null;
            }

            return trimmed;
        }

        /// <summary>
        /// Pairs the caption on a segment button with the full path it navigates to.
        /// </summary>
        private class BreadcrumbItem
        {
            public string Text { get; set; }
            public string Path { get; set; }
        }
    }
}
