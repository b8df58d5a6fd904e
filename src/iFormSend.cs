/*
 * Takes form fields at construction and file paths through AddFile. ExecuteStr then builds one
 * multipart body from them, posts it without a proxy and blocks until the answer arrives. Any
 * failure on the way, from reading a file to a non-success status, is logged under the iMessage
 * event source.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace com.bratanix
{
    /// Posts form fields and files to a url as multipart/form-data.
    public class iFormSend
    {
        private string url;
        private NameValueCollection fields;
        /// <summary>
        /// Pairs of form field name and local path, in the order they were added. The files are
        /// read only when ExecuteStr runs.
        /// </summary>
        private List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();

        public iFormSend(string url, NameValueCollection fields)
        {
            this.url = url;
            this.fields = fields;
        }

        public void AddFile(string field, string path)
        {
            files.Add(new KeyValuePair<string, string>(field, path));
        }

        /// Returns the answer's text, or null when the post fails.
        public string ExecuteStr()
        {
            try
            {
                HttpClientHandler handler = new HttpClientHandler();
                // With UseProxy false the post goes straight to the host, whatever the system
                // proxy setting is.
                handler.UseProxy = false;
                using (HttpClient client = new HttpClient(handler))
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                {
                    foreach (string key in fields.AllKeys)
                    {
                        content.Add(new StringContent(fields[key]), String.Format("\"{0}\"", key));
                    }
                    foreach (KeyValuePair<string, string> file in files)
                    {
                        // The whole file is read into memory, and the part's file name is the
                        // path's last segment, so C:\data\log.txt goes as log.txt. A missing file
                        // throws and ends in the catch below.
                        content.Add(new ByteArrayContent(File.ReadAllBytes(file.Value)),
                            String.Format("\"{0}\"", file.Key), Path.GetFileName(file.Value));
                    }
                    // Result blocks this thread until the response arrives. A failure there comes
                    // wrapped in an AggregateException, and that wrapper's Message is what gets
                    // logged.
                    HttpResponseMessage resp = client.PostAsync(url, content).Result;
                    // Turns a non-success status code into an exception, so it is logged and gives
                    // null just like a network failure.
                    resp.EnsureSuccessStatusCode();
                    return resp.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                iUpdateLib.MyLog("iMessage", String.Format("Cannot post to {0}\r\nException: {1}", url, ex.Message), EventLogEntryType.Error);
                return null;
            }
        }
    }
}
