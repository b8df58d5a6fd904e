/*
 * Checks that the loop creates the imessage folder and stops once Abort is set.
 */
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
            Assert.True(RunService(delegate { return Directory.Exists(IMessageDir); }));
        }
    }
}
