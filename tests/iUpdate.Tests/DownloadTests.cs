/*
 * Runs the service with a licensed release offered and checks the download: a served file ends up
 * in the download folder and in the cmp results file with state Downloaded, while an unserved file
 * leaves no job and the state reset to Initial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace com.bratanix.Tests
{
    public class DownloadTests : ServiceTest
    {
        /// <summary>
        /// Returns the State of the first saved result whose Program matches exactly, or Initial
        /// when none does.
        /// </summary>
        private static QueryState StateOf(string program)
        {
            foreach (QueryResult q in iUpdateLib.GetListOfQueryResults())
            {
                if (q.Program == program)
                    return q.State;
            }
            return QueryState.Initial;
        }

        [Fact]
        public void LicensedReleaseIsDownloadedAndCompleted()
        {
            SetSetting("BITS polling period", "300");
            Offer("[lic]\nVersion=2.0\nLicense=Commercial\nFile=lic.dat|%TEMP\n", "lic.dat");
            Register("lic");
            string cmp = ResultsFile("cmp");

            Assert.True(RunService(delegate { return File.Exists(cmp); }));

            // Downloaded data lands under DownloadDir in a folder named after program and version,
            // and the only file here is saved as 0.tmp.
            Assert.Equal("content of lic.dat", File.ReadAllText(String.Format(@"{0}\lic 2.0\0.tmp", iUpdateLib.DownloadDir)));
            Assert.Equal(QueryState.Downloaded, StateOf("lic"));
            ResponseObject ro = Assert.Single(Read<List<ResponseObject>>(cmp));
            Assert.Equal("lic", ro.Program);
            Assert.Equal("2.0", ro.Version);
            Assert.Empty(Read<List<ResponseObject>>(ResultsFile("new")));
        }

        [Fact]
        public void FailedDownloadIsCancelledAndItsStateReset()
        {
            SetSetting("BITS polling period", "300");
            Offer("[lic]\nVersion=2.0\nLicense=Commercial\nFile=missing.dat|%TEMP\n");
            Register("lic");
            string dir = String.Format(@"{0}\lic 2.0", iUpdateLib.DownloadDir);

            Assert.True(RunService(delegate
            {
                IEnumBackgroundCopyJobs jobs;
                uint count;
                // Waits until the BITS job list is empty, the release folder exists and the state
                // is back to Initial.
                new BackgroundCopyManager().EnumJobs(0, out jobs);
                jobs.GetCount(out count);
                return Directory.Exists(dir) && count == 0 && StateOf("lic") == QueryState.Initial;
            }));
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
