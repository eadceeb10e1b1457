/*
 * Carries one flag, FileSaved, set in the constructor, for an event's handlers.
 */
using System;
using System.Net.Http;

namespace Quavefen.Services
{
    public class DownloadEventArgs : EventArgs
    {
        public bool FileSaved;

        public DownloadEventArgs(bool fileSaved)
        {
            FileSaved = fileSaved;
        }
    }
}
