using System;
using System.Collections.Generic;

namespace QFile
{
    /// <summary>
    /// Carries the search text and the selected drive roots of one search request.
    /// </summary>
    public class SearchSubmittedEventArgs : EventArgs
    {
        public string SearchText { get; private set; }
        public IList<string> DriveRoots { get; private set; }

        public SearchSubmittedEventArgs(string searchText, IList<string> driveRoots)
        {
            SearchText = searchText;
            DriveRoots = driveRoots;
        }
    }
}
