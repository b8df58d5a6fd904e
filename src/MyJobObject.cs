/*
 * Pairs a BITS job with two state flags, which start false, and a cached list of its files.
 * Enumerate empties that list and refills it from the job's file enumerator.
 */
using System;
using System.Collections.Generic;

namespace com.bratanix
{
    /// A BITS job of the service with what is known of its state.
    public class MyJobObject
    {
        public IBackgroundCopyJob j;
        public bool suspended = false;
        public bool transferred = false;
        public List<IBackgroundCopyFile> files = new List<IBackgroundCopyFile>();

        public MyJobObject(IBackgroundCopyJob job)
        {
            j = job;
        }

        public void Enumerate()
        {
            IEnumBackgroundCopyFiles e = null;
            uint count = 0;
            uint fetched = 0;

            files.Clear();
            j.EnumFiles(out e);
            e.GetCount(out count);
            // Asks for one file per call, count times. A call that fetches nothing, or gives a
            // null file, adds nothing, so the list can end up shorter than count.
            for (uint i = 0; i < count; i++)
            {
                IBackgroundCopyFile f = null;
                e.Next(1, out f, out fetched);
                if (fetched == 1 && f != null)
                    files.Add(f);
            }
        }
    }
}
