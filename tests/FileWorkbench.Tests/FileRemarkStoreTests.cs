using System;
using System.IO;
using Xunit;

namespace QFile.Tests
{
    public class FileRemarkStoreTests : IDisposable
    {
        private readonly string _root = UiTestHelper.CreateTempFolder();

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void Remarks_AreSavedReadListedAndDeletedIgnoringCaseAndTrailingSeparators()
        {
            string file = Path.Combine(_root, "Plan.docx");
            string folder = Path.Combine(_root, "Archive");
            File.WriteAllText(file, "x");
            Directory.CreateDirectory(folder);
            var store = new FileRemarkStore(Path.Combine(_root, "db", "QFILE.db"));

            store.SaveRemark(file, " 季度计划 ");
            store.SaveRemark(folder + Path.DirectorySeparatorChar, "旧文件");

            Assert.Equal("季度计划", store.GetRemark(file.ToUpperInvariant()));
            Assert.Equal("旧文件", store.GetRemark(folder));
            var listed = store.GetRemarksByDirectory(_root + Path.DirectorySeparatorChar);
            Assert.Equal(2, listed.Count);
            Assert.Equal("旧文件", listed[folder]);

            store.SaveRemark(file, "  ");
            store.DeleteRemark(folder);

            Assert.Equal("", store.GetRemark(file));
            Assert.Empty(store.GetRemarksByDirectory(_root));
        }
    }
}
