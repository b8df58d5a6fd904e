/*
 * Runs a long-lived worker loop that does three jobs: it forwards queued user messages from a
 * shared data folder to each program's web server, it asks update servers for newer versions of
 * registered programs, and it drives BITS download jobs for the files those servers list. Timer
 * callbacks only set boolean flags. Main reads those flags on its own thread and pauses 200 ms
 * between passes, while server answers arrive on WebClient callback threads. QueryServer and
 * CheckBITSDownloads serialize on a monitor held on this instance, and the list of pending
 * WebClients has its own monitor. Progress for each program and version is kept in a shared
 * query-result list (Initial, Downloading, Downloaded) that is loaded and saved through
 * iUpdateLib. Each BITS job carries its serialized ResponseObject in its description, or in a
 * GUID-named file, so it can be finalized in a later pass.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security;
using System.Security.AccessControl;

namespace com.bratanix
{
    /// <summary>
    /// Keeps every timer, flag, registry cache and BITS handle for one service instance; construct
    /// it, call Main on a dedicated thread, and set Abort to stop it.
    /// </summary>
    public class iUpdateMain
    {
        /// <summary>
        /// Machine-wide application data folder, used as the base of messageDir.
        /// </summary>
        private static readonly
        string CommonApplicationDataFolder =
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Default server query period in milliseconds (24*60*60*1000 = 86,400,000); Init replaces
        /// it with the registry value "Polling period" when present.
        /// </summary>
        private const int DEF_POLL_QS = 24 * 60 * 60 * 1000;	// 1 day - Query Server

        /// <summary>
        /// Default BITS check period, 300,000 ms; Init replaces it with "BITS polling period" when
        /// present.
        /// </summary>
        private const int DEF_POLL_CHK = 5 * 60 * 1000;	//  5 min - Download Check

        /// <summary>
        /// Default message send period, 300,000 ms; Init replaces it with "SendInterval" when
        /// present.
        /// </summary>
        private const int DEF_POLL_MSG = 5 * 60 * 1000;	//  5 min - Messages

        /// <summary>
        /// Base key under HKLM; per-host subkeys below it hold the PCID values read and written by
        /// GetPCID, SavePCID and process_dir.
        /// </summary>
        private const string REGKEY = @"SOFTWARE\INCA Hellas\iUpdate";
        /// <summary>
        /// Appended to every BITS job display name. LoadJobs ignores jobs whose names do not end
        /// with it, so titles built in SaveResults must keep it; program "Foo", version "1.2" gives
        /// "Foo 1.2  (iUpdate)", with two spaces because the suffix begins with one.
        /// </summary>
        private const string SUFFIX = " (iUpdate)";

        // Below this line is for sending/receiving messages
        private string messageDir = String.Format(@"{0}\INCA Hellas\imessage", CommonApplicationDataFolder);
        /// <summary>
        /// Guard that makes iMessageMain return at once while an earlier pass has not finished.
        /// </summary>
        private bool intimer = false;

        /// <summary>
        /// Reloaded at the start of each message pass; it stays null when the registration file is
        /// missing or unreadable, and then get_web_server finds no host for any program.
        /// </summary>
        private iUpdateLib.RegClass[] registeredPrograms;

        /// <summary>
        /// Each numeric-named subfolder of messageDir holds one outgoing message; a folder is
        /// deleted only when process_dir reports success, otherwise it remains and is retried on a
        /// later pass.
        /// </summary>
        private void iMessageMain()
        {
            // Cleared first, so the next pass waits until OnMsgTimer sets the flag again, pollmsg
            // milliseconds later.
            CheckMessages = false;      //in case the query server option is disabled

            if (intimer)
                return;

            intimer = true;
            try
            {
                load_regclass();

                if (!Directory.Exists(messageDir))
                    Directory.CreateDirectory(messageDir);

                // Subfolders are processed one at a time, in the order Directory.GetDirectories
                // returns them.
                string[] dlist = Directory.GetDirectories(messageDir);
                for (int i = 0; i < dlist.Length; i++)
                {
                    if (process_dir(dlist[i]))
                    {
                        try
                        {
                            // The recursive delete removes the message XML together with its
                            // attachments; if it fails the error is ignored and the folder is sent
                            // again on a later pass.
                            Directory.Delete(dlist[i], true);
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                // Reset in finally so an exception cannot leave the guard set and block every
                // later pass.
                intimer = false;
            }
        }

        /// <summary>
        /// Sends one message folder as a multipart form and returns true only when the server's
        /// reply contains a standalone "OK" token; every earlier failure returns false and leaves
        /// the folder in place.
        /// </summary>
        private bool process_dir(string subdir)
        {
            try
            {
                // The folder name must parse as an Int32: "17" passes, while "abc" or
                // "99999999999" (overflow) makes the folder be skipped without being deleted.
                Convert.ToInt32(Path.GetFileName(subdir));
            }
            catch
            {
                return false;
            }

            // A folder without ~imessage.xml is treated as not ready and left untouched.
            string fname = String.Format(@"{0}\~imessage.xml", subdir);
            if (!File.Exists(fname))
                return false;

            cDATA xdata;

            try
            {
                // The inner catch handles malformed XML and the outer one handles failures to open
                // the file; both log the error and skip the folder.
                XmlSerializer serializer = new XmlSerializer(typeof(cDATA));
                using (StreamReader sr = new StreamReader(fname))
                {
                    try
                    {
                        xdata = (cDATA)serializer.Deserialize(sr);
                    }
                    catch (Exception ex)
                    {
                        iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                return false;
            }

            string account = null;
            // The host comes from a case-insensitive match of the message's program name against
            // the registration list.
            string address = get_web_server(xdata.progname);

            if (address == null)
            {
                iUpdateLib.MyLog("iMessage", String.Format("www_server not defined for {0}", xdata.progname), EventLogEntryType.Error);
                return false;
            }

            // Per-host key holding this machine's id. If the key exists but has no PCID value, "0"
            // is used; if the key is missing, account stays null and the server's reply may supply
            // one.
            string theKey = String.Format(@"SOFTWARE\INCA Hellas\iUpdate\{0}", address);
            RegistryKey hklm = Registry.LocalMachine;
            try
            {
                RegistryKey k = hklm.OpenSubKey(theKey);
                if (k != null)
                {
                    account = (string)k.GetValue("PCID", "0");
                    k.Close();
                }
            }
            catch (Exception ex)
            {
                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
            }

            // Field "f" is always sent as "1"; each optional field is left out when its value is
            // null rather than sent empty.
            NameValueCollection req_par = new NameValueCollection();
            req_par.Add("f", "1");

            if (account != null)
                req_par.Add("pcid", account);

            if (xdata.progname != null)
                req_par.Add("progname", xdata.progname);

            if (xdata.userid != null)
                req_par.Add("userid", xdata.userid);

            if (xdata.message != null)
                req_par.Add("message", xdata.message);

            if (xdata.subject != null)
                req_par.Add("subject", xdata.subject);

            // The message goes over plain HTTP to a fixed script path on the host found above.
            string url = String.Format("http://{0}/myweb/imessage.php", address);
            iFormSend fs = new iFormSend(url, req_par);

            // Every file in the folder except the message XML is attached. Field names use the
            // position in the GetFiles array, so numbers can skip: [a.txt, ~imessage.xml, b.log]
            // yields USRFILE0 and USRFILE2.
            string[] attachments = Directory.GetFiles(subdir);
            for (int i = 0; attachments != null && i < attachments.Length; i++)
            {
                string name = Path.GetFileName(attachments[i]);
                if (name != "." && name != ".." && name != "~imessage.xml")
                {
                    fs.AddFile(String.Format("USRFILE{0}", i), attachments[i]);
                }
            }

            // A null reply counts as a failed send, so the folder is kept.
            string resp = fs.ExecuteStr();
            if (resp == null)
                return false;

            // The reply is split into tokens on spaces and line breaks, and the tokens are then
            // searched for PCID and OK.
            string[] cat = resp.Split(new char[] { '\r', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A server-issued id is stored only when none was found in the registry; the first
            // "PCID=" token wins, so "PCID=1234" stores "1234".
            if (account == null)
            {
                for (int i = 0; i < cat.Length; i++)
                {
                    if (cat[i].StartsWith(@"PCID="))
                    {
                        try
                        {
                            // The key is opened writable and created when missing, so the id can
                            // be stored for a host that has never had one.
                            RegistryKey k = hklm.OpenSubKey(theKey, true);
                            if (k == null)
                                k = hklm.CreateSubKey(theKey);
                            if (k != null)
                            {
                                k.SetValue("PCID", cat[i].Substring(5));
                                k.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                        }
                        break;
                    }
                }
            }

            // Success needs an exact token "OK"; a token such as "OK." or "ok" does not count.
            bool ret_ok = false;
            for (int i = 0; i < cat.Length; i++)
            {
                if (cat[i] == "OK")
                {
                    ret_ok = true;
                    break;
                }
            }
            return ret_ok;
        }

        /// <summary>
        /// Deserializes an array of RegClass from the shared data folder into registeredPrograms
        /// for get_web_server; errors are logged and leave the field null.
        /// </summary>
        private void load_regclass()
        {
            // Cleared before loading so a failed load never leaves the list from an earlier pass
            // in place.
            registeredPrograms = null;

            string fname = String.Format(@"{0}\INCA Hellas\iUpdate.xml",
                                        Environment.GetFolderPath(
                                        Environment.SpecialFolder.CommonApplicationData));
            if (File.Exists(fname))
            {
                try
                {
                    XmlSerializer x = new XmlSerializer(typeof(iUpdateLib.RegClass[]));
                    using (StreamReader sr = new StreamReader(fname))
                    {
                        try
                        {
                            registeredPrograms = (iUpdateLib.RegClass[])x.Deserialize(sr);
                        }
                        catch (Exception ex)
                        {
                            iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Returns the Host of the first registered program whose name matches progname
        /// case-insensitively, or null when no list is loaded or nothing matches.
        /// </summary>
        private string get_web_server(string progname)
        {
            if (registeredPrograms == null)
                return null;

            // A null Program or progname makes ToLower throw; that exception is logged and null is
            // returned.
            try
            {
                for (int i = 0; i < registeredPrograms.Length; i++)
                {
                    if (registeredPrograms[i].Program.ToLower() == progname.ToLower())
                        return registeredPrograms[i].Host;
                }
            }
            catch (Exception ex)
            {
                iUpdateLib.MyLog("iMessage", ex.Message, EventLogEntryType.Error);
            }
            return null;
        }

        // End of iMessage; below this line downloads are managed

        private readonly string queryNowFile = String.Format(@"{0}\$$$1.TMP", iUpdateLib.FilesDir);
        /// <summary>
        /// Flag files dropped in FilesDir by a client: the first asks for an immediate query, the
        /// second for frequent queries over the next hour (see CheckForMessagesFromClient).
        /// </summary>
        private readonly string queryOftenFile = String.Format(@"{0}\$$$2.TMP", iUpdateLib.FilesDir);

        /// <summary>
        /// Stop request read by Main and by every long loop in this class; once set, each of them
        /// winds down at its next check.
        /// </summary>
        public bool Abort
        {
            get;
            set;
        }

        /// <summary>
        /// Each flag is set by its timer callback and cleared by the worker when it acts on it.
        /// QueryServerFlag starts true, so the first loop pass queries right away.
        /// </summary>
        public bool QueryServerFlag = true;
        public bool CheckMessages = true;
        public bool CheckDownloads = false;

        /// <summary>
        /// Periods in milliseconds, filled with the defaults and possibly replaced by Init before
        /// Main starts the timers.
        /// </summary>
        private int pollqs = DEF_POLL_QS;
        private int pollchk = DEF_POLL_CHK;
        private int pollmsg = DEF_POLL_MSG;
        private string ServiceName;

        /// <summary>
        /// QueryTimer is created in the constructor, so it exists before CheckForMessagesFromClient
        /// can reschedule it; the other timers are created in Main, and CheckMsgTimer only when the
        /// frequent-query flag file appears.
        /// </summary>
        private System.Threading.Timer QueryTimer;
        private System.Threading.Timer CheckTimer;
        private System.Threading.Timer MsgTimer;
        private System.Threading.Timer CheckMsgTimer;
        /// <summary>
        /// WebClients with a request still in flight; every access goes through a monitor on this
        /// list, because items are added on the worker thread and removed on callback threads.
        /// </summary>
        private List<WebClient> wcl = new List<WebClient>();

        /// <summary>
        /// BITS manager, created lazily in LoadJobs; CreateJob uses it, so LoadJobs has to run
        /// before any job is created.
        /// </summary>
        private IBackgroundCopyManager bcm;
        /// <summary>
        /// One serializer shared by ConnectJobToResponseObject and GetConnectedResponseObject, so
        /// both sides use the same XML form of a ResponseObject.
        /// </summary>
        private XmlSerializer ResponseObjectSerializer = new XmlSerializer(typeof(ResponseObject));
        /// <summary>
        /// delim1 splits PCID lines on '=' only; delim2 splits indexed lines on '[', ']' and '='.
        /// </summary>
        private char[] delim1 = "=".ToCharArray();
        private char[] delim2 = "[]=".ToCharArray();

        /// <summary>
        /// Stores the service name both here and in iUpdateLib. A Timer built from just a callback
        /// does not fire until Change is called, so querying waits until Main starts it.
        /// </summary>
        public iUpdateMain(string sname)
        {
            ServiceName = iUpdateLib.ServiceName = sname;
            Abort = false;
            QueryTimer = new System.Threading.Timer(new System.Threading.TimerCallback(OnQueryTimer));
            // Created once so the same delegate is attached to every WebClient made in
            // QueryServer.
            openReadCompletedHandler = new OpenReadCompletedEventHandler(wc_OpenReadCompleted);
        }

        /// RegisterMyself is used to register the Programs and the User in this machine
        /// for their updates.
        private void RegisterMyself()
        {
            // Reads the install location from the registry and falls back to a folder under
            // Program Files when no value is found; the key is closed in finally even when reading
            // fails.
            RegistryKey k = null;
            string _location = null;
            try
            {
                k = Registry.LocalMachine.OpenSubKey(REGKEY);
                if (k != null)
                {
                    _location = (string)k.GetValue("Location");
                }
            }
            catch { }
            finally
            {
                if (k != null)
                    k.Close();
            }

            if (_location == null)
            {
                _location = String.Format(@"{0}\INCA Hellas\INCA iUpdate",
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            }

            Process p = null;
            string temp = null;
            try
            {
                /* Create a temporary file to store the data to pass to iUpdate */
                temp = Path.GetTempFileName();
                // Writes an INI-style [Ftp] section with fixed host, SSL and serial values plus
                // LocalPath set to the install location; the external program reads this file.
                File.AppendAllText(temp, String.Format("[Ftp]\r\nHost=www.update-host.example\r\nSSL=0\r\nSN=ABC01234\r\nLocalPath={0}", _location));

                string exe = String.Format(@"{0}\iUpdate.exe", _location);
                // The version passed is the ProductVersion of the executable itself, and the
                // temporary path is quoted because it may contain spaces.
                string arguments = String.Format("add iupdate {0} \"{1}\"", FileVersionInfo.GetVersionInfo(exe).ProductVersion, temp);
                p = Process.Start(exe, arguments);
                p.WaitForExit();
                // p is cleared after a normal exit, so the finally block kills the process only
                // when an exception occurred after it started.
                p = null;
            }
            catch { }
            finally
            {
                if (p != null)
                    p.Kill();

                // The temporary file is deleted whether or not the external program ran.
                if (temp != null)
                    File.Delete(temp);
            }
        }

        /// <summary>
        /// Reads three period overrides, stored as strings of milliseconds, each in its own try so
        /// one bad value leaves the others in effect. A missing key or a non-string value such as a
        /// DWORD fails inside its try and keeps the default; "Polling period" = "3600000" gives
        /// hourly queries.
        /// </summary>
        private void Init()
        {
            RegistryKey k = null;
            try
            {
                k = Registry.LocalMachine.OpenSubKey(REGKEY);
            }
            catch { }

            object x;
            try
            {
                if ((x = k.GetValue("Polling period")) != null)
                    pollqs = Convert.ToInt32((string)x);
            }
            catch { }

            try
            {
                if ((x = k.GetValue("BITS polling period")) != null)
                    pollchk = Convert.ToInt32((string)x);
            }
            catch { }

            try
            {
                if ((x = k.GetValue("SendInterval")) != null)
                    pollmsg = Convert.ToInt32((string)x);
            }
            catch { }

            if (k != null)
                k.Close();
        }

        /// <summary>
        /// Init must run before the timers start so they use the configured periods, and
        /// RegisterMyself blocks until the external program exits. All three timers are due at 0,
        /// so every flag is set at once for the first pass.
        /// </summary>
        public void Main()
        {
            Init();

            RegisterMyself();

            CheckTimer = new System.Threading.Timer(new System.Threading.TimerCallback(OnCheckTimer));
            MsgTimer = new System.Threading.Timer(new System.Threading.TimerCallback(OnMsgTimer));

            QueryTimer.Change(0, pollqs);
            CheckTimer.Change(0, pollchk);
            MsgTimer.Change(0, pollmsg);

            // Each step has its own try/catch, so a failure in one step does not stop the others
            // or end the loop.
            while (!Abort)
            {
                if (CheckMessages)
                {
                    try
                    {
                        iMessageMain();
                    }
                    catch (Exception ex)
                    {
                        iUpdateLib.MyLog("iMessage", String.Format("Exception in iMessageMain(): {0}", ex.Message), EventLogEntryType.Error);
                    }
                }
                try
                {
                    CheckForMessagesFromClient();
                }
                catch (Exception ex)
                {
                    iUpdateLib.MyLog(String.Format("Exception in CheckForMessagesFromClient(): {0}", ex.Message));
                }
                // QueryServer sends its requests asynchronously, so this pass does not wait for
                // the answers.
                if (QueryServerFlag)
                {
                    try
                    {
                        QueryServer();
                    }
                    catch (Exception ex)
                    {
                        iUpdateLib.MyLog(String.Format("Exception in QueryServer(): {0}", ex.Message));
                    }
                }
                if (CheckDownloads)
                {
                    try
                    {
                        CheckBITSDownloads();
                    }
                    catch (Exception ex)
                    {
                        iUpdateLib.MyLog(String.Format("Exception in CheckBITSDownloads(): {0}", ex.Message));
                    }
                }
                // Pause between passes; flags set by timers are noticed within about 200 ms.
                Thread.Sleep(200);
            }

            // On shutdown, outstanding requests are cancelled. Each cancelled request's completion
            // handler removes its client from wcl, and that is what lets this loop advance.
            while (wcl.Count > 0 && wcl[0] != null)
                wcl[0].CancelAsync();
        }

        /// <summary>
        /// Polls the two flag files on every loop pass and deletes each one after acting on it, so
        /// each request is honored once.
        /// </summary>
        private void CheckForMessagesFromClient()
        {
            if (File.Exists(queryNowFile))
            {
                QueryServerFlag = true;
                File.Delete(queryNowFile);
            }

            if (File.Exists(queryOftenFile))
            {
                // Switches queries to every 600,000 ms (10 minutes) starting now; the one-shot
                // CheckMsgTimer restores pollqs after 3,600,000 ms (one hour). A fresh one-shot
                // timer is made each time the file appears.
                CheckMsgTimer = new System.Threading.Timer(new System.Threading.TimerCallback(OnCheckMsgTimer));
                QueryTimer.Change(0, 10 * 60 * 1000);
                CheckMsgTimer.Change(60 * 60 * 1000, Timeout.Infinite);
                File.Delete(queryOftenFile);
            }
        }

        // 5 Minute timer

        private void OnMsgTimer(object o)
        {
            // Sets the flag only; the message work itself runs on Main's thread.
            CheckMessages = true;
        }

        private void OnCheckMsgTimer(object o)
        {
            // Ends the frequent-query hour: querying resumes at the configured period and also
            // runs at once.
            QueryTimer.Change(0, pollqs);
        }

        // 1 day timer

        private void OnQueryTimer(object o)
        {
            // Sets the flag only; Main calls QueryServer on its own thread.
            QueryServerFlag = true;
        }

        // 5 Minute Timer
        private void OnCheckTimer(object o)
        {
            // Sets the flag only; Main runs the finalize-only BITS check.
            CheckDownloads = true;
        }

        /// <summary>
        /// Groups the registered programs by server url and sends one asynchronous GET per url,
        /// listing every program whose current version is not already being handled. Answers are
        /// processed in wc_OpenReadCompleted.
        /// </summary>
        private void QueryServer()
        {
            Dictionary<string, List<iUpdateLib.RegClass>> prog_url = null;
            // Tries the monitor in 200 ms slices so that Abort can end the wait; it is the same
            // monitor CheckBITSDownloads uses.
            do
            {
            } while (!Abort && !Monitor.TryEnter(this, 200));
            // Abort can end the wait before the monitor is taken; the method then returns without
            // calling Exit.
            if (!Monitor.IsEntered(this))
                return;

            // Cleared only after the monitor is held, so a timer tick during this run sets it
            // again for a later pass.
            QueryServerFlag = false;

            try
            {
                prog_url = LoadProgramRegistry();

                if (prog_url != null)
                {
                    foreach (KeyValuePair<string, List<iUpdateLib.RegClass>> pair in prog_url)
                    {
                        if (Abort)
                            break;

                        StringBuilder payload = new StringBuilder(pair.Key);
                        payload.Append(String.Format("/myweb/iupdate.php?f=qrymaxver&pcid={0}", GetPCID(pair.Key)));

                        List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults();
                        int request_cnt = 0;
                        List<iUpdateLib.RegClass> asked = new List<iUpdateLib.RegClass>();
                        foreach (iUpdateLib.RegClass item in pair.Value)
                        {
                            bool request_send = false;
                            // A program is skipped when a query result with the same program and
                            // version is in any state other than Initial, that is, it is already
                            // downloading or downloaded.
                            foreach (QueryResult qr in lqr)
                            {
                                if (qr.State != QueryState.Initial &&
                                    qr.Program == item.Program &&
                                    qr.Version == item.Version)
                                {
                                    request_send = true;
                                    break;
                                }
                            }
                            if (!request_send)
                            {
                                request_cnt++;
                                asked.Add(item);    // the answer's indexes are those of the programs asked
                                payload.AppendFormat("&prog[]={0}&version[]={1}&serial[]={2}",
                                    item.Program, item.Version, item.Serial);
                            }
                        }

                        // No request is sent when every program for this url is already being
                        // handled.
                        if (request_cnt > 0)
                        {
                            WebClient wc = new WebClient();
                            Monitor.Enter(wcl);
                            try
                            {
                                wcl.Add(wc);
                            }
                            finally
                            {
                                Monitor.Exit(wcl);
                            }

                            wc.Proxy = null;    // avoid using an invalid proxy
                            wc.OpenReadCompleted += this.openReadCompletedHandler;
                            // The state object carries the url, the list of programs asked and the
                            // client, so the handler can map answer indexes back to programs and
                            // remove the client from wcl.
                            wc.OpenReadAsync(
                                new Uri(payload.ToString()),
                                new StateData(pair.Key, asked, wc)
                            );
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                iUpdateLib.MyLog(String.Format("Exception in QueryServer:\r\n{0}", ex.Message));
            }
            // Every exception above is caught, so the monitor is always released here.
            Monitor.Exit(this);
        }

        /// <summary>
        /// Reads a List&lt;RegClass&gt; from iUpdate.xml in RootDir and groups it by Url, keeping
        /// file order within each group. Returns null when the folder is missing, the list is
        /// empty, or reading fails.
        /// </summary>
        private Dictionary<string, List<iUpdateLib.RegClass>> LoadProgramRegistry()
        {
            string wdir = iUpdateLib.RootDir;

            string file = String.Format(@"{0}\iUpdate.xml", wdir);

            XmlTextReader rdr = null;
            List<iUpdateLib.RegClass> programs = null;
            List<iUpdateLib.RegClass> urlPrograms = null;
            XmlSerializer s = new XmlSerializer(typeof(List<iUpdateLib.RegClass>));
            Dictionary<string, List<iUpdateLib.RegClass>> prog_url = null;
            try
            {
                if (!Directory.Exists(wdir))
                {
                    iUpdateLib.MyLog(String.Format("Directory {0} does not exist", wdir));
                    return prog_url;
                }

                rdr = new XmlTextReader(file);
                // When CanDeserialize is false, programs stays null; the Count access below then
                // throws and is reported through the catch as a file that cannot be deserialized.
                if (s.CanDeserialize(rdr))
                    programs = (List<iUpdateLib.RegClass>)s.Deserialize(rdr);

                if (programs.Count <= 0)
                {
                    iUpdateLib.MyLog("No registered programs", EventLogEntryType.Warning);
                    return null;
                }
                prog_url = new Dictionary<string, List<iUpdateLib.RegClass>>();
                for (int i = 0; !Abort && i < programs.Count; i++)
                {
                    string url = programs[i].Url;
                    if (!prog_url.ContainsKey(url))
                    {
                        urlPrograms = new List<iUpdateLib.RegClass>();
                        urlPrograms.Add(programs[i]);
                        prog_url.Add(url, urlPrograms);
                    }
                    else
                    {
                        prog_url[url].Add(programs[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                iUpdateLib.MyLog(String.Format("Cannot deserialize file {0}\nException: {1}", file, ex.Message));
                if (prog_url != null)
                {
                    prog_url.Clear();
                    prog_url = null;
                }
            }
            finally
            {
                if (rdr != null)
                {
                    rdr.Close();
                    // After each read, Everyone is granted modify rights on the registration file.
                    PermitEveryone(file);
                }
            }
            return prog_url;
        }

        private string GetPCID(string url)
        {
            RegistryKey k = null;
            string pcid = null;
            try
            {
                k = Registry.LocalMachine.CreateSubKey(
                        String.Format(@"{0}\{1}", REGKEY, new Uri(url).DnsSafeHost));

                pcid = (string)k.GetValue("PCID");
            }
            catch { }
            finally
            {
                if (k != null)
                    k.Close();
            }
            return pcid;
        }

        /// <summary>
        /// Stores pcid under the same per-host key GetPCID reads; failures are ignored, so a lost
        /// id is simply requested again later.
        /// </summary>
        private void SavePCID(string url, string pcid)
        {
            RegistryKey k = null;
            try
            {
                k = Registry.LocalMachine.CreateSubKey(
                        String.Format(@"{0}\{1}", REGKEY, new Uri(url).DnsSafeHost));
                k.SetValue("PCID", pcid);
            }
            catch { }
            finally
            {
                if (k != null)
                    k.Close();
            }
        }

        private OpenReadCompletedEventHandler openReadCompletedHandler;
        /// <summary>
        /// Runs on a callback thread. It parses the answer, drops unneeded items, records pending
        /// versions and saves results, in that order; each step is skipped once Abort is set or the
        /// dictionary is null or empty. The finally block removes the client from wcl in every
        /// case.
        /// </summary>
        void wc_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            StreamReader rdr = null;
            StateData sd = (StateData)e.UserState;
            try
            {
                // When the request failed, reading e.Result throws; the catch then logs the url,
                // and nothing is parsed.
                if (!e.Cancelled)
                {
                    rdr = new StreamReader(e.Result);
                    string res = rdr.ReadToEnd().Trim();
                    Dictionary<int, ResponseObject> dict = null;
                    if (!Abort)
                        dict = ParseResults(sd.url, res);

                    // Clearing runs before PackageInstallationPending so that responses left with
                    // nothing to do are not recorded as pending versions.
                    if (!Abort && dict != null && dict.Count > 0)
                        ClearInvalidOrUnneededItems(dict, sd.reg);

                    if (!Abort && dict != null && dict.Count > 0)
                        PackageInstallationPending(dict);

                    if (!Abort && dict != null && dict.Count > 0)
                        SaveResults(sd.url, dict);
                }
            }
            catch (Exception ex)
            {
                iUpdateLib.MyLog(String.Format("Cannot read response from url {0}\r\nException: {1}", sd.url, ex.Message));
            }
            finally
            {
                if (rdr != null)
                    rdr.Close();

                Monitor.Enter(wcl);
                try
                {
                    wcl.Remove(sd.wc);
                }
                finally
                {
                    Monitor.Exit(wcl);
                }
            }
        }

        /// <summary>
        /// Merges the answer into the stored query-result list, matching on program name only. A
        /// different version replaces the stored one and resets it to Initial, and an unknown
        /// program is added as Initial. Stored Foo 1.0 Downloaded plus an answer of Foo 1.1 gives
        /// Foo 1.1 Initial.
        /// </summary>
        private void PackageInstallationPending(Dictionary<int, ResponseObject> d)
        {
            FileStream fs = null;
            XmlSerializer xs = null;
            List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults(true, out fs, out xs);
            bool prog_ver_stamp_exists, do_update = false;

            try
            {
                // A null stream means the list could not be opened for writing, so nothing is
                // merged.
                if (fs != null)
                {
                    foreach (KeyValuePair<int, ResponseObject> kvp in d)
                    {
                        ResponseObject r = kvp.Value;
                        prog_ver_stamp_exists = false;
                        foreach (QueryResult q in lqr)
                        {
                            if (r.Program == q.Program)
                            {
                                if (r.Version != q.Version)
                                {
                                    q.Version = r.Version;
                                    q.State = QueryState.Initial;
                                    prog_ver_stamp_exists = do_update = true;
                                    break;
                                }
                                else
                                {
                                    prog_ver_stamp_exists = true;
                                    break;
                                }
                            }
                        }

                        if (!prog_ver_stamp_exists)
                        {
                            QueryResult n = new QueryResult();
                            n.BaseUrl = r.BaseUrl;
                            n.Program = r.Program;
                            n.Version = r.Version;
                            n.State = QueryState.Initial;
                            lqr.Add(n);
                            do_update = true;
                        }
                    }

                    if (do_update)
                    {
                        // The stream is truncated before writing, so a shorter list leaves no tail
                        // of the old XML.
                        fs.SetLength(0);
                        xs.Serialize(fs, lqr);
                    }
                }
            }
            catch { }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Expands the destination's placeholders and creates the folder when needed, granting
        /// Everyone modify rights. Returns null when creation fails, and the caller then keeps the
        /// unexpanded Dest.
        /// </summary>
        private string ParseAndCreateDestination(string dest, iUpdateLib.RegClass reg)
        {
            string d = DoParsing(dest, reg);

            if (!Directory.Exists(d))
            {
                try
                {
                    Directory.CreateDirectory(d);
                    PermitEveryone(d);
                }
                catch
                {
                    d = null;
                }
            }

            return d;
        }

        /// <summary>
        /// Replaces %TEMP with DownloadDir, %WIN32 with the system folder and %PROG with the
        /// program's LocalPath, in that order and case-sensitively. An empty or blank dest yields
        /// DownloadDir; "%PROG\bin" with LocalPath "C:\App" yields "C:\App\bin".
        /// </summary>
        private string DoParsing(string dest, iUpdateLib.RegClass reg)
        {
            string d = null;
            if (dest == null || dest.Trim() == String.Empty)
            {
                d = iUpdateLib.DownloadDir;
            }
            else
            {
                d = dest.Replace("%TEMP", iUpdateLib.DownloadDir);
                d = d.Replace("%WIN32", Environment.GetFolderPath(Environment.SpecialFolder.System));
                d = d.Replace("%PROG", reg.LocalPath);
            }
            return d;
        }

        /// This is very important to have in mind :
        /// Let's say that the Server tells us to Update a file but the file has to updated from another
        /// program. So we need to check if the file really needs updating or it will be done by another
        /// Program, hence unnecessary.
        /// *) You can also remove invalid links
        private void ClearInvalidOrUnneededItems(Dictionary<int, ResponseObject> d,
                                                 List<iUpdateLib.RegClass> reg)
        {
            // Each dictionary key is used as a position in reg, the list of programs asked for
            // this url, so keys are expected to lie within that list.
            List<int> rm_list = new List<int>();
            string dest = null;

            foreach (KeyValuePair<int, ResponseObject> kvp in d)
            {
                ResponseObject r = kvp.Value;
                // Walks backward so RemoveAt never shifts entries that are still to be visited.
                for (int i = r.Data.Count - 1; i >= 0; i--)
                {
                    if (r.Data[i].Url == null || (r.Data[i].Url.Trim() == String.Empty))
                    {
                        r.Data.RemoveAt(i);
                    }
                    else
                    {
                        dest = null;
                        if (!String.IsNullOrEmpty(r.Data[i].Dest))
                        {
                            dest = ParseAndCreateDestination(r.Data[i].Dest, reg[kvp.Key]);
                        }
                        if (dest != null)
                        {
                            r.Data[i].Dest = dest;
                        }

                        if (dest != null)
                        {
                            string fn = String.Format(@"{0}\{1}", dest, r.Data[i].LocalName);
                            // A file is dropped when a local copy already exists at dest\LocalName
                            // and was last written at or after the server's UTC date, since it is
                            // treated as current.
                            if (File.Exists(fn) && (File.GetLastWriteTimeUtc(fn) >= r.Data[i].Date))
                            {
                                r.Data.RemoveAt(i);
                            }
                        }
                    }
                }

                // Exec paths get the same placeholders expanded, and their folders are created
                // ahead of time. A null slot left by CheckExecIndex becomes DownloadDir.
                for (int i = r.Exec.Count - 1; i >= 0; i--)
                {
                    dest = DoParsing(r.Exec[i], reg[kvp.Key]);
                    if (dest != null)
                    {
                        r.Exec[i] = dest;
                    }
                    string directory = Path.GetDirectoryName(r.Exec[i]);
                    if (!String.IsNullOrEmpty(directory))
                    {
                        try
                        {
                            Directory.CreateDirectory(directory);
                            PermitEveryone(directory);
                        }
                        catch { }
                    }
                }

                /* Remove invalid links:
                 * entries without a program name, or licensed entries
                 * with no files left to download
                 */
                if (String.IsNullOrEmpty(kvp.Value.Program)
                 || ((r.Data.Count == 0) && !String.IsNullOrEmpty(r.License)))
                {
                    rm_list.Add(kvp.Key);
                }
            }

            // Removal happens after the loop, because removing from a dictionary while enumerating
            // it throws.
            foreach (int item in rm_list)
            {
                d.Remove(item);
            }
        }

        /// <summary>
        /// Writes the responses that have no license to new&lt;hash&gt;.xml in FilesDir. Licensed
        /// responses that are not yet Downloaded go to BITS, keyed by job title, and a later
        /// duplicate title replaces an earlier one. A url whose hash code is 0x1A2B writes
        /// new1A2B.xml.
        /// </summary>
        private void SaveResults(string p, Dictionary<int, ResponseObject> d)
        {
            string fname = null;
            string dir = iUpdateLib.FilesDir;

            FileStream fs = null;
            List<ResponseObject> lro = null;
            Dictionary<string, ResponseObject> forBITS = null;
            List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults();
            try
            {
                if (Abort)
                    return;

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    PermitEveryone(dir);
                }
                fname = String.Format(@"{0}\new{1:X}.xml", dir, p.GetHashCode());
                // The file is opened with FileShare.None, so other readers wait until the new list
                // has been written.
                fs = iUpdateLib.GetFS(fname, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

                fs.SetLength(0);

                lro = new List<ResponseObject>();

                foreach (KeyValuePair<int, ResponseObject> kvp in d)
                {
                    if (String.IsNullOrEmpty(kvp.Value.License))
                    {
                        lro.Add(kvp.Value);
                    }
                    else
                    {
                        QueryState qs = kvp.Value.GetState(lqr);
                        if (qs != QueryState.Downloaded)
                        {
                            if (forBITS == null)
                            {
                                forBITS = new Dictionary<string, ResponseObject>();
                            }
                            string title = String.Format("{0} {1} {2}",
                                kvp.Value.Program, kvp.Value.Version, SUFFIX);
                            if (!forBITS.ContainsKey(title))
                            {
                                forBITS.Add(title, kvp.Value);
                            }
                            else
                            {
                                forBITS[title] = kvp.Value;
                            }
                        }
                    }
                }

                // The list is written even when it is empty, so the file always reflects the
                // latest answer for this url.
                XmlSerializer xml = new XmlSerializer(lro.GetType());
                xml.Serialize(fs, lro);
                fs.Close();
                fs = null;  // Don't need to close it again

                PermitEveryone(fname);
                // Called on the callback thread; CheckBITSDownloads first waits for the instance
                // monitor, so it never runs alongside QueryServer or another BITS check.
                if (!Abort && forBITS != null)
                {
                    CheckBITSDownloads(forBITS);
                }
            }
            catch
            {
                iUpdateLib.MyLog(String.Format("Could not save file {0}", fname));
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    PermitEveryone(fname);
                }
            }
        }

        /// <summary>
        /// One shared rule granting Everyone modify rights, built on first use.
        /// </summary>
        private static FileSystemAccessRule EveryoneRule = null;

        /// <summary>
        /// Files get the rule added to their existing ACL, while directories use SetAccessRule,
        /// which replaces any existing allow rule for Everyone. A path that is neither a file nor a
        /// folder is ignored, and all errors are swallowed.
        /// </summary>
        private static void PermitEveryone(string file_or_dir)
        {
            try
            {
                if (EveryoneRule == null)
                {
                    EveryoneRule = new FileSystemAccessRule(
                        "Everyone",
                        FileSystemRights.Modify,
                        AccessControlType.Allow);
                }

                if (File.Exists(file_or_dir))
                {
                    FileSecurity fs = File.GetAccessControl(file_or_dir);
                    fs.AddAccessRule(EveryoneRule);
                    File.SetAccessControl(file_or_dir, fs);
                }
                else if (Directory.Exists(file_or_dir))
                {
                    DirectoryInfo dif = new DirectoryInfo(file_or_dir);
                    DirectorySecurity ds = dif.GetAccessControl();
                    ds.SetAccessRule(EveryoneRule);
                    dif.SetAccessControl(ds);
                }
            }
            catch { }
        }

        /// <summary>
        /// Appends ro to the list in cmp&lt;hash&gt;.xml under dir. An unreadable or empty file
        /// starts a new list, and the stream is truncated before the full list is written back.
        /// </summary>
        private void AddToCompleted(string p, string dir, ResponseObject ro)
        {
            string fname = String.Format(@"{0}\cmp{1:X}.xml", dir, p.GetHashCode());
            FileStream fs = null;
            List<ResponseObject> completed = null;
            try
            {
                fs = iUpdateLib.GetFS(3, 500, fname, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                XmlSerializer xs = new XmlSerializer(typeof(List<ResponseObject>));
                try
                {
                    completed = (List<ResponseObject>)xs.Deserialize(fs);
                }
                catch { }
                if (completed == null)
                    completed = new List<ResponseObject>();
                completed.Add(ro);
                fs.SetLength(0);
                xs.Serialize(fs, completed);
            }
            catch { }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    PermitEveryone(fname);
                }
            }
        }

        /// <summary>
        /// Turns the text answer into response objects keyed by answer index. Each line is matched
        /// case-insensitively against the prefixes; the first token is the index, a numeric second
        /// token selects a file or exec slot, and the text after it is the value. A non-numeric
        /// second token is itself the value.
        /// </summary>
        private Dictionary<int, ResponseObject> ParseResults(string url, string result)
        {
            StringReader sr = null;
            string s = null;
            string message = null;
            string parm1 = null;
            string parm2 = null;
            string[] cat = null;
            Dictionary<int, ResponseObject> catalog = null;
            List<int> idx_w_error = null;
            try
            {
                // The order of these prefixes is fixed by the switch cases and by the index ranges
                // checked below (3–6 for file data, 7 for exec), and PCID must stay last because
                // catc identifies it.
                string[] catv = new string[]
		{
		 "PROG[",
		 "OK[",
		 "LICENSE[",
		 "URL[",
		 "FILE[",
		 "DEST[",
		 "DATE[",
		 "EXEC[",
		 "ERRORSTR[",
         "PCID"
		};
                int catc = catv.Length - 1;
                // The last element "PCID" has no square brackets; its value follows
                // the equals sign and is stored for the server of this url.
                sr = new StringReader(result);
                // For each line only the first matching prefix is used, because every path through
                // the inner loop ends in break.
                while (!Abort && ((s = sr.ReadLine()) != null))
                {
                    s = s.Trim();
                    if (s == String.Empty)
                        continue;

                    for (int i = 0; i <= catc; i++)
                    {
                        if (s.StartsWith(catv[i], StringComparison.InvariantCultureIgnoreCase))
                        {
                            int aidx = -1;
                            int idx = -1;
                            // For a PCID line, "PCID=abc" leaves "=abc", which splits to ["abc"]
                            // once empty entries are removed.
                            cat = s.Substring(catv[i].Length).Split(i == catc ? delim1 : delim2,
                                                                 3,
                                                                 StringSplitOptions.RemoveEmptyEntries);
                            if (cat.Length >= 1)
                            {
                                parm1 = cat[0].Trim();
                                if (i == catc)
                                {
                                    SavePCID(url, parm1);
                                }
                                else
                                {
                                    // TryParse writes 0 when it fails, so a non-numeric index is
                                    // treated as index 0.
                                    Int32.TryParse(parm1, out idx);
                                }
                            }
                            else
                            {
                                parm1 = String.Empty;
                            }

                            if (cat.Length >= 2)
                            {
                                parm2 = cat[1].Trim();
                                if (!Int32.TryParse(parm2, out aidx))
                                    aidx = -1;  // single index form: the value is parm2
                            }
                            else
                            {
                                parm2 = String.Empty;
                            }

                            if (cat.Length >= 3)
                            {
                                message = cat[2].Trim();
                            }
                            else
                            {
                                message = String.Empty;
                            }

                            // PCID lines, lines with no tokens and negative indexes stop here
                            // without creating an entry.
                            if (idx < 0) // Sanity check
                                break;

                            if (catalog == null)
                                catalog = new Dictionary<int, ResponseObject>();

                            if (!catalog.ContainsKey(idx))
                            {
                                ResponseObject ro_new = new ResponseObject();
                                Uri x = new Uri(url);
                                ro_new.BaseUrl = String.Format("{0}://{1}", x.Scheme, x.Authority);
                                catalog.Add(idx, ro_new);
                            }

                            // A line with an index but no value still creates the entry, but sets
                            // nothing on it.
                            if (cat.Length < 2)
                                break;

                            ResponseObject ro = catalog[idx];
                            // URL, FILE, DEST and DATE grow Data, and EXEC grows Exec, so that
                            // slot aidx, or slot 0 in the single-index form, exists before it is
                            // assigned.
                            if (i >= 3 && i <= 6)   // Index checks
                            {
                                CheckIndex(ro, aidx >= 0 ? aidx : 0);
                            }
                            else if (i == 7) // Exec Index check for EXEC
                            {
                                CheckExecIndex(ro, aidx >= 0 ? aidx : 0);
                            }

                            switch (i)
                            {
                                case 0:     // PROG
                                    ro.Program = parm2;
                                    break;
                                case 1:     // OK
                                    ro.Version = parm2;
                                    break;
                                case 2:     // LICENSE
                                    ro.License = parm2;
                                    break;
                                case 3:     // URL
                                    if (aidx >= 0)
                                    {
                                        ro.Data[aidx].Url = message;
                                    }
                                    else
                                    {
                                        ro.Data[0].Url = parm2;
                                    }
                                    break;
                                case 4:     // FILE
                                    if (aidx >= 0)
                                    {
                                        ro.Data[aidx].LocalName = message;
                                        ro.Data[aidx].InitialIdx = aidx;
                                    }
                                    else
                                    {
                                        ro.Data[0].LocalName = parm2;
                                        ro.Data[0].InitialIdx = 0;
                                    }
                                    break;
                                case 5:     // DEST
                                    if (aidx >= 0)
                                    {
                                        ro.Data[aidx].Dest = message;
                                    }
                                    else
                                    {
                                        ro.Data[0].Dest = parm2;
                                    }
                                    break;
                                case 6:     // DATE
                                    if (aidx >= 0)
                                    {
                                        DateTime d;
                                        try
                                        {
                                            // The date is 14 UTC digits: four for the year, then
                                            // two each for month, day, hour, minute and second. A
                                            // short or malformed value falls back to the current
                                            // time.
                                            d = new DateTime(Int32.Parse(message.Substring(0, 4)),
                                                                        Int32.Parse(message.Substring(4, 2)),
                                                                        Int32.Parse(message.Substring(6, 2)),
                                                                        Int32.Parse(message.Substring(8, 2)),
                                                                        Int32.Parse(message.Substring(10, 2)),
                                                                        Int32.Parse(message.Substring(12, 2)),
                                                                        DateTimeKind.Utc
                                                                        );
                                        }
                                        catch
                                        {
                                            d = DateTime.UtcNow;    // Set it now on error
                                        }
                                        ro.Data[aidx].Date = d;
                                    }
                                    else
                                    {
                                        // The single-index form carries no date digits to read, so
                                        // the current time is used.
                                        ro.Data[0].Date = DateTime.UtcNow;
                                    }
                                    break;
                                case 7:     // EXEC
                                    if (aidx >= 0)
                                    {
                                        ro.Exec[aidx] = message;
                                    }
                                    else
                                    {
                                        ro.Exec[0] = parm2;
                                    }
                                    break;
                                case 8:     // ERRORSTR
                                    if (!String.IsNullOrEmpty(parm2))
                                    {
                                        iUpdateLib.MyLog(String.Format("Error from url {0}\r\n{1}", url, parm2));
                                        if (idx_w_error == null)
                                        {
                                            idx_w_error = new List<int>();
                                        }
                                        // Indexes with an error text are collected here and
                                        // removed only after all lines are read, so later lines
                                        // for the same index cannot bring the entry back.
                                        idx_w_error.Add(idx);
                                    }
                                    break;
                            }
                            ro.LastUpdate = DateTime.UtcNow;
                            catalog[idx] = ro;
                            break;
                        }
                    }
                }

                if (!Abort)
                {
                    if ((catalog != null) && (idx_w_error != null))
                    {
                        // Removing in reverse order is harmless here; duplicate indexes in the
                        // list are just removed again with no effect.
                        for (int i = idx_w_error.Count - 1; i >= 0; i--)
                        {
                            catalog.Remove(idx_w_error[i]);
                        }
                    }
                    // The full answer is logged on every parse that runs to the end without Abort.
                    iUpdateLib.MyLog(String.Format("Response from url {0}\r\n{1}", url, result), EventLogEntryType.Information);
                }
            }
            catch
            {
                iUpdateLib.MyLog(String.Format("Error parsing response from url {0}\r\n{1}", url, result));
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
            return catalog;
        }

        /// <summary>
        /// Pads Exec with nulls until idx is a valid position: a count of 1 and idx 3 add three
        /// nulls.
        /// </summary>
        void CheckExecIndex(ResponseObject ro, int idx)
        {
            while (ro.Exec.Count <= idx)
            {
                ro.Exec.Add(null);
            }
        }

        /// <summary>
        /// Pads Data with empty ResponseFileData objects until idx is valid, so the parser can
        /// assign to ro.Data[idx] directly.
        /// </summary>
        void CheckIndex(ResponseObject ro, int idx)
        {
            while (ro.Data.Count <= idx)
            {
                ro.Data.Add(new ResponseFileData());
            }
        }

        /* CheckBITSDownload is reponsible to
         * (a) check if BITS download is complete
         * (b) start a BITS download
         */
        private void CheckBITSDownloads()
        {
            // Null means there are no new responses, so the inner method only finalizes finished
            // jobs.
            CheckBITSDownloads(null);
        }

        /// <summary>
        /// Takes the same instance monitor as QueryServer, in 200 ms slices so that Abort can end
        /// the wait, and clears CheckDownloads only once the monitor is held.
        /// </summary>
        private void CheckBITSDownloads(Dictionary<string, ResponseObject> forBITS)
        {
            do
            {
            } while (!Abort && !Monitor.TryEnter(this, 200));
            if (!Monitor.IsEntered(this))
                return;
            CheckDownloads = false;
            try
            {
                CheckBITSDownloads_Inner(forBITS);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Loads the existing jobs, then either finalizes transferred jobs (when forBITS is null)
        /// or reconciles each requested title with its job: it creates missing jobs, rebuilds jobs
        /// whose file lists differ, and finalizes finished ones.
        /// </summary>
        private void CheckBITSDownloads_Inner(Dictionary<string, ResponseObject> forBITS)
        {
            IBackgroundCopyJob job = null; // temporary
            Dictionary<string, MyJobObject> BITSJobs = new Dictionary<string, MyJobObject>();
            List<QueryResult> lqr = iUpdateLib.GetListOfQueryResults();
            string TempDir = iUpdateLib.DownloadDir;

            if (!Directory.Exists(TempDir))
            {
                Directory.CreateDirectory(TempDir);
            }

            // LoadJobs must run first, because it creates bcm, which CreateJob needs, and fills
            // BITSJobs with this service's live jobs keyed by display name.
            LoadJobs(BITSJobs, lqr);
            if (this.Abort)
                return;

            if (forBITS == null)
            {
                foreach (KeyValuePair<string, MyJobObject> kvp in BITSJobs)
                {
                    MyJobObject mjob = kvp.Value;
                    if (mjob.transferred)
                    {
                        // The ResponseObject stored with the job tells FinalizeJob which query
                        // result to mark Downloaded.
                        ResponseObject ro = GetConnectedResponseObject(mjob.j);
                        FinalizeJob(mjob, lqr, ro);
                    }
                }
                iUpdateLib.SaveListOfQueryResults(lqr);
                return;
            }
            else
            {
                foreach (KeyValuePair<string, ResponseObject> inskvp in forBITS)
                {
                    bool badBITSJob = true;
                    bool instIsProcessing = false;
                    bool isRequired = false;
                    if (Abort)
                        break;

                    // For a title with no job, a query result with the same base url, program and
                    // version in state Downloaded means nothing is needed; in every other case a
                    // job is created.
                    if (!BITSJobs.ContainsKey(inskvp.Key))   // doesn't exist
                    {
                        isRequired = true;

                        //
                        // determine whether or not to ask the server if file is downloaded
                        //
                        foreach (QueryResult q in lqr)
                        {
                            if (    inskvp.Value.BaseUrl == q.BaseUrl
                                &&  inskvp.Value.Program == q.Program
                                &&  inskvp.Value.Version == q.Version)
                            {
                                instIsProcessing = true;
                                if (q.State == QueryState.Downloaded)
                                {
                                    isRequired = false;
                                }
                                else
                                {
                                    isRequired = true;
                                }
                                break;
                            }
                            else if (instIsProcessing)
                            {
                                break;
                            }
                        }
                        if (!isRequired)
                        {
                            continue;
                        }

                        CreateJob(out job, inskvp, lqr);

                        if (job != null)
                        {
                            BITSJobs.Add(inskvp.Key, new MyJobObject(job));
                            // A new job is marked suspended so that the check further down skips
                            // it in this pass; AddFiles has already resumed it in BITS.
                            BITSJobs[inskvp.Key].suspended = true;
                            AddFiles(job, TempDir, inskvp, lqr);
                        }
                        else
                        {
                            continue;   // no job to check below
                        }
                    }
                    else if (BITSJobs[inskvp.Key].transferred) // downloaded
                    {
                        badBITSJob = true;
                    }
                    else if (!BITSJobs[inskvp.Key].suspended) // active job
                    {
                        // For a running job, its file list is compared with the response's Data
                        // urls; a different count or any unknown remote name marks it for
                        // rebuilding.
                        BITSJobs[inskvp.Key].Enumerate();  // enumerate the files in the current job
                        if (!Abort)
                        {
                            if (BITSJobs[inskvp.Key].files.Count != inskvp.Value.Data.Count)
                                badBITSJob = false;

                            if (badBITSJob)
                            {
                                foreach (IBackgroundCopyFile file in BITSJobs[inskvp.Key].files)
                                {
                                    bool found = false;

                                    string fileName = null;
                                    file.GetRemoteName(out fileName);

                                    for (int i = 0; i < inskvp.Value.Data.Count; i++)
                                    {
                                        if (this.Abort)
                                            break;

                                        if (inskvp.Value.Data[i].Url == fileName)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (!found)
                                    {
                                        badBITSJob = false;
                                    }
                                }
                            }
                        }

                        if (Abort)
                            break;

                        // Also requires that at least one of the job's remote names appears among
                        // the Data urls.
                        if (badBITSJob)
                        {
                            bool file_found = false;
                            string filename_outer = null;
                            for (int j = 0; j < BITSJobs[inskvp.Key].files.Count; j++)
                            {
                                foreach (ResponseFileData fileData in inskvp.Value.Data)
                                {
                                    BITSJobs[inskvp.Key].files[j].GetRemoteName(out filename_outer);
                                    if (fileData.Url == filename_outer)
                                    {
                                        if (this.Abort)
                                            break;
                                        file_found = true;
                                        break;
                                    }
                                }
                                if ((Abort) || (file_found))
                                    break;
                            } // end of for
                            if (!file_found)
                            {
                                badBITSJob = false;
                            }
                        }
                    }

                    // Only running or transferred jobs go further; an existing suspended job is
                    // left as it is.
                    if (	(!BITSJobs[inskvp.Key].suspended) 
                        || (BITSJobs[inskvp.Key].transferred))
                    {
                        if (Abort)
                            break;

                        if (!badBITSJob)
                        {
                            // The mismatched job is cancelled, its state reset to Initial, and a
                            // fresh job built from the current response.
                            CancelEx(BITSJobs[inskvp.Key].j);
                            inskvp.Value.SetState(lqr, QueryState.Initial);
                            BITSJobs.Remove(inskvp.Key);
                            job = null;
                            CreateJob(out job, inskvp, lqr);

                            if (job != null)
                            {
                                BITSJobs.Add(inskvp.Key, new MyJobObject(job));
                                BITSJobs[inskvp.Key].suspended = true;
                                AddFiles(job, TempDir, inskvp, lqr);
                            }
                        }
                        else if (BITSJobs[inskvp.Key].transferred)
                        {
                            FinalizeJob(BITSJobs[inskvp.Key], lqr, inskvp.Value);
                        }

                        // Saved after each title, so progress already made survives an abort later
                        // in the loop.
                        iUpdateLib.SaveListOfQueryResults(lqr);

                    }
                }
            }
        }

        /// <summary>
        /// Completing the job makes BITS hand the downloaded files over under their local names.
        /// The response is then marked Downloaded and appended to the completed list for its base
        /// url.
        /// </summary>
        private void FinalizeJob(MyJobObject jo, List<QueryResult> lqr, ResponseObject ro)
        {
            try
            {
                CompleteEx(jo.j);
                ro.SetState(lqr, QueryState.Downloaded);
                AddToCompleted(ro.BaseUrl, iUpdateLib.FilesDir, ro);
            }
            catch
            {
                // Maybe the target directory write is denied.
                // In this case, the job will be initialized again.
                CancelEx(jo.j);
                ro.SetState(lqr, QueryState.Initial);
            }
        }

        /// <summary>
        /// Enumerates the current user's BITS jobs and keeps those whose names end with SUFFIX and
        /// are not cancelled. Failed jobs are cancelled, their description logged and their query
        /// state reset to Initial, and the others are recorded with their suspended and transferred
        /// flags.
        /// </summary>
        private void LoadJobs(Dictionary<string, MyJobObject> jobs, List<QueryResult> lqr)
        {
            bool foundExpired = false;
            if (this.bcm == null)
            {
                this.bcm = (IBackgroundCopyManager)new BackgroundCopyManager();
            }

            uint fetched = 0;
            uint enumCount = 0;
            IEnumBackgroundCopyJobs enumJobs = null;

            this.bcm.EnumJobs(0, out enumJobs);
            enumJobs.GetCount(out enumCount);

            for (uint i = 0; !Abort && i < enumCount; i++)
            {
                fetched = 0;
                IBackgroundCopyJob job = null;

                enumJobs.Next(1, out job, out fetched);
                if ((fetched == 1) && (job != null))
                {
                    string jobName = null;

                    job.GetDisplayName(out jobName);
                    if (jobName.EndsWith(SUFFIX))
                    {
                        BG_JOB_STATE jobState;
                        job.GetState(out jobState);

                        if (jobState != BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                        {
                            if (	(jobState == BG_JOB_STATE.BG_JOB_STATE_ERROR)
                                ||	(jobState == BG_JOB_STATE.BG_JOB_STATE_TRANSIENT_ERROR))
                            {
                                IBackgroundCopyError err = null;
                                string description = null;
                                job.GetError(out err);
                                err.GetErrorDescription(
                                    (uint)System.Threading.Thread.CurrentThread.CurrentUICulture.LCID,
                                    out description);

                                try
                                {
                                    ResponseObject ro = GetConnectedResponseObject(job);

                                    foreach (QueryResult item in lqr)
                                    {
                                        // foundExpired is set when SetState reports a change,
                                        // which triggers a single save of the list once the
                                        // enumeration ends.
                                        if (ro.SetState(lqr, QueryState.Initial))
                                        {
                                            foundExpired = true;
                                            break;
                                        }
                                    }
                                }
                                catch { }

                                CancelEx(job);
                                iUpdateLib.MyLog(String.Format("BITS error description: {0}", description));
                            }
                            else
                            {
                                if (!jobs.ContainsKey(jobName))
                                {
                                    jobs.Add(jobName, new MyJobObject(job));
                                }
                                jobs[jobName].suspended = (jobState == BG_JOB_STATE.BG_JOB_STATE_SUSPENDED);
                                jobs[jobName].transferred = (jobState == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED);
                            }
                        } // if (jobState != BG_JOB_STATE.BG_JOB_STATE_CANCELLED)
                    } // if (jobName.EndsWith(SUFFIX))
                } // if ((fetched == 1) && (job != null))
            } // for
            if (foundExpired)
            {
                iUpdateLib.SaveListOfQueryResults(lqr);
            }
        }


        /// <summary>
        /// Stores the serialized response in the job description. If SetDescription rejects it, for
        /// instance because it is too long, the description is emptied and the XML goes to
        /// FilesDir\&lt;guid&gt;.xml instead. Returns false when neither works.
        /// </summary>
        private bool ConnectJobToResponseObject(IBackgroundCopyJob job, Guid guid, ResponseObject responseObject)
        {
            try
            {
                StringWriter xwriter = null;
                try
                {
                    xwriter = new StringWriter();
                    ResponseObjectSerializer.Serialize(xwriter, responseObject);
                    xwriter.Flush();
                    job.SetDescription(xwriter.ToString());
                    return true;
                }
                finally
                {
                    if (xwriter != null)
                    {
                        xwriter.Close();
                    }
                }
            }
            catch
            {
                try
                {
                    job.SetDescription(String.Empty);

                    StreamWriter xwriter = null;
                    bool flag = false;
                    string fname = String.Format(@"{0}\{1}.xml", iUpdateLib.FilesDir, guid);
                    try
                    {
                        xwriter = new StreamWriter(fname);
                        ResponseObjectSerializer.Serialize(xwriter, responseObject);
                    }
                    catch
                    {
                        flag = true;
                    }
                    finally
                    {
                        if (xwriter != null)
                        {
                            xwriter.Close();
                            // A partly written fallback file is deleted, so
                            // GetConnectedResponseObject never reads half an object.
                            if (flag)
                                File.Delete(fname);
                        }
                    }
                    return !flag;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Reverses ConnectJobToResponseObject: an empty description means the response is read
        /// from the GUID-named file, otherwise from the description. Returns null when either read
        /// fails.
        /// </summary>
        private ResponseObject GetConnectedResponseObject(IBackgroundCopyJob job)
        {
            ResponseObject ro = null;
            string s = null;
            job.GetDescription(out s);
            if (String.IsNullOrEmpty(s))
            {
                StreamReader xreader = null;
                Guid guid = Guid.Empty;
                job.GetId(out guid);
                string fname = String.Format(@"{0}\{1}.xml", iUpdateLib.FilesDir, guid);
                try
                {
                    xreader = new StreamReader(fname);
                    ro = (ResponseObject)ResponseObjectSerializer.Deserialize(xreader);
                }
                catch
                {
                    ro = null;
                }
                finally
                {
                    if (xreader != null)
                        xreader.Close();
                }
                return ro;
            }
            StringReader sr = null;
            try
            {
                sr = new StringReader(s);
                ro = (ResponseObject)ResponseObjectSerializer.Deserialize(sr);
            }
            catch
            {
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
            return ro;
        }

        /// <summary>
        /// Returns Guid.Empty for a null job, so CancelEx and CompleteEx can always build a file
        /// name.
        /// </summary>
        private Guid GetId(IBackgroundCopyJob job)
        {
            Guid g = Guid.Empty;
            if (job != null)
                job.GetId(out g);
            return g;
        }

        /// <summary>
        /// Cancels the job and deletes its fallback file, so no stale response file outlives its
        /// job.
        /// </summary>
        private void CancelEx(IBackgroundCopyJob job)
        {
            if (job != null)
            {
                string fname = String.Format(@"{0}\{1}.xml", iUpdateLib.FilesDir, GetId(job));
                job.Cancel();
                if (File.Exists(fname))
                    File.Delete(fname);
            }
        }

        /// <summary>
        /// Same as CancelEx, but completes the job, which keeps the downloaded files.
        /// </summary>
        private void CompleteEx(IBackgroundCopyJob job)
        {
            if (job != null)
            {
                string fname = String.Format(@"{0}\{1}.xml", iUpdateLib.FilesDir, GetId(job));
                job.Complete();
                if (File.Exists(fname))
                    File.Delete(fname);
            }
        }

        /// <summary>
        /// The job's display name is the title, which ends with SUFFIX, so LoadJobs finds it later.
        /// If the response cannot be attached, the job is cancelled, job becomes null and the state
        /// is set to Initial; either way the state is saved.
        /// </summary>
        private void CreateJob(out IBackgroundCopyJob job, KeyValuePair<string, ResponseObject> kvp, List<QueryResult> lqr)
        {
            Guid pGuid = Guid.Empty;
            job = null;
            bcm.CreateJob(kvp.Key, BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out pGuid, out job);
            if ((pGuid == Guid.Empty) || (job == null))
            {
                iUpdateLib.MyLog(String.Format("Job creation failed '{0}'", kvp.Key));
                return;
            }
            QueryState qs;
            if (ConnectJobToResponseObject(job, pGuid, kvp.Value))
            {
                qs = QueryState.Downloading;
            }
            else
            {
                CancelEx(job);
                job = null;
                qs = QueryState.Initial;
            }
            kvp.Value.SetState(lqr, qs);
            iUpdateLib.SaveListOfQueryResults(lqr);
        }

        /// <summary>
        /// Adds each Data url to the job, targeting DownloadDir\"Program
        /// Version"\&lt;InitialIdx&gt;.tmp; "Foo", "2.0" and InitialIdx 1 give "...\Foo 2.0\1.tmp".
        /// Resuming starts the download and marks it Downloading. Abort, zero files or any AddFile
        /// failure cancel the job and reset it to Initial.
        /// </summary>
        private bool AddFiles(IBackgroundCopyJob job, string dir, KeyValuePair<string, ResponseObject> kvp, List<QueryResult> lqr)
        {
            if (job == null)
                return false;

            int fileCount = 0;
            bool fail = false;
            string programDir = null;

            ResponseObject ro = kvp.Value;
            programDir = String.Format(@"{0}\{1}", dir, (ro.Program + " " + ro.Version).Trim());
            if (!Directory.Exists(programDir))
            {
                Directory.CreateDirectory(programDir);
                PermitEveryone(programDir);
            }

            for (int i = 0; !Abort && i < ro.Data.Count; i++)
            {
                try
                {
                    // The target name comes from InitialIdx, not from the server's FILE name, so
                    // each file's slot number decides where BITS writes it.
                    job.AddFile(ro.Data[i].Url, String.Format(@"{0}\{1}.tmp", programDir, ro.Data[i].InitialIdx));
                    fileCount++;
                }
                catch
                {
                    fail = true;
                    break;
                }
            }

            bool retval;

            if (Abort || (fileCount == 0) || fail)
            {
                CancelEx(job);
                kvp.Value.SetState(lqr, QueryState.Initial);
                retval = false;
            }
            else
            {
                job.Resume();
                kvp.Value.SetState(lqr, QueryState.Downloading);
                retval = true;
            }

            iUpdateLib.SaveListOfQueryResults(lqr);

            return retval;
        }

    }
}
