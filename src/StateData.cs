using System;
using System.Collections.Generic;
using System.Net;

namespace com.bratanix
{
    /// What a query's WebClient carries to its completion handler.
    public class StateData
    {
        public string url;
        public List<iUpdateLib.RegClass> reg;
        public WebClient wc;

        public StateData(string url, List<iUpdateLib.RegClass> reg, WebClient wc)
        {
            this.url = url;
            this.reg = reg;
            this.wc = wc;
        }
    }
}
