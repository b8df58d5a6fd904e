/*
 * Shared helpers of the service: event-log writing that swallows its own failures, and folder
 * paths under the common application data folder. It also loads and saves the QueryResult list as
 * XML in QueryResults.xml. File access goes through GetFS, which retries while the file is held
 * elsewhere, so a short lock only delays a read or write. A caller that must read, change and
 * rewrite the list as one step opens it with keepOpen and keeps the exclusive lock in the returned
 * stream.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace com.bratanix
{
    public static class iUpdateLib
    {
        public class RegClass
        {
            public string Program;
            public string Version;
            public string Serial;
            public string Url;
            public string Host;
            public string LocalPath;
        }

        public static string ServiceName = "iUpdate";

        public static readonly string RootDir = String.Format(@"{0}\INCA Hellas",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        public static readonly string FilesDir = String.Format(@"{0}\Files", RootDir);
        public static readonly string DownloadDir = String.Format(@"{0}\Download", RootDir);

        private static readonly string QueryResultsFile = String.Format(@"{0}\QueryResults.xml", RootDir);

        /// <summary>
        /// Any exception from EventLog.WriteEntry is dropped, so logging can never break the
        /// caller.
        /// </summary>
        public static void MyLog(string source, string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(source, message, type);
            }
            catch { }
        }

        public static void MyLog(string message, EventLogEntryType type)
        {
            MyLog(ServiceName, message, type);
        }

        /// <summary>
        /// With no type given, the entry is logged as an error.
        /// </summary>
        public static void MyLog(string message)
        {
            MyLog(ServiceName, message, EventLogEntryType.Error);
        }

        public static List<QueryResult> GetListOfQueryResults()
        {
            FileStream fs = null;
            XmlSerializer xs = null;
            return GetListOfQueryResults(false, out fs, out xs);
        }

        /// Reads the saved query results; with keepOpen the file stays open and locked
        /// in fs, for the caller to rewrite and close.
        public static List<QueryResult> GetListOfQueryResults(bool keepOpen, out FileStream fs, out XmlSerializer xs)
        {
            List<QueryResult> lqr = null;
            xs = new XmlSerializer(typeof(List<QueryResult>));
            fs = null;
            try
            {
                Directory.CreateDirectory(RootDir);
                // OpenOrCreate makes an empty file on first use. FileShare.None keeps every other
                // opener out for as long as fs stays open, including past return when keepOpen
                // holds it.
                fs = GetFS(QueryResultsFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // An empty file, as on first run, is not deserialized and gives an empty list.
                if (fs.Length > 0)
                    lqr = (List<QueryResult>)xs.Deserialize(fs);
            }
            catch (Exception ex)
            {
                // A read or parse failure is logged and also gives an empty list. With keepOpen,
                // the stream is still handed back if it opened.
                MyLog(String.Format("Cannot read file {0}\r\nException: {1}", QueryResultsFile, ex.Message));
            }
            finally
            {
                if (fs != null && !keepOpen)
                {
                    fs.Close();
                    fs = null;
                }
            }
            return lqr != null ? lqr : new List<QueryResult>();
        }

        public static void SaveListOfQueryResults(List<QueryResult> lqr)
        {
            try
            {
                // Create replaces the whole file with the serialized list. A failure is only
                // logged, so the caller never learns of it.
                using (FileStream fs = GetFS(QueryResultsFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(List<QueryResult>)).Serialize(fs, lqr);
                }
            }
            catch (Exception ex)
            {
                MyLog(String.Format("Cannot save file {0}\r\nException: {1}", QueryResultsFile, ex.Message));
            }
        }

        public static FileStream GetFS(string name, FileMode mode, FileAccess access, FileShare share)
        {
            // Defaults are 10 tries 200 ms apart, so a held file gets 9 sleeps, about 1.8 s,
            // before the last IOException is rethrown.
            return GetFS(10, 200, name, mode, access, share);
        }

        /// Opens the file, trying again while another process holds it.
        public static FileStream GetFS(int tries, int delayMs, string name, FileMode mode, FileAccess access, FileShare share)
        {
            // i counts tries from 1. Each IOException before the tries-th sleeps delayMs and
            // retries, and the tries-th is rethrown; with tries of 1 or less the first one is.
            // Exceptions other than IOException pass straight through.
            for (int i = 1; ; i++)
            {
                try
                {
                    return new FileStream(name, mode, access, share);
                }
                catch (IOException)
                {
                    if (i >= tries)
                        throw;
                    Thread.Sleep(delayMs);
                }
            }
        }
    }
}
