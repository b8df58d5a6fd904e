using System;

namespace com.bratanix
{
    /// A queued message: the ~imessage.xml in its folder under the imessage folder.
    public class cDATA
    {
        public string progname;
        public string userid;
        public string message;
        public string subject;
    }
}
