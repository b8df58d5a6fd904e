/*
 * Gives each test a fresh service environment. The constructor clears the root data folder and
 * registry settings, then starts an UpdateServer on a free loopback port that serves a new temp
 * folder, and Dispose undoes all of it. Helpers write what the service reads, such as
 * registrations, served releases and settings, and read back its XML results. RunService runs the
 * service loop until a condition holds. Tests run one at a time because all of them share RootDir
 * and the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using UpdateServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.bratanix.Tests
{
    /// Runs iUpdateMain.Main() as the service does, on data folders, registry and a
    /// stand-in update server made for each test, and removes them afterwards.
    public abstract class ServiceTest : IDisposable
    {
        protected const string REGKEY = @"SOFTWARE\INCA Hellas\iUpdate";
        protected static readonly string IMessageDir = Path.Combine(iUpdateLib.RootDir, "imessage");
        /// <summary>
        /// Each test instance gets a new GUID folder, so served files and LocalPaths are not shared
        /// between tests.
        /// </summary>
        protected readonly string ServerDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        protected readonly string Url;
        protected readonly UpdateServer Server;

        protected ServiceTest()
        {
            // Clears anything left by an earlier run before the test sets up its own data.
            Clean();
            Directory.CreateDirectory(ServerDir);
            Directory.CreateDirectory(iUpdateLib.RootDir);
            // Port 0 lets the system pick a free port; the listener is stopped so that
            // UpdateServer can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Url = String.Format("http://127.0.0.1:{0}", port);
            Server = new UpdateServer(port, ServerDir);
            Server.Start();
        }

        public void Dispose()
        {
            Server.Stop();
            // This also removes every LocalPath that Register placed under ServerDir.
            Directory.Delete(ServerDir, true);
            Clean();
        }

        private static void Clean()
        {
            if (Directory.Exists(iUpdateLib.RootDir))
                Directory.Delete(iUpdateLib.RootDir, true);
            // Deletes the parent of REGKEY with every subkey; false makes a missing key no error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\INCA Hellas", false);
        }

        /// Registers programs in RootDir\iUpdate.xml; each is on the stand-in server,
        /// with a LocalPath of its own under ServerDir.
        protected iUpdateLib.RegClass[] Register(params string[] programs)
        {
            List<iUpdateLib.RegClass> list = new List<iUpdateLib.RegClass>();
            foreach (string p in programs)
            {
                iUpdateLib.RegClass r = new iUpdateLib.RegClass();
                r.Program = p;
                // Every program registers as 1.0, below the 2.0 the tests offer.
                r.Version = "1.0";
                r.Serial = "SN-" + p;
                r.Url = Url;
                r.Host = new Uri(Url).Authority;
                r.LocalPath = Path.Combine(ServerDir, "local-" + p);
                list.Add(r);
            }
            // Rewrites iUpdate.xml with this list alone, so a later call replaces earlier
            // registrations.
            using (StreamWriter sw = new StreamWriter(Path.Combine(iUpdateLib.RootDir, "iUpdate.xml")))
            {
                new XmlSerializer(typeof(List<iUpdateLib.RegClass>)).Serialize(sw, list);
            }
            return list.ToArray();
        }

        /// Writes the stand-in server's releases.ini and a served file of each name.
        protected void Offer(string releases, params string[] files)
        {
            File.WriteAllText(Path.Combine(ServerDir, "releases.ini"), releases);
            foreach (string f in files)
                File.WriteAllText(Path.Combine(ServerDir, f), "content of " + f);
        }

        /// FilesDir\new<hash>.xml or FilesDir\cmp<hash>.xml of the stand-in server.
        protected string ResultsFile(string prefix)
        {
            // The name ends in the hash of Url in upper-case hex, e.g. prefix new with hash 1A2B
            // gives FilesDir\new1A2B.xml.
            return String.Format(@"{0}\{1}{2:X}.xml", iUpdateLib.FilesDir, prefix, Url.GetHashCode());
        }

        protected static T Read<T>(string fname)
        {
            using (StreamReader sr = new StreamReader(fname))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
            }
        }

        protected static void SetSetting(string name, string value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(REGKEY))
            {
                k.SetValue(name, value);
            }
        }

        /// Runs the service's loop until done() holds or 30 seconds pass, then stops it
        /// as the service does; says whether done() held.
        protected static bool RunService(Func<bool> done)
        {
            iUpdateMain main = new iUpdateMain("iUpdateTest");
            Thread t = new Thread(new ThreadStart(main.Main));
            t.Start();
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            bool ok;
            // done() is checked every 100 ms; ok keeps its last result, so a timeout returns
            // false.
            while (!(ok = done()) && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
            }
            main.Abort = true;
            // The loop must stop within 10 seconds of Abort, or the test fails here.
            Assert.True(t.Join(10000), "the loop did not end after Abort");
            return ok;
        }
    }
}
