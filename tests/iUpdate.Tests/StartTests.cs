using System;
using System.IO;
using Xunit;

namespace com.bratanix.Tests
{
    public class StartTests : ServiceTest
    {
        [Fact]
        public void LoopRunsUntilAbortIsSet()
        {
            string imessage = Path.Combine(iUpdateLib.RootDir, "imessage");
            Assert.True(RunService(delegate { return Directory.Exists(imessage); }));
        }
    }
}
