/*
 * Stores one text remark per file or folder path in a SQLite table, keyed by the path's normalized
 * upper-case full form. The constructor creates the table and indexes. Each operation opens its
 * own connection with WAL journaling and a busy timeout, so no connection is held between calls. A
 * save also records the key of the parent directory, which lets GetRemarksByDirectory fetch all
 * remarks of one folder in a single query. Errors are swallowed: reads return empty results and
 * writes do nothing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;

namespace QFile
{
    public class FileRemarkStore
    {
        private readonly string _dbPath;
        private readonly string _connectionString;

        public FileRemarkStore()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QFILE.db"))
        {
        }

        public FileRemarkStore(string dbPath)
        {
            _dbPath = dbPath;
            _connectionString = "Data Source=" + _dbPath + ";Version=3;BusyTimeout=3000;";
            // Runs in the constructor, so the table exists before any read or write. If it fails,
            // the failure is swallowed and later calls fall into their own catch blocks.
            EnsureDatabase();
        }

        public Dictionary<string, string> GetRemarksByDirectory(string directoryPath)
        {
            // Keys come back in their stored upper-case form. The case-insensitive comparer lets a
            // caller look one up with any casing of the same full path without a trailing
            // separator.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(directoryPath))
                return result;

            try
            {
                string directoryKey = NormalizePathKey(directoryPath);

                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // Rows with an empty remark are skipped, although SaveRemark deletes a row
                    // rather than storing a blank remark.
                    cmd.CommandText = @"
select PathKey, Remark
from FileRemark
where DirectoryKey = @DirectoryKey
  and Remark <> '';";
                    cmd.Parameters.AddWithValue("@DirectoryKey", directoryKey);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string key = Convert.ToString(reader["PathKey"]);
                            string remark = Convert.ToString(reader["Remark"]);

                            // PathKey is the primary key, so each key appears at most once and the
                            // assignment just fills the map.
                            if (!string.IsNullOrEmpty(key))
                                result[key] = remark ?? string.Empty;
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        public string GetRemark(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "select Remark from FileRemark where PathKey = @PathKey limit 1;";
                    cmd.Parameters.AddWithValue("@PathKey", NormalizePathKey(path));

                    object value = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches. That case, a database null and
                    // any exception all become an empty string.
                    return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        public void SaveRemark(string path, string remark)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            // A null remark counts as blank, so it also leads to deletion.
            remark = remark ?? string.Empty;

            // 空备注直接物理删除数据库记录
            if (string.IsNullOrWhiteSpace(remark))
            {
                DeleteRemark(path);
                return;
            }

            try
            {
                // A folder path has its trailing separator removed before its parent is taken, so
                // C:\A\B\ files under C:\A rather than under C:\A\B. When no parent is returned,
                // the entry is filed under its own path.
                string fullPath = Path.GetFullPath(path);
                string directoryPath = Directory.Exists(fullPath)
                    ? Path.GetDirectoryName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    : Path.GetDirectoryName(fullPath);

                if (string.IsNullOrEmpty(directoryPath))
                    directoryPath = fullPath;

                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // insert or replace overwrites an existing row with the same PathKey, so
                    // saving again replaces both the remark and the timestamp.
                    cmd.CommandText = @"
insert or replace into FileRemark
(
    PathKey,
    FullPath,
    DirectoryKey,
    FileName,
    Remark,
    LastUpdated
)
values
(
    @PathKey,
    @FullPath,
    @DirectoryKey,
    @FileName,
    @Remark,
    @LastUpdated
);";

                    cmd.Parameters.AddWithValue("@PathKey", NormalizePathKey(fullPath));
                    cmd.Parameters.AddWithValue("@FullPath", fullPath);
                    cmd.Parameters.AddWithValue("@DirectoryKey", NormalizePathKey(directoryPath));
                    cmd.Parameters.AddWithValue("@FileName", Path.GetFileName(fullPath));
                    // The remark is stored trimmed; the blank check above only decides between
                    // deleting and saving.
                    cmd.Parameters.AddWithValue("@Remark", remark.Trim());
                    cmd.Parameters.AddWithValue("@LastUpdated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        public void DeleteRemark(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "delete from FileRemark where PathKey = @PathKey;";
                    cmd.Parameters.AddWithValue("@PathKey", NormalizePathKey(path));
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        public static string NormalizePathKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            try
            {
                string full = Path.GetFullPath(path);

                // Trailing separators are removed except on a root. So C:\Temp\ and c:\temp both
                // become C:\TEMP, while C:\ keeps its backslash.
                if (!string.Equals(Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase))
                    full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                return full.ToUpperInvariant();
            }
            catch
            {
                // If GetFullPath throws, the raw text is trimmed and upper-cased and used as the
                // key.
                return path.Trim().ToUpperInvariant();
            }
        }

        private SQLiteConnection OpenConnection()
        {
            var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "pragma journal_mode = wal; pragma synchronous = normal; pragma busy_timeout = 3000;";
                cmd.ExecuteNonQuery();
            }

            return conn;
        }

        private void EnsureDatabase()
        {
            try
            {
                string dir = Path.GetDirectoryName(_dbPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                using (var conn = OpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // The DirectoryKey index serves the per-folder query in GetRemarksByDirectory.
                    // The "if not exists" clauses let this run harmlessly on every start.
                    cmd.CommandText = @"
create table if not exists FileRemark (
    PathKey text primary key,
    FullPath text not null,
    DirectoryKey text not null,
    FileName text not null,
    Remark text not null default '',
    LastUpdated text not null
);

create index if not exists IX_FileRemark_DirectoryKey on FileRemark(DirectoryKey);
create index if not exists IX_FileRemark_FileName on FileRemark(FileName);";
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }
    }
}
