/*
 * Carries the entry names that AsyncFtp splits from a directory listing reply, one per list item.
 */
using System;
using System.Collections.Generic;

namespace AsyncFtp.EventArgs
{
    public class ListDirectoryEventArgs
    {
        public List<string> Items { get; private set; }

        public ListDirectoryEventArgs(List<string> items)
        {
            Items = items;
        }

    }
}
