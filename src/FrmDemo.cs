/*
 * A small file browser with a search box. It opens on the desktop folder and lists a folder's
 * subfolders and files in a details ListView. It moves to another folder on a breadcrumb click or
 * a folder double-click, and it opens files with the shell's default handler. A search runs an
 * NtfsUsnJournalSearcher over each selected drive root. The searcher's event handlers only queue
 * results and status text under searchUiLock, and a 150 ms WinForms timer drains that queue onto
 * the list in batches. Each submit cancels the previous token source, clears the queue and starts
 * the timer; the handler's finally flushes, then stops the timer only if no newer search has
 * replaced the token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace QFile
{
    public partial class FrmDemo : Form
    {
        /// <summary>
        /// Window message values for ListView extended styles; LVM_SETEXTENDEDLISTVIEWSTYLE works
        /// out to 0x1000 + 54 = 0x1036.
        /// </summary>
        private const int LVM_FIRST = 0x1000;
        private const int LVM_SETEXTENDEDLISTVIEWSTYLE = LVM_FIRST + 54;
        private const int LVS_EX_DOUBLEBUFFER = 0x00010000;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The last folder accepted by NavigateTo, null until the first navigation;
        /// GetShellMenuTargetPath falls back to it when no valid item is selected.
        /// </summary>
        private string currentPath;

        /// <summary>
        /// Created with the form as owner; WndProc offers every window message to it before the
        /// base handler.
        /// </summary>
        ShellContextMenu shellContextMenu;

        /// <summary>
        /// Token source of the newest search only; each submit replaces it, and the finally block
        /// compares tokens against it to tell whether its own search is still the latest.
        /// </summary>
        private CancellationTokenSource searchCancellation;

        /// <summary>
        /// Created in InitStatusStrip and the only place search status text is shown;
        /// UpdateSearchStatus rebuilds the strip if this is still null.
        /// </summary>
        private ToolStripStatusLabel searchStatusLabel;

        // 搜索过程中的 UI 更新缓存。
        // NTFS 扫描可能非常快，之前在后台线程直接频繁 Invoke 到 UI，
        // 会导致窗口结果区域看起来“正在绘制一半后关闭”。
        private readonly object searchUiLock = new object();
        /// <summary>
        /// Filled by QueueSearchResult and drained by FlushSearchUiUpdates; every access holds
        /// searchUiLock.
        /// </summary>
        private readonly List<UsnFileEntry> pendingSearchResults = new List<UsnFileEntry>();
        /// <summary>
        /// Holds only the latest queued message, so progress messages that arrive between two timer
        /// ticks overwrite each other and only the last is shown.
        /// </summary>
        private string pendingSearchStatus;
        private System.Windows.Forms.Timer searchUiTimer;

        /// <summary>
        /// InitializeComponent must run first because each Init method configures designer
        /// controls; InitializeComponent never assigns breadcrumbBar, so InitBreadcrumbBar creates
        /// it here, before Load fires and NavigateTo uses it.
        /// </summary>
        public FrmDemo()
        {
            InitializeComponent();

            // Added on top of the designer's FrmDemo_Load_1 subscription, so both run on Load;
            // only this one does any work.
            this.Load += FrmDemo_Load;
            this.shellContextMenu = new ShellContextMenu(this);

            InitStatusStrip();
            InitSearchUiTimer();
            InitBreadcrumbBar();
            InitListView();

            // 确保底部状态栏始终在最上层，避免被其他控件遮挡后看不到输出。
            statusStrip1.BringToFront();

            this.txtSearch.SearchSubmitted += TxtSearch_SearchSubmitted;
            this.txtSearch.SearchCancelRequested += TxtSearch_SearchCancelRequested;
        }

        /// <summary>
        /// Replaces any designer items with one fixed-width text label. The Resize handler is
        /// removed before it is added, so calling this again from UpdateSearchStatus never attaches
        /// it twice. Exceptions are swallowed, which can leave searchStatusLabel null.
        /// </summary>
        private void InitStatusStrip()
        {
            try
            {
                statusStrip1.Visible = true;
                statusStrip1.Dock = DockStyle.Bottom;
                statusStrip1.SizingGrip = false;
                statusStrip1.BackColor = SystemColors.Control;
                statusStrip1.ForeColor = SystemColors.ControlText;
                statusStrip1.Items.Clear();

                searchStatusLabel = new ToolStripStatusLabel();
                searchStatusLabel.AutoSize = false;
                searchStatusLabel.Spring = false;
                searchStatusLabel.DisplayStyle = ToolStripItemDisplayStyle.Text;
                searchStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
                searchStatusLabel.ForeColor = SystemColors.ControlText;
                searchStatusLabel.Text = "就绪";
                // AutoSize and Spring are off, so the width is set by hand: the strip width minus
                // 4, but at least 100. For example, the designer's 1067-pixel strip gives 1063.
                searchStatusLabel.Width = Math.Max(100, statusStrip1.ClientSize.Width - 4);

                statusStrip1.Items.Add(searchStatusLabel);

                statusStrip1.Resize -= StatusStrip1_Resize;
                statusStrip1.Resize += StatusStrip1_Resize;
                statusStrip1.BringToFront();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the label's width matched to the strip with the same formula whenever the strip is
        /// resized.
        /// </summary>
        private void StatusStrip1_Resize(object sender, EventArgs e)
        {
            try
            {
                if (searchStatusLabel != null)
                {
                    searchStatusLabel.Width = Math.Max(100, statusStrip1.ClientSize.Width - 4);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A WinForms timer ticks on the UI thread, so each tick's flush can touch the ListView
        /// directly. The timer is only started by a search submit.
        /// </summary>
        private void InitSearchUiTimer()
        {
            searchUiTimer = new System.Windows.Forms.Timer();
            searchUiTimer.Interval = 150;
            searchUiTimer.Tick += SearchUiTimer_Tick;
        }

        private void SearchUiTimer_Tick(object sender, EventArgs e)
        {
            FlushSearchUiUpdates();
        }


        private void FrmDemo_Load(object sender, EventArgs e)
        {
            string desktopPath =
                Environment.GetFolderPath(
                    Environment.SpecialFolder.Desktop);

            NavigateTo(desktopPath);
        }

        /// <summary>
        /// Created in code and docked at the top; its ItemClicked paths go straight to NavigateTo.
        /// </summary>
        private void InitBreadcrumbBar()
        {
            breadcrumbBar = new BreadcrumbBar();

            breadcrumbBar.Dock =
                DockStyle.Top;

            breadcrumbBar.ItemClicked +=
                BreadcrumbBar_ItemClicked;

            this.Controls.Add(breadcrumbBar);
            breadcrumbBar.BringToFront();
        }

        /// <summary>
        /// The four columns hold the name, type, modified time and full path; both item builders
        /// add subitems in this order. The double-buffer style is applied now and again on
        /// HandleCreated, because SendMessage needs a handle and each new native handle has to get
        /// the style again.
        /// </summary>
        private void InitListView()
        {
            listView1.View = View.Details;
            listView1.FullRowSelect = true;
            listView1.HideSelection = false;
            listView1.MultiSelect = false;

            listView1.Columns.Clear();
            listView1.Columns.Add("名称", 260);
            listView1.Columns.Add("类型", 120);
            listView1.Columns.Add("修改时间", 180);
            listView1.Columns.Add("路径", 500);

            EnableListViewDoubleBuffer();
            listView1.HandleCreated -= ListView1_HandleCreated;
            listView1.HandleCreated += ListView1_HandleCreated;

            listView1.DoubleClick -= ListView1_DoubleClick;
            listView1.DoubleClick += ListView1_DoubleClick;

            listView1.MouseUp -= ListView1_MouseUp;
            listView1.MouseUp += ListView1_MouseUp;
        }

        /// <summary>
        /// Only right button releases open the menu. The target is the selected item, the current
        /// folder or the desktop, and the click point is converted to screen coordinates.
        /// </summary>
        private void ListView1_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            shellContextMenu.Show(GetShellMenuTargetPath(), listView1.PointToScreen(e.Location));
        }

        private void ListView1_HandleCreated(object sender, EventArgs e)
        {
            EnableListViewDoubleBuffer();
        }

        /// <summary>
        /// Double buffering is set in two layers. The protected Control.DoubleBuffered property is
        /// set through reflection because it is not public. The native LVS_EX_DOUBLEBUFFER extended
        /// style is added only once a handle exists. Any failure is swallowed, so the list still
        /// works without buffering.
        /// </summary>
        private void EnableListViewDoubleBuffer()
        {
            try
            {
                var propertyInfo = typeof(Control).GetProperty(
                    "DoubleBuffered",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);

                if (propertyInfo != null)
                {
                    propertyInfo.SetValue(listView1, true, null);
                }

                // 补充 ListView 双缓冲样式。
                // 搜索结果动态写入时，这能减少列表在 Paint 中露出状态栏/窗口背景的概率。
                if (listView1.IsHandleCreated)
                {
                    // The flag is passed as both the mask (wParam) and the value (lParam), so only
                    // the double-buffer bit is switched on and other extended styles stay as they
                    // are.
                    SendMessage(
                        listView1.Handle,
                        LVM_SETEXTENDEDLISTVIEWSTYLE,
                        new IntPtr(LVS_EX_DOUBLEBUFFER),
                        new IntPtr(LVS_EX_DOUBLEBUFFER));
                }
            }
            catch
            {
            }
        }

        private void BreadcrumbBar_ItemClicked(object sender, BreadcrumbNavigateEventArgs e)
        {
            NavigateTo(e.Path);
        }

        /// <summary>
        /// Tag holds the full path set by both item builders. A folder is opened in the list, a
        /// file is opened by the shell, and a path that no longer exists as either does nothing.
        /// </summary>
        private void ListView1_DoubleClick(object sender, EventArgs e)
        {
            if (listView1.SelectedItems.Count == 0)
                return;

            string path = listView1.SelectedItems[0].Tag as string;

            if (string.IsNullOrWhiteSpace(path))
                return;

            if (Directory.Exists(path))
            {
                NavigateTo(path);
                return;
            }

            if (File.Exists(path))
            {
                try
                {
                    // 这里走系统默认打开。
                    Process.Start(new ProcessStartInfo(path)
                    {
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        this,
                        ex.Message,
                        "打开文件失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Blank or missing folders are ignored silently, leaving currentPath, the breadcrumb and
        /// the list as they were. currentPath and the breadcrumb are updated before loading, so
        /// they point at the new folder even if the listing then fails.
        /// </summary>
        private void NavigateTo(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (!Directory.Exists(path))
                return;

            currentPath = path;

            breadcrumbBar.SetPath(path);

            LoadDirectoryToListView(path);
        }

        /// <summary>
        /// Subfolders are listed first, then files, each in the order DirectoryInfo returns them.
        /// The list is cleared before enumeration starts, so a failure part way through leaves an
        /// empty or partial list after the dialog. EndUpdate in finally keeps drawing from staying
        /// suspended.
        /// </summary>
        private void LoadDirectoryToListView(string path)
        {
            listView1.BeginUpdate();

            try
            {
                listView1.Items.Clear();

                var dir = new DirectoryInfo(path);

                foreach (var subDir in dir.GetDirectories())
                {
                    var item = new ListViewItem(subDir.Name);

                    item.SubItems.Add("文件夹");
                    item.SubItems.Add(
                        subDir.LastWriteTime.ToString(
                            "yyyy-MM-dd HH:mm:ss"));
                    item.SubItems.Add(subDir.FullName);

                    item.Tag = subDir.FullName;

                    listView1.Items.Add(item);
                }

                foreach (var file in dir.GetFiles())
                {
                    var item = new ListViewItem(file.Name);

                    // FileInfo.Extension includes the dot and is empty for files without one, so
                    // such files show a blank type.
                    item.SubItems.Add(file.Extension);
                    item.SubItems.Add(
                        file.LastWriteTime.ToString(
                            "yyyy-MM-dd HH:mm:ss"));
                    item.SubItems.Add(file.FullName);

                    item.Tag = file.FullName;

                    listView1.Items.Add(item);
                }
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show(
                    this,
                    "没有权限访问该目录。",
                    "提示",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "加载目录失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                listView1.EndUpdate();
            }
        }

        /// <summary>
        /// Wired by the designer to Load; it does nothing.
        /// </summary>
        private void FrmDemo_Load_1(object sender, EventArgs e)
        {


        }
        /// <summary>
        /// An async void handler on the UI thread. Drives are searched one after another, and each
        /// drive's matches keep appending to the same list. Exceptions must be caught here, because
        /// an async void method has no caller to receive them.
        /// </summary>
        private async void TxtSearch_SearchSubmitted(
        object sender,
        SearchSubmittedEventArgs e)
        {
            string keyword = e.SearchText;

            if (string.IsNullOrWhiteSpace(keyword))
                return;

            // Cancelling lets the older handler finish its own catch and finally. By then
            // searchCancellation holds the new source, so the token check there leaves this
            // search's timer running.
            if (searchCancellation != null)
            {
                searchCancellation.Cancel();
                searchCancellation.Dispose();
            }

            searchCancellation = new CancellationTokenSource();
            var cancellationToken = searchCancellation.Token;

            // Drops anything the previous search queued, so it does not land in the new result
            // list.
            ClearPendingSearchUpdates();

            if (searchUiTimer != null)
            {
                searchUiTimer.Start();
            }

            // A fresh searcher for each submit; both handlers are detached in finally.
            var searcher = new NtfsUsnJournalSearcher();
            searcher.ProgressChanged += Searcher_ProgressChanged;
            searcher.ResultFound += Searcher_ResultFound;

            try
            {
                bool firstDrive = true;

                // With no selected drive roots the loop body never runs, and only the finally
                // block executes.
                foreach (string driveRoot in txtSearch.SelectedDriveRoots)
                {
                    string status = "正在搜索 " + driveRoot + " 文档...";

                    // Only the first drive clears the list through ShowSearchStatus; later drives
                    // just change the status, so earlier drives' results stay visible.
                    if (firstDrive)
                    {
                        ShowSearchStatus(status);
                        firstDrive = false;
                    }
                    else
                    {
                        UpdateSearchStatus(status);
                    }

                    var results = await searcher.SearchDocumentsAsync(
                        driveRoot,
                        keyword,
                        500,
                        cancellationToken);

                    // Returning here still runs the finally block, so queued results are flushed
                    // and the timer is stopped unless a newer search has started.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // results.Count is for this drive only. With several drives, the next drive's
                    // "searching" status replaces this message.
                    UpdateSearchStatus(
                        "搜索完成，找到 " +
                        results.Count +
                        " 个结果。");
                }
            }
            catch (OperationCanceledException)
            {
                // Flushing first applies any queued progress message, so the cancellation text
                // written next is the one left on the label.
                FlushSearchUiUpdates();
                UpdateSearchStatus("搜索已取消。");
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                UpdateSearchStatus("搜索失败：" + ex.Message);

                MessageBox.Show(
                    this,
                    "无法读取 NTFS USN Journal：" +
                    ex.Message +
                    "\r\n请确认 C 盘是 NTFS，并尝试以管理员身份运行。",
                    "搜索失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                UpdateSearchStatus("搜索失败：" + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "搜索失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                searcher.ProgressChanged -= Searcher_ProgressChanged;
                searcher.ResultFound -= Searcher_ResultFound;

                FlushSearchUiUpdates();

                // Tokens from the same source compare equal. A newer submit has already replaced
                // searchCancellation, so the timer is stopped only by the latest search.
                if (searchUiTimer != null && searchCancellation.Token == cancellationToken)
                {
                    searchUiTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Only signals cancellation; the running search handler reports the cancel, flushes the
        /// queue and stops the timer.
        /// </summary>
        private void TxtSearch_SearchCancelRequested(object sender, EventArgs e)
        {
            if (searchCancellation != null)
            {
                searchCancellation.Cancel();
            }
        }

        /// <summary>
        /// Only queues the message; the timer tick shows it on the UI thread.
        /// </summary>
        private void Searcher_ProgressChanged(
            object sender,
            UsnSearchProgressEventArgs e)
        {
            if (e == null)
                return;

            QueueSearchStatus(e.Message);
        }

        /// <summary>
        /// Null events or entries are ignored; everything else is queued for the next flush.
        /// </summary>
        private void Searcher_ResultFound(
            object sender,
            UsnFileEntryEventArgs e)
        {
            if (e == null || e.Entry == null)
                return;

            QueueSearchResult(e.Entry);
        }

        private void QueueSearchStatus(string message)
        {
            lock (searchUiLock)
            {
                pendingSearchStatus = message;
            }
        }

        private void QueueSearchResult(UsnFileEntry result)
        {
            lock (searchUiLock)
            {
                pendingSearchResults.Add(result);
            }
        }

        /// <summary>
        /// Empties both queued results and queued status under the same lock that the producers
        /// use.
        /// </summary>
        private void ClearPendingSearchUpdates()
        {
            lock (searchUiLock)
            {
                pendingSearchResults.Clear();
                pendingSearchStatus = null;
            }
        }

        /// <summary>
        /// Called from the timer tick and from the search handler. A call off the UI thread is
        /// re-posted with BeginInvoke rather than run there. The queue is copied and cleared under
        /// the lock, so ListView work happens outside the lock and producers are not held up.
        /// Results are appended and the list is never cleared here.
        /// </summary>
        private void FlushSearchUiUpdates()
        {
            try
            {
                if (this.IsDisposed)
                {
                    return;
                }

                if (this.InvokeRequired)
                {
                    this.BeginInvoke((Action)FlushSearchUiUpdates);
                    return;
                }

                List<UsnFileEntry> results;
                string status;

                lock (searchUiLock)
                {
                    results = new List<UsnFileEntry>(pendingSearchResults);
                    pendingSearchResults.Clear();
                    status = pendingSearchStatus;
                    pendingSearchStatus = null;
                }

                // A blank queued status is skipped, so a flush with no new message does not reset
                // the label to the ready text.
                if (!string.IsNullOrWhiteSpace(status))
                {
                    UpdateSearchStatus(status);
                }

                if (results.Count > 0)
                {
                    // 批量增量添加，保持 Details 视图连续绘制。
                    // 不使用旧版 ListView 的 VirtualListSize/RetrieveVirtualItem 模式，
                    // 因为当前列表本身不是虚拟列表，强行切虚拟模式会造成内容空白。
                    listView1.BeginUpdate();
                    try
                    {
                        foreach (var result in results)
                        {
                            listView1.Items.Add(CreateSearchResultItem(result));
                        }
                    }
                    finally
                    {
                        listView1.EndUpdate();
                    }

                    // 结果变化后主动重绘一次表头/列表区域，
                    // 配合 ListView 双缓冲样式，避免长时间绘制时露出状态栏背景。
                    listView1.Invalidate();
                }
            }
            catch
            {
            }
        }

        private void AddSearchResult(UsnFileEntry result)
        {
            try
            {
                if (this.IsDisposed)
                {
                    return;
                }

                if (this.InvokeRequired)
                {
                    this.Invoke((Action)(() => AddSearchResult(result)));
                    return;
                }

                var item = CreateSearchResultItem(result);

                listView1.Items.Add(item);

                if (listView1.Items.Count == 1)
                {
                    item.EnsureVisible();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// From another thread this uses a blocking Invoke, so the caller waits until the UI thread
        /// has set the text. A blank message shows the ready text. Invalidate followed by Update
        /// paints the strip at once instead of waiting for the next paint cycle.
        /// </summary>
        private void UpdateSearchStatus(string message)
        {
            try
            {
                if (this.IsDisposed)
                {
                    return;
                }

                if (this.InvokeRequired)
                {
                    this.Invoke((Action)(() => UpdateSearchStatus(message)));
                    return;
                }

                // 避免 Designer 未初始化或状态栏异常导致整个搜索流程中断。
                if (searchStatusLabel == null)
                {
                    InitStatusStrip();
                }

                if (searchStatusLabel != null)
                {
                    searchStatusLabel.Text =
                        string.IsNullOrWhiteSpace(message)
                            ? "就绪"
                            : message;

                    searchStatusLabel.Width = Math.Max(100, statusStrip1.ClientSize.Width - 4);
                }

                statusStrip1.Visible = true;
                statusStrip1.BringToFront();

                // 状态栏自身需要强制刷新。
                // 否则 ListView 双缓冲后，状态栏可能显示为背景色或出现残影。
                statusStrip1.Invalidate();
                statusStrip1.Update();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the status and empties the list; it touches listView1 directly, so it must be
        /// called on the UI thread, as the search handler does.
        /// </summary>
        private void ShowSearchStatus(string message)
        {
            UpdateSearchStatus(message);

            listView1.BeginUpdate();

            try
            {
                listView1.Items.Clear();
            }
            finally
            {
                listView1.EndUpdate();
            }
        }

        private void LoadSearchResults(
            IList<UsnFileEntry> results)
        {
            listView1.BeginUpdate();

            try
            {
                listView1.Items.Clear();

                foreach (var result in results)
                {
                    listView1.Items.Add(CreateSearchResultItem(result));
                }
            }
            finally
            {
                listView1.EndUpdate();
            }
        }

        /// <summary>
        /// Uses the same column layout as the directory listing, with a generic type label when
        /// there is no extension. The modified time is read from disk for each item, and Tag
        /// carries the full path used by double-click and the context menu.
        /// </summary>
        private ListViewItem CreateSearchResultItem(UsnFileEntry result)
        {
            var item = new ListViewItem(result.Name);

            item.SubItems.Add(
                string.IsNullOrEmpty(result.Extension)
                    ? "文件"
                    : result.Extension);

            item.SubItems.Add(GetFileLastWriteTimeText(result.FullPath));
            item.SubItems.Add(result.FullPath);

            item.Tag = result.FullPath;

            return item;
        }

        /// <summary>
        /// File.Exists is false for folders and missing paths, so those get an empty string, as
        /// does any exception while reading the time.
        /// </summary>
        private string GetFileLastWriteTimeText(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    DateTime time = File.GetLastWriteTime(path);
                    return time.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// The settings dialog is modal to this form and disposed as soon as it closes.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            using (var frmSetting = new FrmSetting())
            {
                frmSetting.ShowDialog(this);
            }
        }
        /// <summary>
        /// Fallback order: the selected item if it still exists on disk, then currentPath, then the
        /// desktop. A null Tag or currentPath fails the Exists checks, and any exception also falls
        /// through to the desktop.
        /// </summary>
        private string GetShellMenuTargetPath()
        {
            try
            {
                if (listView1.SelectedItems.Count > 0)
                {
                    string selectedPath =
                        listView1.SelectedItems[0].Tag as string;

                    if (File.Exists(selectedPath) ||
                        Directory.Exists(selectedPath))
                    {
                        return selectedPath;
                    }
                }

                if (Directory.Exists(currentPath))
                {
                    return currentPath;
                }
            }
            catch
            {
            }

            return
                Environment.GetFolderPath(
                    Environment.SpecialFolder.Desktop);
        }

        /// <summary>
        /// When the shell menu reports that it handled the message, the base handler never sees it.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (shellContextMenu != null &&
                shellContextMenu.HandleMenuMessage(ref m))
            {
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Wired by the designer to the search bar's Load event; it does nothing.
        /// </summary>
        private void txtSearch_Load(object sender, EventArgs e)
        {

        }
    }
}
