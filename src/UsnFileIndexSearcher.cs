/*
 * Searches for document files whose names contain a keyword under a root folder and returns them
 * as UsnFileEntry objects. SearchDocumentsAsync runs Search on the thread pool. Search first tries
 * TrySearchJournal, which reads every file record on the volume, and on any failure other than
 * cancellation falls back to WalkFolders. Both paths filter names with IsMatch and add results
 * through AddResult, which raises ResultFound and reports when MaxResults is reached.
 * ProgressChanged fires every 5000 scanned items and at the end; both events run on the worker
 * thread, and cancellation surfaces as an OperationCanceledException from the returned task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace QFile
{
    public class UsnFileEntry
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        /// <summary>
        /// Taken from the name with its original case, for example .PDF.
        /// </summary>
        public string Extension { get; set; }
        public FileAttributes Attributes { get; set; }
        public string Remark { get; set; }
    }

    public class UsnSearchOptions
    {
        /// <summary>
        /// The defaults are the C drive root, 500 results and a fresh case-insensitive set of
        /// document extensions for each instance.
        /// </summary>
        public UsnSearchOptions()
        {
            RootPath = @"C:\";
            MaxResults = 500;
            Extensions = NtfsUsnJournalSearcher.CreateDefaultDocumentExtensions();
        }

        public string RootPath { get; set; }
        /// <summary>
        /// Keyword has no default. An empty keyword matches every name, because IndexOf of an empty
        /// string returns 0.
        /// </summary>
        public string Keyword { get; set; }
        /// <summary>
        /// 最大返回结果数，默认限制500条
        /// </summary>
        public int MaxResults { get; set; }
        /// <summary>
        /// Compared with Path.GetExtension, so each entry needs its leading dot.
        /// </summary>
        public ISet<string> Extensions { get; set; }
    }

    public class UsnSearchProgressEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class UsnFileEntryEventArgs : EventArgs
    {
        public UsnFileEntry Entry { get; set; }
    }

    /// <summary>
    /// Finds documents under a root by name. On Windows, with the volume open (administrator,
    /// NTFS), it enumerates the volume's USN journal; otherwise it walks the folders.
    /// </summary>
    public class NtfsUsnJournalSearcher
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        private const uint FSCTL_QUERY_USN_JOURNAL = 0x000900F4;
        private const uint FSCTL_ENUM_USN_DATA = 0x000900B3;
        private const int ERROR_HANDLE_EOF = 38;
        /// <summary>
        /// Progress is reported once every 5000 scanned entries, counting folders as well as files.
        /// </summary>
        private const int ProgressInterval = 5000;

        /// <summary>
        /// Laid out to match the Win32 structure returned by FSCTL_QUERY_USN_JOURNAL; only NextUsn
        /// is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct USN_JOURNAL_DATA_V0
        {
            public ulong UsnJournalID;
            public long FirstUsn;
            public long NextUsn;
            public long LowestValidUsn;
            public long MaxUsn;
            public ulong MaximumSize;
            public ulong AllocationDelta;
        }

        /// <summary>
        /// Input to FSCTL_ENUM_USN_DATA: the file reference at which to resume, and the USN range
        /// of records to return.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MFT_ENUM_DATA_V0
        {
            public ulong StartFileReferenceNumber;
            public long LowUsn;
            public long HighUsn;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, out USN_JOURNAL_DATA_V0 lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// A second overload, because the query call fills a struct while the enumeration call
        /// writes raw records into an unmanaged buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, ref MFT_ENUM_DATA_V0 lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        public event EventHandler<UsnSearchProgressEventArgs> ProgressChanged;
        public event EventHandler<UsnFileEntryEventArgs> ResultFound;

        /// <summary>
        /// Returns a new set on each call, so changing one search's extensions does not affect
        /// another's.
        /// </summary>
        public static ISet<string> CreateDefaultDocumentExtensions()
        {
            return new HashSet<string>(
                new[] { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".wps", ".et", ".dps", ".pdf", ".txt", ".rtf", ".csv", ".md" },
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the root, keyword and limit are passed, so the extensions stay the default document
        /// set. A token that is already cancelled keeps the task from starting.
        /// </summary>
        public Task<List<UsnFileEntry>> SearchDocumentsAsync(string driveRoot, string keyword, int maxResults, CancellationToken cancellationToken)
        {
            var options = new UsnSearchOptions
            {
                RootPath = driveRoot,
                Keyword = keyword,
                MaxResults = maxResults
            };

            return Task.Run(() => Search(options, cancellationToken), cancellationToken);
        }

        private List<UsnFileEntry> Search(UsnSearchOptions options, CancellationToken cancellationToken)
        {
            var results = new List<UsnFileEntry>();
            string reason;

            // results is filled only after the journal has been read completely, so a journal
            // failure hands the folder walk an empty list.
            if (!TrySearchJournal(options, results, cancellationToken, out reason))
            {
                AppLogger.Warn("无法读取 NTFS USN Journal（" + options.RootPath + "）：" + reason + "，改为普通遍历。");
                WalkFolders(options, results, cancellationToken);
            }

            // This call also throws if cancelled, so a search cancelled at the very end still ends
            // as cancelled.
            ReportProgress("搜索完成，找到 " + results.Count + " 个结果。", cancellationToken);
            return results;
        }

        /// <summary>
        /// Callers pass files only; folders never match.
        /// </summary>
        private bool IsMatch(string name, UsnSearchOptions options)
        {
            // With keyword plan, the name Q3 Plan.PDF matches: the substring test ignores case,
            // and the default extension set uses a case-insensitive comparer.
            return name.IndexOf(options.Keyword, StringComparison.OrdinalIgnoreCase) >= 0 &&
                   options.Extensions.Contains(Path.GetExtension(name));
        }

        /// <summary>
        /// Returns true once a match reaches MaxResults.
        /// </summary>
        private bool AddResult(string name, string fullPath, FileAttributes attributes, UsnSearchOptions options, List<UsnFileEntry> results, CancellationToken cancellationToken)
        {
            // The entry is added before the cancellation check, and then ResultFound fires. With
            // MaxResults 500, the 500th add returns true; a limit of 0 or less still keeps the
            // first match.
            var entry = new UsnFileEntry
            {
                Name = name,
                FullPath = fullPath,
                Extension = Path.GetExtension(name),
                Attributes = attributes
            };
            results.Add(entry);

            cancellationToken.ThrowIfCancellationRequested();
            ResultFound?.Invoke(this, new UsnFileEntryEventArgs { Entry = entry });

            return results.Count >= options.MaxResults;
        }

        private void ReportProgress(string message, CancellationToken cancellationToken)
        {
            // Checking the token here makes every periodic progress report a cancellation point.
            cancellationToken.ThrowIfCancellationRequested();
            ProgressChanged?.Invoke(this, new UsnSearchProgressEventArgs { Message = message });
        }

        private void WalkFolders(UsnSearchOptions options, List<UsnFileEntry> results, CancellationToken cancellationToken)
        {
            // An explicit stack gives a depth-first walk without recursion, so deep folder trees
            // do not grow the call stack.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(options.RootPath));
            long scanned = 0;

            while (pending.Count > 0)
            {
                DirectoryInfo dir = pending.Pop();

                // A folder that cannot be read, or that fails partway through, is skipped, and any
                // entries already taken from it are kept. Cancellation is not caught here and ends
                // the search.
                try
                {
                    foreach (FileSystemInfo info in dir.EnumerateFileSystemInfos())
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // With an interval of 5000, reports come at items 5000, 10000 and so on.
                        if (++scanned % ProgressInterval == 0)
                        {
                            ReportProgress("正在遍历 " + options.RootPath + "：已扫描 " + scanned + " 项，找到 " + results.Count + " 个结果...", cancellationToken);
                        }

                        FileAttributes attributes = info.Attributes;
                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            // Reparse-point folders such as junctions are not entered, which keeps
                            // the walk from following links back into folders it has already seen.
                            if ((attributes & FileAttributes.ReparsePoint) == 0)
                            {
                                pending.Push((DirectoryInfo)info);
                            }
                        }
                        else if (IsMatch(info.Name, options) &&
                                 AddResult(info.Name, info.FullName, attributes, options, results, cancellationToken))
                        {
                            // Ends the whole walk, not just this folder, once the limit is
                            // reached.
                            return;
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
                catch (System.Security.SecurityException)
                {
                }
            }
        }

        private bool TrySearchJournal(UsnSearchOptions options, List<UsnFileEntry> results, CancellationToken cancellationToken, out string reason)
        {
            reason = null;

            // The volume handle and device-control calls exist only on Windows.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                reason = "当前系统不是 Windows";
                return false;
            }

            // Path.GetPathRoot of C:\Users\me is C:\. UNC roots, which have no colon at index 1,
            // are rejected here and go to the folder walk.
            string volumeRoot = Path.GetPathRoot(Path.GetFullPath(options.RootPath));

            if (string.IsNullOrEmpty(volumeRoot) || volumeRoot.Length < 2 || volumeRoot[1] != ':')
            {
                reason = "不是本地盘符";
                return false;
            }

            // Each file reference maps to its name and parent, so full paths can be rebuilt
            // once the whole volume has been read.
            var directories = new Dictionary<ulong, KeyValuePair<string, ulong>>();
            var matches = new List<Tuple<string, ulong, FileAttributes>>();
            long scanned = 0;

            try
            {
                // Opens the volume device, for example \\.\C:, for reading with read and write
                // sharing. This normally needs administrator rights, and a failure returns the
                // Win32 error text as the reason.
                using (SafeFileHandle volume = CreateFile(@"\\.\" + volumeRoot.Substring(0, 2), GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    if (volume.IsInvalid)
                    {
                        reason = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        return false;
                    }

                    USN_JOURNAL_DATA_V0 journal;
                    int bytesReturned;
                    // Fails on volumes without an active USN journal, such as drives that are not
                    // NTFS. The returned NextUsn bounds the enumeration.
                    if (!DeviceIoControl(volume, FSCTL_QUERY_USN_JOURNAL, IntPtr.Zero, 0, out journal, Marshal.SizeOf(typeof(USN_JOURNAL_DATA_V0)), out bytesReturned, IntPtr.Zero))
                    {
                        reason = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        return false;
                    }

                    // Starting at file reference 0 with the USN range 0 to NextUsn requests every
                    // file record on the volume.
                    var enumData = new MFT_ENUM_DATA_V0 { StartFileReferenceNumber = 0, LowUsn = 0, HighUsn = journal.NextUsn };
                    // A 64 KB output buffer is allocated once and freed in the finally block.
                    const int bufferSize = 64 * 1024;
                    IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
                    try
                    {
                        // Each successful call fills the buffer with one batch. The loop ends when
                        // a call fails, which at the end of the volume reports ERROR_HANDLE_EOF.
                        while (DeviceIoControl(volume, FSCTL_ENUM_USN_DATA, ref enumData, Marshal.SizeOf(typeof(MFT_ENUM_DATA_V0)), buffer, bufferSize, out bytesReturned, IntPtr.Zero))
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // The buffer starts with the next start reference, followed by
                            // USN_RECORD_V2 records.
                            int offset = 8;
                            while (offset < bytesReturned)
                            {
                                // Offsets follow USN_RECORD_V2: the length at 0, the file
                                // reference at 8, the parent reference at 16, the attributes at
                                // 52, the name length in bytes at 56 and the name offset at 58.
                                int recordLength = Marshal.ReadInt32(buffer, offset);
                                // A zero or negative length would never advance the offset, so the
                                // rest of the batch is abandoned instead of looping forever.
                                if (recordLength <= 0)
                                    break;

                                ulong fileReference = (ulong)Marshal.ReadInt64(buffer, offset + 8);
                                ulong parentReference = (ulong)Marshal.ReadInt64(buffer, offset + 16);
                                var attributes = (FileAttributes)Marshal.ReadInt32(buffer, offset + 52);
                                int nameLength = Marshal.ReadInt16(buffer, offset + 56);
                                int nameOffset = Marshal.ReadInt16(buffer, offset + 58);
                                // The name length is in bytes of UTF-16, so 20 bytes read 10
                                // characters.
                                string name = Marshal.PtrToStringUni(new IntPtr(buffer.ToInt64() + offset + nameOffset), nameLength / 2);

                                if ((attributes & FileAttributes.Directory) != 0)
                                {
                                    // Every folder is kept, including those outside the root,
                                    // because any of them may be an ancestor of a match.
                                    directories[fileReference] = new KeyValuePair<string, ulong>(name, parentReference);
                                }
                                else if (IsMatch(name, options))
                                {
                                    // A match keeps only its parent reference. The full path is
                                    // built after all folders are known, since a parent's record
                                    // may come later in the enumeration.
                                    matches.Add(Tuple.Create(name, parentReference, attributes));
                                }

                                if (++scanned % ProgressInterval == 0)
                                {
                                    ReportProgress("正在读取 " + volumeRoot + " USN Journal：已扫描 " + scanned + " 项...", cancellationToken);
                                }

                                offset += recordLength;
                            }

                            // The first eight bytes of each batch hold the reference at which the
                            // next call resumes.
                            enumData.StartFileReferenceNumber = (ulong)Marshal.ReadInt64(buffer, 0);
                        }

                        // Read right after the failing call so that no other call replaces the
                        // error. Any error other than end of file rejects the journal results.
                        int error = Marshal.GetLastWin32Error();
                        if (error != ERROR_HANDLE_EOF)
                        {
                            reason = new Win32Exception(error).Message;
                            return false;
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that it ends the search instead of starting the
                // folder walk.
                throw;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }

            // For example, RootPath C:\Users gives the prefix C:\Users\, which excludes
            // C:\UsersData\a.pdf. For C:\, the trim and re-append give C:\ again.
            string rootPrefix = Path.GetFullPath(options.RootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var match in matches)
            {
                string fullPath = BuildFullPath(volumeRoot, match.Item1, match.Item2, directories);
                if (fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) &&
                    AddResult(match.Item1, fullPath, match.Item3, options, results, cancellationToken))
                {
                    // Matches are kept in enumeration order, so that order, not the path, decides
                    // which results fit under the limit.
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks the parent references up to the volume root, whose own record is not enumerated.
        /// </summary>
        private static string BuildFullPath(string volumeRoot, string name, ulong parentReference, Dictionary<ulong, KeyValuePair<string, ulong>> directories)
        {
            // For example, a.pdf whose parent maps to Docs, whose own parent is the root, becomes
            // C:\Docs\a.pdf. The loop stops at the first reference missing from the map, which is
            // normally the root.
            var parts = new List<string> { name };
            KeyValuePair<string, ulong> parent;

            while (directories.TryGetValue(parentReference, out parent))
            {
                parts.Add(parent.Key);
                parentReference = parent.Value;
            }

            parts.Reverse();
            return volumeRoot + string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
    }
}
