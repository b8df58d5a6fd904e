// Stand-in for Windows' Background Intelligent Transfer Service (BITS) and its COM API,
// which Mono lacks: only the members that the service calls. Jobs live as long as the
// process; Resume() downloads a job's files over HTTP on a background thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace com.bratanix
{
    /// <summary>
    /// Unlike the BG_JOB_STATE of BITS, this enum lacks the queued, connecting and acknowledged
    /// states, and its members have different numeric values, so only the names match the real API.
    /// </summary>
    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_TRANSFERRING,
        BG_JOB_STATE_SUSPENDED,
        BG_JOB_STATE_ERROR,
        BG_JOB_STATE_TRANSIENT_ERROR,
        BG_JOB_STATE_TRANSFERRED,
        BG_JOB_STATE_CANCELLED
    }

    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD
    }

    public interface IBackgroundCopyManager
    {
        void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob);
        void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum);
    }

    public interface IEnumBackgroundCopyJobs
    {
        void Next(uint celt, out IBackgroundCopyJob rgelt, out uint pceltFetched);
        void GetCount(out uint puCount);
    }

    public interface IEnumBackgroundCopyFiles
    {
        void Next(uint celt, out IBackgroundCopyFile rgelt, out uint pceltFetched);
        void GetCount(out uint puCount);
    }

    public interface IBackgroundCopyFile
    {
        void GetRemoteName(out string pVal);
    }

    public interface IBackgroundCopyError
    {
        void GetErrorDescription(uint LanguageId, out string pErrorDescription);
    }

    public interface IBackgroundCopyJob
    {
        void AddFile(string RemoteUrl, string LocalName);
        void EnumFiles(out IEnumBackgroundCopyFiles pEnum);
        void Resume();
        void Cancel();
        void Complete();
        void GetId(out Guid pVal);
        void GetState(out BG_JOB_STATE pVal);
        void GetError(out IBackgroundCopyError ppError);
        void GetDisplayName(out string pVal);
        void SetDescription(string Val);
        void GetDescription(out string pVal);
    }

    public class BackgroundCopyManager : IBackgroundCopyManager
    {
        private static readonly List<IBackgroundCopyJob> Jobs = new List<IBackgroundCopyJob>();

        public void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob)
        {
            BackgroundCopyJob job = new BackgroundCopyJob(DisplayName);
            lock (Jobs)
            {
                Jobs.Add(job);
            }
            job.GetId(out pJobId);
            ppJob = job;
        }

        /// <summary>
        /// dwFlags is ignored and every job of the process is listed. BITS lists only the caller's
        /// jobs unless the all-users flag is set.
        /// </summary>
        public void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum)
        {
            lock (Jobs)
            {
                ppEnum = new JobEnum(new List<IBackgroundCopyJob>(Jobs));
            }
        }

        internal static void Remove(IBackgroundCopyJob job)
        {
            lock (Jobs)
            {
                Jobs.Remove(job);
            }
        }
    }

    internal class BackgroundCopyEnum<T>
    {
        private readonly List<T> items;
        private int next = 0;

        public BackgroundCopyEnum(List<T> items)
        {
            this.items = items;
        }

        public void Next(uint celt, out T rgelt, out uint pceltFetched)
        {
            rgelt = default(T);
            pceltFetched = 0;
            if (celt > 0 && next < items.Count)
            {
                rgelt = items[next++];
                pceltFetched = 1;
            }
        }

        public void GetCount(out uint puCount)
        {
            puCount = (uint)items.Count;
        }
    }

    internal class JobEnum : BackgroundCopyEnum<IBackgroundCopyJob>, IEnumBackgroundCopyJobs
    {
        public JobEnum(List<IBackgroundCopyJob> jobs) : base(jobs)
        {
        }
    }

    internal class FileEnum : BackgroundCopyEnum<IBackgroundCopyFile>, IEnumBackgroundCopyFiles
    {
        public FileEnum(List<IBackgroundCopyFile> files) : base(files)
        {
        }
    }

    internal class BackgroundCopyFile : IBackgroundCopyFile
    {
        public string RemoteName;
        public string LocalName;

        public string PartName
        {
            get { return String.Format("{0}.part", LocalName); }
        }

        public void GetRemoteName(out string pVal)
        {
            pVal = RemoteName;
        }
    }

    internal class BackgroundCopyJob : IBackgroundCopyJob, IBackgroundCopyError
    {
        private readonly Guid id = Guid.NewGuid();
        private readonly string displayName;
        private readonly List<IBackgroundCopyFile> files = new List<IBackgroundCopyFile>();
        private string description = String.Empty;
        private string error = String.Empty;
        private BG_JOB_STATE state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;

        public BackgroundCopyJob(string displayName)
        {
            this.displayName = displayName;
        }

        public void AddFile(string RemoteUrl, string LocalName)
        {
            BackgroundCopyFile file = new BackgroundCopyFile();
            file.RemoteName = RemoteUrl;
            file.LocalName = LocalName;
            files.Add(file);
        }

        public void EnumFiles(out IEnumBackgroundCopyFiles pEnum)
        {
            pEnum = new FileEnum(new List<IBackgroundCopyFile>(files));
        }

        /// <summary>
        /// A job with no files still moves to transferred here, where BITS refuses to resume an
        /// empty job.
        /// </summary>
        public void Resume()
        {
            lock (this)
            {
                if (state != BG_JOB_STATE.BG_JOB_STATE_SUSPENDED)
                    return;
                state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
            }
            Thread t = new Thread(new ThreadStart(Transfer));
            t.IsBackground = true;
            t.Start();
        }

        private void Transfer()
        {
            BG_JOB_STATE result = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Proxy = null;
                    foreach (BackgroundCopyFile file in files)
                    {
                        wc.DownloadFile(file.RemoteName, file.PartName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure ends the job in the error state. BITS would retry transient
                // failures in the transient error state, which this stub never sets.
                error = ex.Message;
                result = BG_JOB_STATE.BG_JOB_STATE_ERROR;
            }
            lock (this)
            {
                if (state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)
                    state = result;
            }
        }

        public void Complete()
        {
            foreach (BackgroundCopyFile file in files)
            {
                if (File.Exists(file.LocalName))
                    File.Delete(file.LocalName);
                File.Move(file.PartName, file.LocalName);
            }
            BackgroundCopyManager.Remove(this);
        }

        public void Cancel()
        {
            lock (this)
            {
                state = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
            }
            foreach (BackgroundCopyFile file in files)
            {
                if (File.Exists(file.PartName))
                    File.Delete(file.PartName);
            }
            BackgroundCopyManager.Remove(this);
        }

        public void GetId(out Guid pVal)
        {
            pVal = id;
        }

        public void GetState(out BG_JOB_STATE pVal)
        {
            pVal = state;
        }

        /// <summary>
        /// Always hands back the job itself, with an empty description before any failure. BITS
        /// fails this call when no error information exists.
        /// </summary>
        public void GetError(out IBackgroundCopyError ppError)
        {
            ppError = this;
        }

        public void GetErrorDescription(uint LanguageId, out string pErrorDescription)
        {
            pErrorDescription = error;
        }

        public void GetDisplayName(out string pVal)
        {
            pVal = displayName;
        }

        public void SetDescription(string Val)
        {
            description = Val;
        }

        public void GetDescription(out string pVal)
        {
            pVal = description;
        }
    }
}
