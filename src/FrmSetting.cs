/*
 * Builds a settings window from SettingField records. Each group of fields becomes a two-column
 * table inside a scrolling, top-down panel. The window keeps the controls, a config.json file in
 * the application directory and, for rows with a registry binding, the current user's registry in
 * step. The constructor creates every row, then LoadLocalJson fills the in-memory store and
 * ApplyPersistenceToFields pushes the stored values into the controls while _suspendEvents is set.
 * After that, each user edit writes the file through SaveLocalJson and PersistSimpleConfig and
 * raises SettingChanged with the field's key and value. UpdateGroupWidths re-centres the groups
 * and recomputes row heights whenever the form or the panel resizes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QFile
{
    /// <summary>
    /// Most failures, whether in a row, a registry call or a file write, end in empty catch blocks,
    /// so the form stays usable but unchanged. SaveLocalJson is the one place that shows an error
    /// to the user.
    /// </summary>
    public class FrmSetting : Form
    {
        // 更通用的字段类型枚举，用于构建设置界面
        private enum SettingFieldType { Toggle, Combo, Text, Label }

        // 设置变更事件参数
        public class SettingChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Key is the field's JsonKey, or its Id when no JsonKey is set. Value is a bool for
            /// toggles and a string for combos and text boxes. EmitCurrentSettings reports label
            /// rows with a null value.
            /// </summary>
            public string Key { get; set; }
            public object Value { get; set; }
        }

        // 通用字段模型，便于 UI 重构与持久化集中管理
        private class SettingField
        {
            public SettingFieldType Type { get; set; }
            public string Title { get; set; }
            public string Subtitle { get; set; }
            /// <summary>
            /// Used only when the field has no registry binding. With RegSubKey and RegValueName
            /// set, the toggle's initial state comes from whether the registry value exists.
            /// </summary>
            public bool DefaultOn { get; set; }
            public string[] ComboItems { get; set; }
            /// <summary>
            /// Clamped into the item range when the combo is built; with three items, -1 selects
            /// index 0 and 7 selects index 2.
            /// </summary>
            public int SelectedIndex { get; set; }
            /// <summary>
            /// For text rows this is the initial text; for label rows it is shown on the right and
            /// opened on click.
            /// </summary>
            public string DefaultText { get; set; }
            /// <summary>
            /// RegSubKey and RegValueName together name a value under HKEY_CURRENT_USER, and both
            /// must be non-empty for the toggle to read or write it.
            /// </summary>
            public string RegSubKey { get; set; }
            public string RegValueName { get; set; }
            /// <summary>
            /// Fields without a JsonKey are never written to config.json or restored from it.
            /// </summary>
            public string JsonKey { get; set; }
            /// <summary>
            /// Set at the end of AddSettingGroup; the persistence methods and EmitCurrentSettings
            /// skip any field where it is still null.
            /// </summary>
            public Control ControlRef { get; set; } // 用于 UI 与持久化关联
            /// <summary>
            /// AddSettingGroup fills an empty Id with a new GUID, so every field has a key it can
            /// report.
            /// </summary>
            public string Id { get; set; }
        }

        /// <summary>
        /// Each setting group is added here as one TableLayoutPanel, and UpdateGroupWidths resizes
        /// only those children.
        /// </summary>
        private FlowLayoutPanel flowSettings;
        private IContainer components;

        /// <summary>
        /// Every field rendered so far, in creation order; the persistence methods and
        /// EmitCurrentSettings all iterate this list.
        /// </summary>
        private List<SettingField> _allFields = new List<SettingField>();
        /// <summary>
        /// Resolved against the application base directory rather than the current working
        /// directory.
        /// </summary>
        private string _localConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        // 内存中的 JSON 存储（值以字符串形式保存）
        private Dictionary<string, object> _jsonStore = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // 在加载 UI / 还原设置时抑制事件处理
        private bool _suspendEvents = false;

        /// <summary>
        /// Raised on the UI thread by the control handlers after their save calls, and by
        /// EmitCurrentSettings once per field.
        /// </summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // 将当前 UI 值发送给订阅者（用于启动后同步）
        public void EmitCurrentSettings()
        {
            // This method does not check _suspendEvents, so it also fires while
            // ApplyPersistenceToFields is running. Nobody can subscribe before the constructor
            // returns, so the call made during construction reaches no handler. A subscriber
            // attached later calls this to receive every field's current value.
            try
            {
                // Exceptions are caught per field and around each invoke, so one failing
                // subscriber does not stop the remaining fields from being reported.
                foreach (var f in _allFields)
                {
                    try
                    {
                        if (f.ControlRef == null) continue;
                        object val = null;
                        // Label rows match none of these branches and are reported with a null
                        // value.
                        if (f.Type == SettingFieldType.Toggle)
                        {
                            if (f.ControlRef is CheckBox cb) val = cb.Checked;
                        }
                        else if (f.Type == SettingFieldType.Combo)
                        {
                            if (f.ControlRef is ComboBox cmb) val = cmb.SelectedItem?.ToString() ?? "";
                        }
                        else if (f.Type == SettingFieldType.Text)
                        {
                            if (f.ControlRef is TextBox tb) val = tb.Text ?? "";
                        }
                        // Falls back to the Id, which is the generated GUID for label rows and for
                        // any row created without a key.
                        var jsonKey = !string.IsNullOrEmpty(f.JsonKey) ? f.JsonKey : f.Id;
                        try { SettingChanged?.Invoke(this, new SettingChangedEventArgs { Key = jsonKey, Value = val }); } catch { }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// InitializeComponent must run first because every settings row is added to flowSettings,
        /// which it creates.
        /// </summary>
        public FrmSetting()
        {
            InitializeComponent();
            InitializeSettingsUI();
        }

        /// <summary>
        /// Rows appear in the order they are added, because flowSettings lays out top-down without
        /// wrapping. Stored values are applied only after all rows exist, since
        /// ApplyPersistenceToFields walks _allFields.
        /// </summary>
        private void InitializeSettingsUI()
        {
            try
            {
                // 欢迎行（无控件，仅展示文字与可选链接）
                AddLabelRow("欢迎使用QFile高效文件工作台", "轻量级多页签文件管理器 轻量文件效率工具，融合多页文件管理、常用位置、快速启动、文件备注、文档搜索", "http:\\\\www.workbench-home.example");
                // 添加一组开机自启、隐藏到托盘、启用托盘图标
                try
                {
                    // Entries under this HKEY_CURRENT_USER Run key start the program at logon. The
                    // value name is the executable's file name without extension, and the toggle
                    // handler writes the full executable path as its data.
                    string regRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
                    string exeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
                    // As the first toggle in the group, startup becomes the master. The other two
                    // toggles are tagged DEPENDENT and are enabled only while startup is on.
                    var groupRow = new List<SettingField>
                    {
                        new SettingField { Id = "startup", Type = SettingFieldType.Toggle, Title = "开机自启动", Subtitle = "系统启动时程序自动运行", DefaultOn = false, RegSubKey = regRun, RegValueName = exeName, JsonKey = "Startup" },
                        new SettingField { Id = "mintray", Type = SettingFieldType.Toggle, Title = "启动时最小化到托盘", Subtitle = "设置后程序启动时不再主动显示主窗口", DefaultOn = false, JsonKey = "MinimizeToTray" },
                        new SettingField { Id = "trayicon", Type = SettingFieldType.Toggle, Title = "启用托盘图标", Subtitle = "禁用此选项时关闭主窗口将直接退出程序", DefaultOn = true, JsonKey = "EnableTrayIcon" }
                    };
                    AddSettingGroup(groupRow);
                }
                catch
                {
                    // These fallback rows have no registry or JSON key, so they are neither saved
                    // nor restored.
                    AddToggleRow("开机自启动", "系统启动时程序自动运行", false, null, null);
                    AddToggleRow("启动时最小化到托盘", "设置后程序启动时不再主动显示主窗口", false, null, null);
                    AddToggleRow("启用托盘图标", "禁用此选项时关闭主窗口将直接退出程序", true, null, null);
                }
                // 添加一组：自动检查更新（开关）和 下载更新渠道（下拉）
                AddUpdateGroup("自动检查更新", "保持最新版本，第一时间体验", true, "下载更新渠道", "更新方式快人一步", new string[] { "自动升级", "提示升级", "手动更新" }, 0);
                // 默认新建标签页路径（带 JsonKey 以便持久化）
                AddTextRow("新建标签页默认路径", "点击主界面新建标签页时默认打开的文件夹路径", "C:\\", "DefaultNewPagePath");

                // This row has no registry key. It is saved to config.json under its JsonKey.
                AddToggleRow("以管理员身份运行以启用高速USN", "管理员模式可使用 NTFS USN Journal 进行快速枚举；否则自动降级为普通遍历。", false, null, null, "AdminUsnJournal");
                // UpdateGroupWidths reads both the form's and the panel's client width, so a
                // resize of either reruns it.
                try
                {
                    // 重新计算分组宽度以根据布局自适应
                    this.Resize += (s, e) => { UpdateGroupWidths(); };
                    flowSettings.Resize += (s, e) => { UpdateGroupWidths(); };
                }
                catch { }

                // 加载持久化配置并应用到新创建的控件（若存在）
                LoadLocalJson();
                // Must follow LoadLocalJson, which fills _jsonStore from disk. With a missing or
                // empty file, every control keeps the state it was created with.
                ApplyPersistenceToFields();

                // 最终尺寸计算
                UpdateGroupWidths();
            }
            catch { }
        }

        // Fluent Toggle row for unified use
        private void AddToggleRow(string title, string subtitle, bool defaultOn, string regSubKey = null, string regValueName = null, string jsonKey = null)
        {
            // Id and JsonKey both take jsonKey; when it is null, AddSettingGroup assigns a GUID Id
            // and the row is not persisted. Each call builds its own group, so this toggle is its
            // own master and has no dependents.
            var field = new SettingField { Id = jsonKey, Type = SettingFieldType.Toggle, Title = title, Subtitle = subtitle, DefaultOn = defaultOn, RegSubKey = regSubKey, RegValueName = regValueName, JsonKey = jsonKey };
            AddSettingGroup(new List<SettingField> { field });
        }

        // Update group with a toggle and a dropdown under it (single rounded group)
        private void AddUpdateGroup(string toggleTitle, string toggleSubtitle, bool defaultOn, string comboTitle, string comboSubtitle, string[] comboItems, int comboIndex)
        {
            // The toggle is the group's master, so the channel combo, which is always tagged
            // DEPENDENT, is enabled only while auto-update is on.
            var fields = new List<SettingField>
            {
                new SettingField { Id = "autoupd", Type = SettingFieldType.Toggle, Title = toggleTitle, Subtitle = toggleSubtitle, DefaultOn = defaultOn, JsonKey = "AutoUpdate" },
                new SettingField { Id = "updchan", Type = SettingFieldType.Combo, Title = comboTitle, Subtitle = comboSubtitle, ComboItems = comboItems, SelectedIndex = comboIndex, JsonKey = "UpdateChannel" }
            };
            AddSettingGroup(fields);
        }

        // 通用方法：将若干字段渲染为一组并绑定（toggle/combo/text 等）
        private void AddSettingGroup(List<SettingField> fields)
        {
            // A null or empty list adds nothing; otherwise one table with one row per field is
            // appended to flowSettings.
            if (fields == null || fields.Count == 0) return;

            // Use a two-column layout so labels occupy the left column and controls the right column
            var tableMain = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = fields.Count,
                AutoSize = false,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.None,
                Margin = new Padding(4)
            };
            tableMain.Padding = new Padding(12);
            tableMain.BackColor = Color.FromArgb(250, 250, 250);
            // Ensure column styles so left labels fill width and control column has absolute width
            tableMain.ColumnStyles.Clear();
            // label column takes most of horizontal space (percent)
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 75F));
            // controls column gets a fixed absolute width so comboboxes fit
            tableMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));

            // Master toggle detection: the first Toggle in the group controls the rest
            CheckBox masterToggle = null;

            // Each field is registered in _allFields before its control exists, and ControlRef is
            // set at the end of the iteration.
            for (int r = 0; r < fields.Count; r++)
            {
                var f = fields[r];
                if (string.IsNullOrEmpty(f.Id)) f.Id = Guid.NewGuid().ToString();
                _allFields.Add(f);

                // left texts
                var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 0, 0, 0) };
                // The subtitle sits below the title in a top-down panel. UpdateGroupWidths later
                // caps the width of both labels so that long subtitles wrap.
                var titleLabel = new Label { Text = f.Title, AutoSize = true, Font = new Font("Microsoft YaHei", 10, FontStyle.Bold) };
                var subLabel = new Label { Text = f.Subtitle, AutoSize = true, Font = new Font("Microsoft YaHei", 8) };
                left.Controls.Add(titleLabel);
                left.Controls.Add(subLabel);

                // right control
                Control rightControl = null;
                if (f.Type == SettingFieldType.Toggle)
                {
                    var toggle = new CheckBox();
                    // A button-style check box serves as the on/off switch, and its caption
                    // switches between the two state words.
                    toggle.Appearance = Appearance.Button;
                    // initial from registry
                    bool on = f.DefaultOn;
                    // With a registry binding, the initial state depends only on whether the value
                    // exists, whatever its data. A missing key gives off even when DefaultOn is
                    // true, while a read error keeps DefaultOn.
                    if (!string.IsNullOrEmpty(f.RegSubKey) && !string.IsNullOrEmpty(f.RegValueName))
                    {
                        try
                        {
                            using (var key = Registry.CurrentUser.OpenSubKey(f.RegSubKey, false))
                                on = (key != null) && (key.GetValue(f.RegValueName) != null);
                        }
                        catch { }
                    }

                    toggle.Text = on ? "开" : "关";
                    toggle.Checked = on;
                    toggle.AutoSize = false;
                    toggle.Size = new Size(60, 28);
                    toggle.Anchor = AnchorStyles.Right;

                    // The registry write in this handler does not check _suspendEvents. So when
                    // ApplyPersistenceToFields restores a changed value, the registry value is
                    // also created or deleted.
                    toggle.CheckedChanged += (s, e) =>
                    {
                        try
                        {
                            toggle.Text = toggle.Checked ? "开" : "关";
                            if (!string.IsNullOrEmpty(f.RegSubKey) && !string.IsNullOrEmpty(f.RegValueName))
                            {
                                // Turning the switch on writes the executable path under the value
                                // name, creating the key if needed. Turning it off deletes the
                                // value, and a value that is already missing is ignored.
                                if (toggle.Checked)
                                    using (var key = Registry.CurrentUser.CreateSubKey(f.RegSubKey)) { if (key != null) key.SetValue(f.RegValueName, Application.ExecutablePath); }
                                else
                                    using (var key = Registry.CurrentUser.OpenSubKey(f.RegSubKey, true)) { if (key != null) key.DeleteValue(f.RegValueName, false); }
                            }
                        }
                        catch { }

                        // 如果是 master toggle，则同步依赖控件的可用状态
                        if (masterToggle == toggle)
                        {
                            // masterToggle is captured by the closure and holds the group's first
                            // toggle. Only that toggle enables or disables the group's DEPENDENT
                            // controls, which include every combo in the group.
                            bool enabled = toggle.Checked;
                            foreach (Control ctrl in tableMain.Controls)
                            {
                                if (ctrl.Tag != null && ctrl.Tag.ToString() == "DEPENDENT") ctrl.Enabled = enabled;
                            }
                        }

                        // 触发设置变更事件以便上层入内存并持久化
                        try
                        {
                            // While ApplyPersistenceToFields is restoring values, neither the file
                            // writes nor SettingChanged happen.
                            if (!_suspendEvents)
                            {
                                // SaveLocalJson writes first, so PersistSimpleConfig then reads
                                // back the file that call produced, or the previous file if that
                                // write failed.
                                SaveLocalJson();
                                PersistSimpleConfig();
                                // The key falls back to the Id when JsonKey is null.
                                SettingChanged?.Invoke(this, new SettingChangedEventArgs { Key = f.JsonKey ?? f.Id, Value = toggle.Checked });
                            }
                        }
                        catch { }
                    };

                    rightControl = toggle;

                    // 记录 master toggle 并把此 toggle 标记为依赖（如果非 master）
                    if (masterToggle == null)
                    {
                        masterToggle = toggle;
                        // 保持 master 可用
                    }
                    else
                    {
                        // 将所有非 master 的 toggle 标记为依赖，可用状态跟随 master
                        toggle.Tag = "DEPENDENT";
                        // A dependent toggle starts enabled only if the master is already on when
                        // it is created. Later changes come from the master's handler.
                        toggle.Enabled = masterToggle.Checked;
                    }
                }
                else if (f.Type == SettingFieldType.Combo)
                {
                    var cmb = new ComboBox();
                    if (f.ComboItems != null) cmb.Items.AddRange(f.ComboItems);
                    // Keeps the stored index inside the item range, so an out-of-range
                    // SelectedIndex from the field does not reach the ComboBox unclamped.
                    cmb.SelectedIndex = Math.Max(0, Math.Min(f.SelectedIndex, (f.ComboItems ?? new string[0]).Length - 1));
                    // DropDownList prevents free text, so users can only pick listed items, which
                    // the restore step looks up by their text.
                    cmb.DropDownStyle = ComboBoxStyle.DropDownList;
                    // fixed width for combobox to avoid excessive horizontal expansion
                    cmb.Width = 160;
                    cmb.Anchor = AnchorStyles.Right;
                    // Combos are tagged DEPENDENT in every group. A combo in a group with no
                    // toggle is never disabled, because no master handler exists to change it.
                    cmb.Tag = "DEPENDENT";
                    // combo 更改时也触发变更事件
                    cmb.SelectedIndexChanged += (s, e) =>
                    {
                        try
                        {
                            if (!_suspendEvents)
                            {
                                SaveLocalJson();
                                PersistSimpleConfig();
                                SettingChanged?.Invoke(this, new SettingChangedEventArgs { Key = f.JsonKey ?? f.Id, Value = cmb.SelectedItem?.ToString() ?? "" });
                            }
                        }
                        catch { }
                    };
                    rightControl = cmb;
                    // 根据 master toggle 立即同步可用状态（防止控件在创建后状态不一致）
                    if (masterToggle != null)
                    {
                        // A combo placed before the group's first toggle is not synced here. Its
                        // DEPENDENT tag still lets that toggle's handler change it later.
                        try { cmb.Enabled = masterToggle.Checked; } catch { }
                    }
                }
                else if (f.Type == SettingFieldType.Label)
                {
                    // Label 表示纯展示行，可选链接打开
                    var lbl = new Label();
                    lbl.Text = f.DefaultText ?? "";
                    lbl.AutoSize = true;
                    if (!string.IsNullOrEmpty(f.DefaultText))
                    {
                        // A click passes the text to the shell, which opens it with the associated
                        // program; any failure is ignored. When the text is empty, the label gets
                        // no click handler.
                        lbl.Click += (s, e) => { try { try { Process.Start(new ProcessStartInfo(f.DefaultText) { UseShellExecute = true }); } catch { } } catch { } };
                    }
                    rightControl = lbl;
                }
                else // Text
                {
                    // Text rows commit only on Leave or Enter, not on every keystroke, so each
                    // edit triggers one save and one event.
                    var txt = new TextBox();
                    txt.Text = f.DefaultText ?? "";
                    txt.Width = 160;
                    txt.Anchor = AnchorStyles.Right;
                    // 文本框在失去焦点或按回车时触发变更事件
                    txt.Leave += (s, e) =>
                    {
                        try
                        {
                            if (!_suspendEvents)
                            {
                                SaveLocalJson();
                                PersistSimpleConfig();
                                SettingChanged?.Invoke(this, new SettingChangedEventArgs { Key = f.JsonKey ?? f.Id, Value = txt.Text });
                            }
                        }
                        catch { }
                    };
                    // Enter commits the same way as leaving the box. SuppressKeyPress keeps the
                    // key from being passed on to the TextBox.
                    txt.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; try { if (!_suspendEvents) { SaveLocalJson(); PersistSimpleConfig(); SettingChanged?.Invoke(this, new SettingChangedEventArgs { Key = f.JsonKey ?? f.Id, Value = txt.Text }); } } catch { } } };
                    rightControl = txt;
                }

                // 保存对应的 ControlRef
                f.ControlRef = rightControl;

                // 把左侧与右侧依次加入主 TableLayoutPanel
                tableMain.Controls.Add(left, 0, r);
                // The texts go to column 0 and the control to column 1 of row r, where
                // UpdateGroupWidths reads them back with GetControlFromPosition.
                tableMain.Controls.Add(rightControl, 1, r);
            }

            // 把主表加入设置面板
            flowSettings.Controls.Add(tableMain);
        }

        /// <summary>
        /// Worked example with the designer size: a 1200-pixel client gives usable 1080 and
        /// outerPad 21+21+4+4 = 50, so available is 1030. If the panel's client width is also 1200,
        /// each table becomes min(1030, 1180) = 1030 wide and is centred with a left margin of
        /// (1200-1030)/2 = 85.
        /// </summary>
        private void UpdateGroupWidths()
        {
            try
            {
                int clientW = this.ClientSize.Width;
                int usable = (int)(clientW * 0.9);
                int outerPad = flowSettings.Padding.Left + flowSettings.Padding.Right + flowSettings.Margin.Left + flowSettings.Margin.Right;
                // Never less than 400, however narrow the window is.
                int available = Math.Max(400, usable - outerPad);
                foreach (Control c in flowSettings.Controls)
                {
                    if (c is TableLayoutPanel tbl)
                    {
                        // 调整分组宽度并在面板内居中
                        tbl.Width = Math.Min(available, Math.Max(100, flowSettings.ClientSize.Width - 20));
                        int centerLeft = Math.Max(0, (flowSettings.ClientSize.Width - tbl.Width) / 2);
                        // Only the left margin changes; the top, right and bottom margins keep
                        // their previous values.
                        tbl.Margin = new Padding(centerLeft, tbl.Margin.Top, tbl.Margin.Right, tbl.Margin.Bottom);

                        try
                        {
                            // 调整表格以实现文本换行和行高自适应
                            int ctrlWidth = 180; // 控制列宽度
                            // Continuing the example: inset is the 12+12 padding plus the new left
                            // margin 85 and the right margin 4, which is 113. That makes leftWidth
                            // 1030-180-113-20 = 717, and each label is capped at 707 pixels.
                            int inset = tbl.Padding.Left + tbl.Padding.Right + tbl.Margin.Left + tbl.Margin.Right;
                            // The left text cell gets the table width minus 180 for the control
                            // column, minus the table's own padding and margin, minus 20, and
                            // never less than 100.
                            int leftWidth = Math.Max(100, tbl.Width - ctrlWidth - inset - 20);
                            int totalRowsHeight = 0;
                            for (int r = 0; r < tbl.RowCount; r++)
                            {
                                var leftCtrl = tbl.GetControlFromPosition(0, r);
                                var rightCtrl = tbl.GetControlFromPosition(1, r);
                                if (leftCtrl != null)
                                {
                                    // 左侧宽度设置为分配的宽度以触发文本换行
                                    try { leftCtrl.Width = leftWidth; } catch { }
                                    // 确保任何内部的 label 可根据宽度换行
                                    foreach (var inChild in leftCtrl.Controls)
                                    {
                                        if (inChild is Label lbl)
                                        {
                                            // A zero height in MaximumSize means no height limit,
                                            // so an auto-sized label wraps at the width and grows
                                            // downward.
                                            try { lbl.MaximumSize = new Size(leftWidth - 10, 0); } catch { }
                                        }
                                    }
                                    // Laying out now lets PreferredSize below reflect the wrapped
                                    // text.
                                    try { leftCtrl.PerformLayout(); } catch { }
                                }
                                if (rightCtrl != null)
                                {
                                    // 保留原有大小，但强制布局以防裁剪
                                    try { rightCtrl.PerformLayout(); } catch { }
                                }

                                // Each row takes the taller of its two cells plus 8 pixels. For
                                // example, a 52-pixel text block beside a 28-pixel toggle gives a
                                // 60-pixel row.
                                int leftH = leftCtrl != null ? leftCtrl.PreferredSize.Height : 0;
                                int rightH = rightCtrl != null ? rightCtrl.PreferredSize.Height : 0;
                                int rowH = Math.Max(leftH, rightH);
                                rowH += 8; // padding per row
                                totalRowsHeight += rowH;
                                try
                                {
                                    // Row styles are added on the first pass and replaced on later
                                    // ones, so every row height is absolute and follows the latest
                                    // width.
                                    if (tbl.RowStyles.Count <= r) tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
                                    else tbl.RowStyles[r] = new RowStyle(SizeType.Absolute, rowH);
                                }
                                catch { }
                            }

                            // The table height is then set to the row sum plus the top and bottom
                            // padding, which is 24 with the 12-pixel padding from AddSettingGroup.
                            try { tbl.PerformLayout(); } catch { }
                            // 更新表格容器高度以反映累计的行高
                            try { tbl.Height = totalRowsHeight + tbl.Padding.Top + tbl.Padding.Bottom; } catch { }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // 从本地 config.json 加载 JSON 存储到内存
        private void LoadLocalJson()
        {
            // The store is cleared first, so a missing or unreadable file leaves it empty instead
            // of keeping older values.
            try
            {
                _jsonStore.Clear();
                if (!File.Exists(_localConfigFile)) return;
                string txt = File.ReadAllText(_localConfigFile, Encoding.UTF8);

                // 优先尝试解析完整的 JSON
                try
                {
                    var jo = JObject.Parse(txt);
                    // Every top-level value is kept as text: JSON null becomes a null entry, and
                    // objects or arrays keep their JSON text. Lookups by JsonKey ignore case
                    // because of the store's comparer, so a later property that differs only in
                    // case overwrites an earlier one.
                    foreach (var prop in jo.Properties())
                    {
                        try
                        {
                            // 将 token 转换为字符串存入内存（若为对象/数组仍保留字符串形式）
                            _jsonStore[prop.Name] = prop.Value.Type == JTokenType.Null ? null : prop.Value.ToString();
                        }
                        catch { }
                    }
                }
                catch
                {
                    // 当完整解析失败时（文件结构不规范），回退到正则解析简单键值
                    var rx = new Regex("\\\"(\\w+)\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");
                    // The fallback recovers only quoted string values with word-character keys.
                    // From 'UpdateChannel':'x' and 'Startup':true written with double quotes, only
                    // UpdateChannel is read, and the startup toggle keeps its initial state.
                    foreach (Match m in rx.Matches(txt))
                    {
                        try { _jsonStore[m.Groups[1].Value] = m.Groups[2].Value; } catch { }
                    }
                }
            }
            catch { }
        }

        // 持久化简单配置（布尔/字符串页面）
        private void PersistSimpleConfig()
        {
            // Starts from the existing file so that keys this form does not manage are kept. If
            // the file is not valid JSON, only its quoted string pairs are carried over, using the
            // same pattern as LoadLocalJson.
            try
            {
                // 读取现有 JSON（保持原有结构），并只更新受管控字段
                JObject jo = new JObject();
                if (File.Exists(_localConfigFile))
                {
                    string txt = File.ReadAllText(_localConfigFile, Encoding.UTF8);
                    try
                    {
                        jo = JObject.Parse(txt);
                    }
                    catch
                    {
                        // 简单回退：将正则解析的字符串写入基础对象
                        var rx = new Regex("\\\"(\\w+)\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");
                        foreach (Match m in rx.Matches(txt))
                        {
                            try { jo[m.Groups[1].Value] = m.Groups[2].Value; } catch { }
                        }
                    }
                }

                // Toggles are stored as JSON booleans, and combos as the selected item's text
                // rather than its index.
                foreach (var f in _allFields)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(f.JsonKey) || f.ControlRef == null) continue;
                        if (f.Type == SettingFieldType.Toggle)
                        {
                            if (f.ControlRef is CheckBox cb) jo[f.JsonKey] = cb.Checked;
                        }
                        else if (f.Type == SettingFieldType.Combo)
                        {
                            if (f.ControlRef is ComboBox cmb) jo[f.JsonKey] = cmb.SelectedItem?.ToString() ?? "";
                        }
                        else if (f.Type == SettingFieldType.Text)
                        {
                            if (f.ControlRef is TextBox tb) jo[f.JsonKey] = tb.Text ?? "";
                        }
                    }
                    catch { }
                }

                try
                {
                    string outTxt = jo.ToString(Formatting.None);
                    File.WriteAllText(_localConfigFile, outTxt, Encoding.UTF8);
                }
                catch
                {
                    // 若保存失败，则退回为手工拼接的 JSON 文本
                    var sbOut = new System.Text.StringBuilder();
                    // This hand-built writer runs only if serialising or the first write throws.
                    // It escapes backslashes and quotes in each key and writes each value as
                    // compact JSON. A failure here reaches the outer catch and is ignored.
                    sbOut.Append('{');
                    bool first = true;
                    foreach (var p in jo.Properties())
                    {
                        if (!first) sbOut.Append(',');
                        first = false;
                        sbOut.AppendFormat("\"{0}\":{1}", p.Name.Replace("\\", "\\\\").Replace("\"", "\\\""), p.Value.ToString(Formatting.None));
                    }
                    sbOut.Append('}');
                    File.WriteAllText(_localConfigFile, sbOut.ToString(), Encoding.UTF8);
                }
            }
            catch { }
        }

        // 将 _jsonStore 中的值应用到已创建的字段控件（在界面加载时调用）
        private void ApplyPersistenceToFields()
        {
            try
            {
                // The finally block clears the flag even if something throws, so later user edits
                // save and notify again.
                _suspendEvents = true;
                foreach (var f in _allFields)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(f.JsonKey) || f.ControlRef == null) continue;
                        // Fields whose key is not in the store keep the state they were created
                        // with.
                        if (_jsonStore.TryGetValue(f.JsonKey, out object stored))
                        {
                            if (f.Type == SettingFieldType.Combo && f.ControlRef is ComboBox cmb)
                            {
                                string s = stored as string;
                                // Text that is not among ComboItems gives IndexOf -1 and selects
                                // the first item; a null entry leaves the combo unchanged.
                                if (s != null) cmb.SelectedIndex = Math.Max(0, Array.IndexOf(f.ComboItems ?? new string[0], s));
                            }
                            else if (f.Type == SettingFieldType.Toggle && f.ControlRef is CheckBox cb)
                            {
                                bool bval = false;
                                // Stored values are strings here. bool.TryParse ignores case, so
                                // True and true both check the box, while any other text, or null,
                                // unchecks it.
                                bool.TryParse(stored as string, out bval);
                                try { cb.Checked = bval; } catch { }
                                try { cb.Text = cb.Checked ? "开" : "关"; } catch { }
                                // 同步其他依赖控件的可用性（不触发外部事件）
                                try
                                {
                                    // Only the master (the toggle not tagged "DEPENDENT") syncs the
                                    // dependent controls of its group.
                                    if (cb.Tag == null && cb.Parent is TableLayoutPanel par)
                                    {
                                        // When Checked changed above, the toggle's own handler has
                                        // already run the same sync for a master; this loop
                                        // applies it again from the restored value.
                                        foreach (Control ctrl in par.Controls)
                                        {
                                            if (ctrl.Tag != null && ctrl.Tag.ToString() == "DEPENDENT") ctrl.Enabled = cb.Checked;
                                        }
                                    }
                                }
                                catch { }
                            }
                            else if (f.Type == SettingFieldType.Text && f.ControlRef is TextBox tb)
                            {
                                // Values in the store are strings, so Convert.ToString returns
                                // them unchanged.
                                tb.Text = Convert.ToString(stored) ?? f.DefaultText ?? "";
                            }
                        }
                    }
                    catch { }
                }
                // 广播当前设置（确保主界面和托盘菜单获得初始值）
                try { EmitCurrentSettings(); } catch { }
            }
            finally
            {
                _suspendEvents = false;
            }
        }

        // 仅将 UI 中受控字段写入 config.json（保留文件中其它字段）
        private void SaveLocalJson()
        {
            // If the existing file cannot be parsed, this starts from an empty object and keeps
            // none of its keys. Any other failure, such as a locked or read-only file, is shown in
            // a message box owned by this form.
            try
            {
                JObject jo = new JObject();
                if (File.Exists(_localConfigFile))
                {
                    try { jo = JObject.Parse(File.ReadAllText(_localConfigFile, Encoding.UTF8)); }
                    catch { jo = new JObject(); }
                }
                foreach (var f in _allFields)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(f.JsonKey) || f.ControlRef == null) continue;
                        if (f.Type == SettingFieldType.Combo)
                        {
                            if (f.ControlRef is ComboBox cmb) jo[f.JsonKey] = cmb.SelectedItem?.ToString() ?? "";
                        }
                        else if (f.Type == SettingFieldType.Toggle)
                        {
                            if (f.ControlRef is CheckBox cb) jo[f.JsonKey] = cb.Checked;
                        }
                        else if (f.Type == SettingFieldType.Text)
                        {
                            if (f.ControlRef is TextBox tb) jo[f.JsonKey] = tb.Text ?? "";
                        }
                    }
                    catch { }
                }

                // Written as compact single-line JSON.
                string outjson = jo.ToString(Formatting.None);
                File.WriteAllText(_localConfigFile, outjson, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "保存设置失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// No Id or JsonKey is set, so the row gets a GUID Id and is neither saved nor restored.
        /// </summary>
        private void AddComboRow(string title, string subtitle, string[] items, int selectedIndex)
        {
            var field = new SettingField { Type = SettingFieldType.Combo, Title = title, Subtitle = subtitle, ComboItems = items, SelectedIndex = selectedIndex };
            AddSettingGroup(new List<SettingField> { field });
        }

        /// <summary>
        /// The JSON key doubles as the Id, so SettingChanged and EmitCurrentSettings report the
        /// same key for this row.
        /// </summary>
        private void AddTextRow(string title, string subtitle, string defaultText, string jsonKey)
        {
            var field = new SettingField { Id = jsonKey, Type = SettingFieldType.Text, Title = title, Subtitle = subtitle, DefaultText = defaultText, JsonKey = jsonKey };
            AddSettingGroup(new List<SettingField> { field });
        }

        // 纯文本行（带可选链接）
        private void AddLabelRow(string title, string subtitle, string defaultLink)
        {
            // The link goes into DefaultText, which AddSettingGroup shows as the right-hand label
            // and opens on click. An empty link gives a blank label with no click handler.
            var field = new SettingField { Type = SettingFieldType.Label, Title = title, Subtitle = subtitle, DefaultText = defaultLink };
            AddSettingGroup(new List<SettingField> { field });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// flowSettings fills the form, stacks its children top-down without wrapping and scrolls,
        /// so the groups form one column and overflow adds a scrollbar.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(FrmSetting));
            this.flowSettings = new FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // flowSettings
            // 
            this.flowSettings.AutoScroll = true;
            this.flowSettings.Dock = DockStyle.Fill;
            this.flowSettings.FlowDirection = FlowDirection.TopDown;
            this.flowSettings.Location = new Point(0, 0);
            this.flowSettings.Margin = new Padding(4, 4, 4, 4);
            this.flowSettings.Name = "flowSettings";
            this.flowSettings.Padding = new Padding(21, 20, 21, 20);
            this.flowSettings.Size = new Size(1200, 750);
            this.flowSettings.TabIndex = 1;
            this.flowSettings.WrapContents = false;
            // 
            // FrmSetting
            // 
            this.AutoScaleDimensions = new SizeF(8F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1200, 750);
            this.Controls.Add(this.flowSettings);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(4, 4, 4, 4);
            this.Name = "FrmSetting";
            this.Text = "设置";
            this.ResumeLayout(false);
        }
    }
}
