/*
 * Hosts the service. OnStart builds an iUpdateMain under the service name and runs its Main on a
 * new thread. OnStop raises Abort and waits for that thread to return.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace com.bratanix
{
    /// The Windows service: runs iUpdateMain.Main() on a thread from start to stop.
    public class iUpdateService : ServiceBase
    {
        private iUpdateMain main;
        private Thread thread;

        public iUpdateService()
        {
            ServiceName = "iUpdate";
        }

        protected override void OnStart(string[] args)
        {
            main = new iUpdateMain(ServiceName);
            thread = new Thread(new ThreadStart(main.Main));
            thread.Start();
        }

        protected override void OnStop()
        {
            main.Abort = true;
            // Join has no timeout, so stopping blocks until Main notices Abort and returns.
            thread.Join();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new iUpdateService());
        }
    }
}
