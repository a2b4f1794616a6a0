/*
 * Carries the path a breadcrumb bar reports through its ItemClicked event.
 */
using System;

namespace QFile {
    public class BreadcrumbNavigateEventArgs : EventArgs {
        public string Path { get; private set; }

        public BreadcrumbNavigateEventArgs(string path) {
            Path = path;
        }
    }
}
