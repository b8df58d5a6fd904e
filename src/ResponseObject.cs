/*
 * Holds one program's entry from the update server's answer, with its files and commands. It links
 * that entry to the saved QueryResult list by matching BaseUrl, Program and Version.
 */
using System;
using System.Collections.Generic;

namespace com.bratanix
{
    public class ResponseFileData
    {
        public string Url;
        public string LocalName;
        public string Dest;
        public DateTime Date;
        public int InitialIdx;
    }

    /// One program's entry in the update server's answer.
    public class ResponseObject
    {
        public string BaseUrl;
        public string Program;
        public string Version;
        public string License;
        public DateTime LastUpdate;
        public List<ResponseFileData> Data = new List<ResponseFileData>();
        public List<string> Exec = new List<string>();

        /// <summary>
        /// Returns the first entry whose three keys equal this object's under ordinal string
        /// comparison, or null. A later duplicate is never reached.
        /// </summary>
        private QueryResult Find(List<QueryResult> lqr)
        {
            foreach (QueryResult q in lqr)
            {
                if (q.BaseUrl == BaseUrl && q.Program == Program && q.Version == Version)
                    return q;
            }
            return null;
        }

        public QueryState GetState(List<QueryResult> lqr)
        {
            QueryResult q = Find(lqr);
            // A program with no saved entry reads as Initial.
            return q != null ? q.State : QueryState.Initial;
        }

        /// <summary>
        /// Changes only an entry that already exists and never adds one. False tells the caller
        /// that no entry matched.
        /// </summary>
        public bool SetState(List<QueryResult> lqr, QueryState state)
        {
            QueryResult q = Find(lqr);
            if (q != null)
                q.State = state;
            return q != null;
        }
    }
}
