using System;
using System.Collections.Generic;
using System.IO;

namespace QFile
{
    public class UsnFileEntry
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public string Extension { get; set; }
        public FileAttributes Attributes { get; set; }
        public string Remark { get; set; }
    }

    public class UsnSearchOptions
    {
        public UsnSearchOptions()
        {
            RootPath = @"C:\";
            MaxResults = 500;
            // The default allowed extensions come from the searcher, so each options instance gets
            // its own set from that factory.
            Extensions = NtfsUsnJournalSearcher.CreateDefaultDocumentExtensions();
        }

        public string RootPath { get; set; }
        public string Keyword { get; set; }
        /// <summary>
        /// 最大返回结果数，默认限制500条
        /// </summary>
        public int MaxResults { get; set; }
        /// <summary>
        /// Holds the extensions to match, taken from CreateDefaultDocumentExtensions.
        /// </summary>
        public ISet<string> Extensions { get; set; }
    }

    public class UsnSearchProgressEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
