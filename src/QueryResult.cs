using System;

namespace com.bratanix
{
    public enum QueryState
    {
        Initial,
        Downloading,
        Downloaded
    }

    /// The state of a program's newer version, as the update server answered it.
    public class QueryResult
    {
        public string BaseUrl;
        public string Program;
        public string Version;
        public QueryState State;
    }
}
