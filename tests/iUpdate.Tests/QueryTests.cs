/*
 * Checks the update query for registered programs. The RunService tests let the service ask the
 * local server, then read the new results file and the saved query results. The others call the
 * private ParseResults and ClearInvalidOrUnneededItems through reflection on a hand-written
 * indexed answer. They check how its indexes are read and which entries and files are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace com.bratanix.Tests
{
    public class QueryTests : ServiceTest
    {
        [Fact]
        public void QueryWritesTheNewerReleaseAndItsState()
        {
            // %PROG in File and Exec is expected to resolve to the registering program's
            // LocalPath, as the Dest and Exec asserts show.
            Offer("[prog1]\nVersion=2.0\nFile=prog1.dat|%PROG\\bin\nExec=%PROG\\bin\\prog1.dat\n", "prog1.dat");
            // unknown is registered but not offered, so only prog1 must come back.
            iUpdateLib.RegClass[] reg = Register("prog1", "unknown");
            string fname = ResultsFile("new");

            Assert.True(RunService(delegate { return File.Exists(fname); }));

            List<ResponseObject> lro = Read<List<ResponseObject>>(fname);
            ResponseObject ro = Assert.Single(lro);
            Assert.Equal("prog1", ro.Program);
            Assert.Equal("2.0", ro.Version);
            Assert.Equal(Url, ro.BaseUrl);
            ResponseFileData f = Assert.Single(ro.Data);
            // A file's Url is BaseUrl, a slash and the file name.
            Assert.Equal(String.Format("{0}/prog1.dat", Url), f.Url);
            Assert.Equal("prog1.dat", f.LocalName);
            Assert.Equal(String.Format(@"{0}\bin", reg[0].LocalPath), f.Dest);
            Assert.Equal(String.Format(@"{0}\bin\prog1.dat", reg[0].LocalPath), Assert.Single(ro.Exec));

            QueryResult qr = Assert.Single(iUpdateLib.GetListOfQueryResults());
            Assert.Equal("prog1", qr.Program);
            Assert.Equal("2.0", qr.Version);
            // The query records the release but leaves its state at Initial.
            Assert.Equal(QueryState.Initial, qr.State);

            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(REGKEY + @"\127.0.0.1"))
            {
                Assert.Equal("1", k.GetValue("PCID"));
            }
        }

        [Fact]
        public void ProgramNotAskedForIsLeftOutOfTheAnswersIndexes()
        {
            Offer("[prog1]\nVersion=2.0\nFile=prog1.dat|%PROG\\bin\n", "prog1.dat");
            iUpdateLib.RegClass[] reg = Register("installed", "prog1");
            QueryResult done = new QueryResult();
            done.BaseUrl = Url;
            done.Program = "installed";
            done.Version = "1.0";
            done.State = QueryState.Downloaded;
            // installed is registered first and saved as Downloaded, so the check below shows that
            // prog1's answer gets reg[1]'s LocalPath rather than that of registration 0.
            iUpdateLib.SaveListOfQueryResults(new List<QueryResult>(new QueryResult[] { done }));
            string fname = ResultsFile("new");

            Assert.True(RunService(delegate { return File.Exists(fname); }));

            ResponseObject ro = Assert.Single(Read<List<ResponseObject>>(fname));
            Assert.Equal("prog1", ro.Program);
            Assert.Equal(String.Format(@"{0}\bin", reg[1].LocalPath), Assert.Single(ro.Data).Dest);
        }

        [Fact]
        public void AnswerIsCleanedOfWhatIsNotNeeded()
        {
            iUpdateLib.RegClass[] reg = Register("a", "b");
            Directory.CreateDirectory(reg[0].LocalPath);
            string old = String.Format(@"{0}\old.dat", reg[0].LocalPath);
            File.WriteAllText(old, "installed");
            // old.dat is given the same write time that DATE[0][2] names for it, and it is
            // expected to be dropped from the answer.
            File.SetLastWriteTimeUtc(old, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            // Entry 0 lists a %PROG file, a %TEMP file and old.dat; entry 1 has OK and a file but
            // no PROG line, and it is expected to be removed.
            string answer = String.Join("\n", new string[]
            {
                "PROG[0]=a", "OK[0]=2.0",
                "URL[0][0]=http://127.0.0.1:1/a.dat", "FILE[0][0]=a.dat", "DEST[0][0]=%PROG\\bin",
                "URL[0][1]=http://127.0.0.1:1/t.dat", "FILE[0][1]=t.dat", "DEST[0][1]=%TEMP\\x",
                "URL[0][2]=http://127.0.0.1:1/old.dat", "FILE[0][2]=old.dat", "DEST[0][2]=%PROG",
                "DATE[0][2]=20260101000000",
                "OK[1]=3.0", "URL[1][0]=http://127.0.0.1:1/b.dat", "FILE[1][0]=b.dat"
            });

            iUpdateMain main = new iUpdateMain("iUpdateTest");
            Dictionary<int, ResponseObject> d = (Dictionary<int, ResponseObject>)Call(main, "ParseResults", Url, answer);
            Call(main, "ClearInvalidOrUnneededItems", d, new List<iUpdateLib.RegClass>(reg));

            ResponseObject ro = Assert.Single(d.Values);
            Assert.Equal("a", ro.Program);
            // Only old.dat was removed, so a.dat and t.dat keep their order.
            Assert.Equal(new string[] { "a.dat", "t.dat" }, ro.Data.ConvertAll(delegate(ResponseFileData f) { return f.LocalName; }));
            Assert.Equal(String.Format(@"{0}\bin", reg[0].LocalPath), ro.Data[0].Dest);
            // Cleanup is expected to create each resolved destination folder, and %TEMP\x resolves
            // under DownloadDir.
            Assert.True(Directory.Exists(ro.Data[0].Dest));
            Assert.Equal(String.Format(@"{0}\x", iUpdateLib.DownloadDir), ro.Data[1].Dest);
            Assert.True(Directory.Exists(ro.Data[1].Dest));
        }

        [Fact]
        public void SingleIndexFormKeepsItsValues()
        {
            // Without a second index, URL[0], FILE[0] and EXEC[0] are expected to form the single
            // file and exec of entry 0.
            string answer = "PROG[0]=a\nOK[0]=2.0\nURL[0]=http://127.0.0.1:1/a.dat\nFILE[0]=a.dat\nEXEC[0]=a.dat";

            Dictionary<int, ResponseObject> d = (Dictionary<int, ResponseObject>)Call(new iUpdateMain("iUpdateTest"), "ParseResults", Url, answer);

            ResponseObject ro = Assert.Single(d.Values);
            ResponseFileData f = Assert.Single(ro.Data);
            Assert.Equal("http://127.0.0.1:1/a.dat", f.Url);
            Assert.Equal("a.dat", f.LocalName);
            Assert.Equal("a.dat", Assert.Single(ro.Exec));
        }

        private static object Call(iUpdateMain main, string method, params object[] args)
        {
            // Looks up a non-public instance method by name only; an exception thrown inside it
            // reaches the test wrapped in TargetInvocationException.
            return typeof(iUpdateMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, args);
        }
    }
}
