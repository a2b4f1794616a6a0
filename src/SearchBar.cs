/*
 * Draws a rounded search box that combines a borderless TextBox, a placeholder Label and three
 * custom-drawn hit areas: a drive drop-down, a clear button and a search icon. LayoutControls
 * computes the hit rectangles and the child bounds; OnPaint draws from those rectangles, and the
 * mouse handlers test hover and clicks against the same ones. Enter or a click on the search icon
 * raises SearchSubmitted with the text and a sorted copy of the selected drive roots, and Escape
 * raises SearchCancelRequested. The drive selection is a case-insensitive set of normalized roots.
 * It is saved to config.json beside the executable and reloaded from there before the drive menu
 * opens. At construction it falls back to a default picked from the ready drives when nothing is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QFile
{
    public class SearchBar : UserControl
    {
        /// <summary>
        /// Holds the real text. Its Text is the control's Text, and it is hidden while the
        /// placeholder shows.
        /// </summary>
        private readonly TextBox _textBox;
        /// <summary>
        /// Shown instead of the text box while the text is empty and the box has no focus; clicking
        /// it focuses the text box.
        /// </summary>
        private readonly Label _placeholderLabel;
        /// <summary>
        /// Rebuilt from the ready drives on each open, so it always reflects drives present at that
        /// moment.
        /// </summary>
        private readonly ContextMenuStrip _driveMenu;

        // 盘符下拉菜单中选中的盘符会保存到 config.json 的这个键。
        private const string SelectedDriveRootsConfigKey = "SearchBarSelectedDriveRoots";

        /// <summary>
        /// Roots are kept normalized, e.g. "C:\", and compared ignoring case, so "c:\" and "C:\"
        /// count as one drive.
        /// </summary>
        private readonly HashSet<string> _selectedDriveRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolved against the application base directory, so the file lives beside the executable
        /// regardless of the current directory.
        /// </summary>
        private readonly string _configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        /// <summary>
        /// These three rectangles are recomputed by LayoutControls and shared by painting, hover
        /// tracking and click hit-testing.
        /// </summary>
        private Rectangle _driveButtonBounds;
        private Rectangle _searchButtonBounds;
        private Rectangle _clearButtonBounds;
        private bool _driveButtonHover;
        private bool _searchButtonHover;
        /// <summary>
        /// Hover flags only change colours and the cursor; OnMouseMove repaints just when one of
        /// them flips.
        /// </summary>
        private bool _clearButtonHover;
        /// <summary>
        /// True while BuildDriveMenu populates items, so CheckedChanged raised during construction
        /// is not treated as a user choice.
        /// </summary>
        private bool _loadingDriveMenu;
        private string _placeholderText = "中搜索";

        public event EventHandler<SearchSubmittedEventArgs> SearchSubmitted;
        public event EventHandler SearchCancelRequested;
        public event EventHandler SelectedDrivesChanged;

        public SearchBar()
        {
            // UserPaint with double buffering lets OnPaint draw the whole pill shape without
            // flicker, and ResizeRedraw repaints it on every size change.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);

            // BackColor here is still the inherited default; the later BackColor assignment
            // reaches the child through OnBackColorChanged.
            _textBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = BackColor,
                ForeColor = ForeColor
            };
            _textBox.KeyDown += TextBox_KeyDown;
            _textBox.TextChanged += TextBox_TextChanged;
            // Focus changes decide whether the placeholder or the text box is visible, so both
            // events re-evaluate it.
            _textBox.GotFocus += (s, e) => UpdatePlaceholder();
            _textBox.LostFocus += (s, e) => UpdatePlaceholder();
            Controls.Add(_textBox);

            _placeholderLabel = new Label
            {
                AutoSize = false,
                BackColor = BackColor,
                ForeColor = SystemColors.GrayText,
                Text = _placeholderText,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _placeholderLabel.Click += (s, e) => FocusTextBox();
            Controls.Add(_placeholderLabel);

            _driveMenu = new ContextMenuStrip();
            // Runs before layout because it only touches the set and config.json, not any bounds.
            LoadDefaultSelectedDrives();

            // Setting these after the children exist lets the overridden change handlers copy the
            // colours into them.
            BackColor = Color.White;
            ForeColor = SystemColors.ControlText;
            // Changing Size already triggers OnResize and a layout; the explicit LayoutControls
            // below covers the case where the size was already equal.
            Size = new Size(180, 30);
            MinimumSize = new Size(80, 26);
            Padding = new Padding(28, 4, 28, 4);

            LayoutControls();
            UpdatePlaceholder();
        }

        [Browsable(true)]
        [DefaultValue("中搜索")]
        public string PlaceholderText
        {
            get { return _placeholderText; }
            set
            {
                // Null is stored as an empty string, so the label never receives null.
                _placeholderText = value ?? "";
                _placeholderLabel.Text = _placeholderText;
                UpdatePlaceholder();
            }
        }

        /// <summary>盘符下拉菜单中已选中的盘符。</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<string> SelectedDriveRoots
        {
            // Returns a fresh sorted list, so callers changing it do not affect the selection;
            // order ignores case, e.g. {"d:\", "C:\"} gives C:\ then d:\.
            get { return _selectedDriveRoots.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList(); }
            set
            {
                // Entries that cannot be normalized are dropped silently. An empty or null value
                // saves an empty array, which makes the next startup pick the default drive again.
                _selectedDriveRoots.Clear();
                if (value != null)
                {
                    foreach (var drive in value)
                    {
                        var normalized = NormalizeDriveRoot(drive);
                        if (!string.IsNullOrEmpty(normalized))
                        {
                            _selectedDriveRoots.Add(normalized);
                        }
                    }
                }

                // The setter persists and repaints but does not raise SelectedDrivesChanged; only
                // menu clicks do.
                SaveSelectedDrives();
                Invalidate(_driveButtonBounds);
            }
        }

        [Browsable(true)]
        [Bindable(true)]
        public override string Text
        {
            // Text proxies the inner text box, so reads and writes go straight to what the user
            // sees; null is written as an empty string.
            get { return _textBox.Text; }
            set { _textBox.Text = value ?? ""; }
        }

        public void ClearText()
        {
            // Clearing raises TextChanged on the box, which relayouts and hides the clear button;
            // the focus then keeps the placeholder hidden.
            _textBox.Clear();
            FocusTextBox();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);

            // The fields are null if the base class raises this before the constructor has created
            // the children.
            if (_textBox == null || _placeholderLabel == null)
                return;

            _textBox.Font = Font;
            _placeholderLabel.Font = Font;
            LayoutControls();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);

            if (_textBox == null)
                return;

            // Both children copy the background so they blend into the painted pill instead of
            // showing their own colour.
            _textBox.BackColor = BackColor;
            if (_placeholderLabel != null)
                _placeholderLabel.BackColor = BackColor;
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);

            if (_textBox == null)
                return;

            _textBox.ForeColor = ForeColor;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            if (_textBox == null || _placeholderLabel == null)
                return;

            LayoutControls();
            Invalidate();
        }

        /// <summary>
        /// Paints the parent's background and content shifted by this control's position, so the
        /// area outside the rounded corners shows what lies behind instead of a solid rectangle.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Parent == null)
            {
                base.OnPaintBackground(e);
                return;
            }

            var state = e.Graphics.Save();
            try
            {
                // Moving the origin by (-Left, -Top) makes the parent's coordinates line up with
                // this control's client area.
                e.Graphics.TranslateTransform(-Left, -Top);
                InvokePaintBackground(Parent, e);
                InvokePaint(Parent, e);
            }
            finally
            {
                e.Graphics.Restore(state);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // Width-1 and Height-1 keep the 1-pixel border inside the client area. A radius of
            // half the height gives semicircular ends, e.g. height 30 gives radius 15 and 30-pixel
            // arcs.
            using (var path = GetRoundRectanglePath(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
            using (var backgroundBrush = new SolidBrush(BackColor))
            using (var borderPen = new Pen(Color.FromArgb(190, 190, 190)))
            {
                e.Graphics.FillPath(backgroundBrush, path);
                e.Graphics.DrawPath(borderPen, path);
            }

            // Drawn after the background so the prefix, drive button and icons sit on top; the
            // clear button is drawn only when there is text, matching its empty bounds otherwise.
            DrawSearchPrefix(e.Graphics);
            DrawDriveDropDown(e.Graphics);
            DrawSearchIcon(e.Graphics);

            if (!string.IsNullOrEmpty(_textBox.Text))
            {
                DrawClearButton(e.Graphics);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // The text check matches LayoutControls, which sets the clear bounds to
            // Rectangle.Empty when the box is empty.
            bool clearHover = !string.IsNullOrEmpty(_textBox.Text) && _clearButtonBounds.Contains(e.Location);
            bool driveHover = _driveButtonBounds.Contains(e.Location);
            bool searchHover = _searchButtonBounds.Contains(e.Location);
            // Repaints only when a hover state changes, so ordinary mouse movement causes no
            // redraws.
            if (_clearButtonHover != clearHover || _driveButtonHover != driveHover || _searchButtonHover != searchHover)
            {
                _clearButtonHover = clearHover;
                _driveButtonHover = driveHover;
                _searchButtonHover = searchHover;
                Cursor = clearHover || driveHover || searchHover ? Cursors.Hand : Cursors.Default;
                Invalidate(_clearButtonBounds);
                Invalidate(_driveButtonBounds);
                Invalidate(_searchButtonBounds);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            _clearButtonHover = false;
            _driveButtonHover = false;
            _searchButtonHover = false;
            Cursor = Cursors.Default;
            Invalidate(_clearButtonBounds);
            Invalidate(_driveButtonBounds);
            Invalidate(_searchButtonBounds);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // The clear button is tested first because it and the search button lie next to each
            // other at the right; each branch returns so one click does one thing.
            if (e.Button == MouseButtons.Left && !string.IsNullOrEmpty(_textBox.Text) && _clearButtonBounds.Contains(e.Location))
            {
                ClearText();
                return;
            }

            if (e.Button == MouseButtons.Left && _driveButtonBounds.Contains(e.Location))
            {
                // Re-reads config.json first, so a selection written to the file elsewhere is
                // shown as checked in the menu.
                ReloadSelectedDrivesFromConfig();
                ShowDriveMenu();
                return;
            }

            if (e.Button == MouseButtons.Left && _searchButtonBounds.Contains(e.Location))
            {
                OnSearchSubmitted(new SearchSubmittedEventArgs(_textBox.Text, SelectedDriveRoots));
                return;
            }

            // Clicks on any other spot of the control, including the padding, move focus into the
            // text box.
            FocusTextBox();
        }

        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            UpdatePlaceholder();
            // Layout depends on the text: the clear button appears or disappears and the text box
            // narrows or widens.
            LayoutControls();
            Invalidate(_clearButtonBounds);
            Invalidate(_searchButtonBounds);
            // Forwarding lets subscribers of this control's TextChanged see edits made in the
            // inner box.
            OnTextChanged(e);
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                // Setting SuppressKeyPress keeps Escape and Enter from also being delivered to the
                // text box as key presses.
                e.Handled = true;
                e.SuppressKeyPress = true;
                OnSearchCancelRequested(EventArgs.Empty);
                return;
            }

            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            // The event carries a sorted copy of the selection taken at this moment, so later menu
            // changes do not alter it.
            OnSearchSubmitted(new SearchSubmittedEventArgs(_textBox.Text, SelectedDriveRoots));
        }

        private void OnSearchSubmitted(SearchSubmittedEventArgs e)
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null call.
            var handler = SearchSubmitted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnSearchCancelRequested(EventArgs e)
        {
            var handler = SearchCancelRequested;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void FocusTextBox()
        {
            if (!_textBox.Visible)
            {
                _textBox.Visible = true;
            }

            _textBox.BringToFront();
            _textBox.Focus();
            // Puts the caret after the last character instead of selecting the whole text.
            _textBox.Select(_textBox.TextLength, 0);
            // Focus has just been set, so this hides the placeholder and shows the text box.
            UpdatePlaceholder();
        }

        private void UpdatePlaceholder()
        {
            // The placeholder shows only when the box is empty and not focused; focusing or typing
            // swaps it out.
            bool showPlaceholder = string.IsNullOrEmpty(_textBox.Text) && !_textBox.Focused;
            _placeholderLabel.Visible = showPlaceholder;
            _textBox.Visible = !showPlaceholder;

            if (showPlaceholder)
            {
                _placeholderLabel.BringToFront();
            }
            else
            {
                _textBox.BringToFront();
            }

            // The whole control is repainted because the clear button region depends on the text
            // as well.
            Invalidate();
        }

        private void LayoutControls()
        {
            // Worked example for a 180x30 control: contentStart is 38+55+4 = 97, the search button
            // starts at max(98, 180-28-4) = 148, and the drive button is (33, 5, 55, 20).
            const int textStart = 38;
            const int driveButtonWidth = 55;
            const int searchButtonWidth = 28;
            const int clearButtonWidth = 24;
            const int contentStart = textStart + driveButtonWidth + 4;

            bool hasText = !string.IsNullOrEmpty(_textBox.Text);
            // The Math.Max keeps the search button to the right of the content area even when the
            // control is very narrow.
            _searchButtonBounds = new Rectangle(Math.Max(contentStart + 1, Width - searchButtonWidth - 4), 0, searchButtonWidth, Height);

            // The clear button is 16 to 20 pixels square; with height 30 it is 20, and it is
            // centred in a 24-pixel slot left of the search button, so its left is 148-24+2 = 126.
            int buttonSize = Math.Max(16, Math.Min(20, Height - 10));
            _clearButtonBounds = hasText
                ? new Rectangle(
                    _searchButtonBounds.Left - clearButtonWidth + (clearButtonWidth - buttonSize) / 2,
                    (Height - buttonSize) / 2,
                    buttonSize,
                    buttonSize)
                : Rectangle.Empty;

            // With text the box ends two pixels before the clear button (124 in the example, width
            // 27); without text it ends before the search button (146, width 49).
            int rightBoundary = Math.Max(contentStart + 1, (hasText ? _clearButtonBounds.Left : _searchButtonBounds.Left) - 2);

            int textHeight = Math.Min(Height - 8, _textBox.PreferredHeight);
            int textTop = Math.Max(1, (Height - textHeight) / 2);
            // Despite its name, this is the right edge used for the placeholder, which always
            // stops before the search button because the clear button shows only with text.
            int textWidth = Math.Max(contentStart + 1, _searchButtonBounds.Left - 2);
            const int placeholderTop = 2;
            _driveButtonBounds = new Rectangle(textStart - 5, 5, driveButtonWidth, Math.Max(18, Height - 10));
            // Widths are clamped to at least 1 so SetBounds never receives zero or negative sizes
            // on a tiny control.
            _textBox.SetBounds(contentStart, textTop, Math.Max(1, rightBoundary - contentStart), textHeight);
            _placeholderLabel.SetBounds(contentStart, placeholderTop, Math.Max(1, textWidth - contentStart), Math.Max(1, Height - placeholderTop - 2));
        }

        private void DrawSearchPrefix(Graphics graphics)
        {
            // Right-aligned in the strip between x=8 and two pixels before the drive button, so
            // the prefix sits directly against it; with the default layout that strip is 23 pixels
            // wide.
            Rectangle prefixRect = new Rectangle(8, 0, Math.Max(1, _driveButtonBounds.Left - 10), Height);
            TextRenderer.DrawText(
                graphics,
                "在",
                Font,
                prefixRect,
                Color.FromArgb(70, 70, 70),
                TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        private void DrawSearchIcon(Graphics graphics)
        {
            Rectangle buttonRect = _searchButtonBounds;
            if (buttonRect.Width <= 0 || buttonRect.Height <= 0)
                return;

            Color iconColor = _searchButtonHover ? Color.FromArgb(45, 105, 190) : Color.FromArgb(120, 120, 120);
            // Example at height 30: size 16, left 148+(28-16)/2 = 154, top 7, giving an 11x11 lens
            // and a handle running to (170, 23).
            int iconSize = Math.Max(13, Math.Min(16, Height - 12));
            int iconLeft = buttonRect.Left + (buttonRect.Width - iconSize) / 2;
            int iconTop = (Height - iconSize) / 2;
            Rectangle lensRect = new Rectangle(iconLeft, iconTop, iconSize - 5, iconSize - 5);

            using (var pen = new Pen(iconColor, 1.7f))
            {
                graphics.DrawEllipse(pen, lensRect);
                graphics.DrawLine(pen, lensRect.Right - 1, lensRect.Bottom - 1, iconLeft + iconSize, iconTop + iconSize);
            }
        }

        private void DrawDriveDropDown(Graphics graphics)
        {
            Rectangle buttonRect = _driveButtonBounds;
            if (buttonRect.Width <= 0 || buttonRect.Height <= 0)
                return;

            Color borderColor = _driveButtonHover ? Color.FromArgb(80, 140, 220) : Color.FromArgb(205, 205, 205);
            Color backgroundColor = _driveButtonHover ? Color.FromArgb(235, 245, 255) : Color.FromArgb(248, 248, 248);

            // The radius is at least 4 and otherwise half the button height, so a 20-pixel-high
            // button gets fully rounded ends.
            using (var path = GetRoundRectanglePath(buttonRect, Math.Max(4, buttonRect.Height / 2)))
            using (var backgroundBrush = new SolidBrush(backgroundColor))
            using (var borderPen = new Pen(borderColor))
            {
                graphics.FillPath(backgroundBrush, path);
                graphics.DrawPath(borderPen, path);
            }

            string text = GetDriveButtonText();
            // The 18 pixels subtracted from the width leave room for the arrow at the right, and
            // EndEllipsis trims text that does not fit.
            Rectangle textRect = new Rectangle(buttonRect.Left + 6, buttonRect.Top, Math.Max(1, buttonRect.Width - 18), buttonRect.Height);
            TextRenderer.DrawText(
                graphics,
                text,
                Font,
                textRect,
                Color.FromArgb(70, 70, 70),
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            // A small downward triangle 6 pixels wide and 4 high, its right point 6 pixels in from
            // the button edge and centred vertically.
            Point[] arrow =
            {
                new Point(buttonRect.Right - 12, buttonRect.Top + buttonRect.Height / 2 - 2),
                new Point(buttonRect.Right - 6, buttonRect.Top + buttonRect.Height / 2 - 2),
                new Point(buttonRect.Right - 9, buttonRect.Top + buttonRect.Height / 2 + 2)
            };

            using (var arrowBrush = new SolidBrush(Color.FromArgb(90, 90, 90)))
            {
                graphics.FillPolygon(arrowBrush, arrow);
            }
        }

        private void DrawClearButton(Graphics graphics)
        {
            Color backgroundColor = _clearButtonHover ? Color.FromArgb(210, 210, 210) : Color.FromArgb(225, 225, 225);
            Color foreColor = Color.FromArgb(95, 95, 95);

            using (var brush = new SolidBrush(backgroundColor))
            using (var pen = new Pen(foreColor, 1.6f))
            {
                graphics.FillEllipse(brush, _clearButtonBounds);

                // The cross is inset 5 pixels on each side, so on a 20-pixel circle its strokes
                // span 10 pixels.
                int inset = 5;
                graphics.DrawLine(
                    pen,
                    _clearButtonBounds.Left + inset,
                    _clearButtonBounds.Top + inset,
                    _clearButtonBounds.Right - inset,
                    _clearButtonBounds.Bottom - inset);
                graphics.DrawLine(
                    pen,
                    _clearButtonBounds.Right - inset,
                    _clearButtonBounds.Top + inset,
                    _clearButtonBounds.Left + inset,
                    _clearButtonBounds.Bottom - inset);
            }
        }

        private void ShowDriveMenu()
        {
            try
            {
                BuildDriveMenu();
                var point = new Point(_driveButtonBounds.Left, _driveButtonBounds.Bottom + 2);
                // The menu opens just below the drive button, in this control's coordinates.
                _driveMenu.Show(this, point);
            }
            catch
            {
                // Ignore enumeration errors from removed or inaccessible drives.
            }
        }

        private void BuildDriveMenu()
        {
            _driveMenu.Items.Clear();
            // The flag is cleared in finally, so it resets even after the early return for an
            // empty drive list.
            _loadingDriveMenu = true;

            try
            {
                DriveInfo[] readyDrives;
                try
                {
                    // Only ready drives are listed, sorted by name ignoring case, the same
                    // ordering LoadDefaultSelectedDrives uses.
                    readyDrives = DriveInfo.GetDrives()
                        .Where(d => d.IsReady)
                        .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
                catch
                {
                    readyDrives = new DriveInfo[] { };
                }

                if (readyDrives.Length == 0)
                {
                    // A disabled placeholder item keeps the menu from opening empty when no drive
                    // is ready.
                    _driveMenu.Items.Add(new ToolStripMenuItem("无可用盘符") { Enabled = false });
                    return;
                }

                foreach (var drive in readyDrives)
                {
                    string root = NormalizeDriveRoot(drive.Name);
                    // Tag holds the normalized root that the checked-changed handler adds to or
                    // removes from the selection; the label itself is only for display.
                    var item = new ToolStripMenuItem(GetDriveMenuText(drive))
                    {
                        Tag = root,
                        CheckOnClick = true,
                        Checked = _selectedDriveRoots.Contains(root)
                    };
                    // The handler is attached after Checked is initialised, so building the item
                    // does not count as a selection change.
                    item.CheckedChanged += DriveMenuItem_CheckedChanged;
                    _driveMenu.Items.Add(item);
                }
            }
            finally
            {
                _loadingDriveMenu = false;
            }
        }

        private void DriveMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            var item = sender as ToolStripMenuItem;
            var root = item != null ? Convert.ToString(item.Tag) : null;
            // Items without a usable root in Tag, such as the disabled placeholder, are ignored.
            if (string.IsNullOrEmpty(root))
            {
                return;
            }

            if (_loadingDriveMenu)
            {
                return;
            }

            // Unchecking every item leaves the set empty, which saves an empty array and makes the
            // drive button text blank.
            if (item.Checked)
            {
                _selectedDriveRoots.Add(root);
            }
            else
            {
                _selectedDriveRoots.Remove(root);
            }

            SaveSelectedDrives();
            Invalidate(_driveButtonBounds);
            OnSelectedDrivesChanged(EventArgs.Empty);
        }

        private void OnSelectedDrivesChanged(EventArgs e)
        {
            var handler = SelectedDrivesChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void LoadDefaultSelectedDrives()
        {
            try
            {
                // Saved drives win; only when the key is missing, empty or unreadable is a default
                // chosen.
                if (LoadSavedSelectedDrives())
                {
                    return;
                }

                // config.json 里没有这个键时，默认使用第二个盘符；只有一个盘符时退回第一个。
                DriveInfo[] readyDrives = DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (readyDrives.Length == 0)
                {
                    return;
                }

                // With ready drives C:\, D:\ and E:\ this picks D:\; with only C:\ it picks C:\.
                var selectedDrive = readyDrives.Length >= 2 ? readyDrives[1] : readyDrives[0];
                var normalized = NormalizeDriveRoot(selectedDrive.Name);
                if (!string.IsNullOrEmpty(normalized))
                {
                    _selectedDriveRoots.Add(normalized);
                }

                // Saving the default means later startups load it from config.json instead of
                // recomputing it.
                SaveSelectedDrives();
            }
            catch
            {
                // Keep the search box usable even when DriveInfo can fail because a drive is removed.
            }
        }

        private void ReloadSelectedDrivesFromConfig()
        {
            try
            {
                var savedDrives = LoadSelectedDrivesFromConfig();
                // A missing file, missing key or empty list leaves the in-memory selection
                // untouched rather than clearing it.
                if (savedDrives == null || savedDrives.Count == 0)
                {
                    return;
                }

                _selectedDriveRoots.Clear();
                foreach (var drive in savedDrives)
                {
                    _selectedDriveRoots.Add(drive);
                }

                Invalidate(_driveButtonBounds);
            }
            catch
            {
                // Keep in-memory selection if external config is unreadable.
            }
        }

        /// <summary>
        /// Same reading as ReloadSelectedDrivesFromConfig, but it reports whether anything was
        /// loaded so the caller can fall back to a default.
        /// </summary>
        private bool LoadSavedSelectedDrives()
        {
            try
            {
                var savedDrives = LoadSelectedDrivesFromConfig();
                if (savedDrives == null || savedDrives.Count == 0)
                {
                    return false;
                }

                _selectedDriveRoots.Clear();
                foreach (var drive in savedDrives)
                {
                    _selectedDriveRoots.Add(drive);
                }

                return _selectedDriveRoots.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private HashSet<string> LoadSelectedDrivesFromConfig()
        {
            // Returns null for a missing file or key; parse and read errors are not caught here
            // and propagate to the callers, which catch them.
            if (!File.Exists(_configFilePath))
            {
                return null;
            }

            var json = File.ReadAllText(_configFilePath);
            JObject root = JObject.Parse(json);
            var value = root[SelectedDriveRootsConfigKey];
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            var savedDrives = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Accepts either a JSON array or a single string, so a hand-edited value such as "C;d"
            // still loads as C:\ and d:\.
            if (value.Type == JTokenType.Array)
            {
                foreach (var item in value.Children())
                {
                    AddSavedDrive(savedDrives, Convert.ToString(item));
                }
            }
            else
            {
                // The separators include full-width comma and semicolon as well as ASCII ones;
                // empty pieces are dropped.
                foreach (var drive in Convert.ToString(value).Split(new[] { ';', ',', '|', '，', '；' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    AddSavedDrive(savedDrives, drive);
                }
            }

            return savedDrives;
        }

        private static void AddSavedDrive(ISet<string> drives, string drive)
        {
            var normalized = NormalizeDriveRoot(drive);
            if (!string.IsNullOrEmpty(normalized))
            {
                drives.Add(normalized);
            }
        }

        private void SaveSelectedDrives()
        {
            try
            {
                // Other keys in config.json are kept by reading the file first; if it cannot be
                // parsed, it is rewritten holding only this key.
                JObject root = new JObject();
                if (File.Exists(_configFilePath))
                {
                    try
                    {
                        root = JObject.Parse(File.ReadAllText(_configFilePath));
                    }
                    catch
                    {
                        root = new JObject();
                    }
                }

                // Stored as a JSON array of the sorted roots, the same shape
                // LoadSelectedDrivesFromConfig reads back.
                root[SelectedDriveRootsConfigKey] = new JArray(SelectedDriveRoots);
                File.WriteAllText(_configFilePath, root.ToString(Formatting.None));
            }
            catch
            {
                // Keep the in-memory selection even if config.json is temporarily unwritable.
            }
        }

        private string GetDriveButtonText()
        {
            // No selection gives an empty label; one drive shows its root without the backslash,
            // e.g. "D:\" becomes "D:"; more than one shows a fixed label.
            if (_selectedDriveRoots.Count == 0)
            {
                return "";
            }

            if (_selectedDriveRoots.Count == 1)
            {
                return _selectedDriveRoots.First().TrimEnd('\\');
            }

            return "全盘 ";
        }

        private static string GetDriveMenuText(DriveInfo drive)
        {
            try
            {
                // Shows the drive letter without its backslash plus the volume label after two
                // spaces when a label exists; reading VolumeLabel can throw, and then the raw
                // drive name is shown.
                string text = drive.Name.TrimEnd('\\');
                if (!string.IsNullOrWhiteSpace(drive.VolumeLabel))
                {
                    text = text + "  " + drive.VolumeLabel;
                }
                return text;
            }
            catch
            {
                return drive.Name;
            }
        }

        /// <summary>
        /// Turns user or config input into a root with a trailing separator, or null. Examples: "d"
        /// becomes "d:\", "\"E:\"" becomes "E:\", a full-width colon is replaced, and "C:\Users"
        /// becomes "C:\".
        /// </summary>
        private static string NormalizeDriveRoot(string drive)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(drive))
                {
                    return null;
                }

                string normalized = drive.Trim().Trim('"').Replace('：', ':');
                if (normalized.Length == 1 && char.IsLetter(normalized[0]))
                {
                    normalized += ":\\";
                }
                else if (normalized.Length == 2 && char.IsLetter(normalized[0]) && normalized[1] == ':')
                {
                    // The backslash is added before GetPathRoot because for a bare "C:" that call
                    // returns "C:" without one.
                    normalized += "\\";
                }

                // Relative input such as "abc" has no root and yields null; input that makes
                // GetPathRoot throw also yields null through the catch.
                string root = Path.GetPathRoot(normalized);
                if (string.IsNullOrWhiteSpace(root))
                {
                    return null;
                }

                return root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? root : root + Path.DirectorySeparatorChar;
            }
            catch
            {
                return null;
            }
        }

        private static GraphicsPath GetRoundRectanglePath(Rectangle rect, int radius)
        {
            // Adds four quarter arcs clockwise from the top-left corner; CloseFigure joins them
            // with straight edges. The caller owns the returned path and disposes it.
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
