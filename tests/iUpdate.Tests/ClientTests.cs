/*
 * Runs the service through the ServiceTest base and checks two paths through its loop. One is that
 * it registers itself by calling the client program; the other is that a trigger file in the files
 * folder makes it query again. Each test passes RunService a condition delegate and asserts the
 * bool that RunService returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace com.bratanix.Tests
{
    public class ClientTests : ServiceTest
    {
        [Fact]
        public void LoopRegistersItselfThroughTheClient()
        {
            // The base directory loses any trailing slash so that it matches the LocalPath
            // compared below.
            string location = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            SetSetting("Location", location);

            Assert.True(RunService(delegate { return Directory.Exists(IMessageDir); }));

            iUpdateLib.RegClass r = Assert.Single(Read<List<iUpdateLib.RegClass>>(Path.Combine(iUpdateLib.RootDir, "iUpdate.xml")));
            Assert.Equal("iupdate", r.Program);
            Assert.Equal("1.0.0", r.Version);
            Assert.Equal("ABC01234", r.Serial);
            Assert.Equal("http://www.update-host.example", r.Url);
            Assert.Equal(location, r.LocalPath);
        }

        [Fact]
        public void QueryNowTriggerMakesTheLoopQueryAgain()
        {
            Offer("[prog1]\nVersion=2.0\nFile=prog1.dat|%TEMP\n", "prog1.dat");
            Register("prog1");
            string fname = ResultsFile("new");
            string trigger = String.Format(@"{0}\$$$1.TMP", iUpdateLib.FilesDir);
            bool dropped = false;

            Assert.True(RunService(delegate
            {
                if (!dropped && File.Exists(fname))
                {
                    Thread.Sleep(1000);     // past the query that the timer starts with
                    File.Delete(fname);
                    File.WriteAllText(trigger, String.Empty);
                    dropped = true;
                }
                // Passes only once the trigger has been dropped, the service has consumed it, and
                // the results file has been written anew.
                return dropped && !File.Exists(trigger) && File.Exists(fname);
            }));
        }
    }
}
