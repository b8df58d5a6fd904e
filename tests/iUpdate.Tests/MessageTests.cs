/*
 * Checks that queued messages are sent to the local UpdateServer and that unsendable ones stay
 * queued. Queue writes a folder under IMessageDir with a serialized cDATA and attachment files.
 * The server keeps each received message as a folder of .field files plus attachments, which
 * Received finds by userid. A sent message's folder is deleted, so the tests wait for that.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using Xunit;

namespace com.bratanix.Tests
{
    public class MessageTests : ServiceTest
    {
        /// Queues a message as a client does: a folder with ~imessage.xml and the attachments.
        private string Queue(string name, string progname, string message, params string[] attachments)
        {
            string dir = Path.Combine(IMessageDir, name);
            Directory.CreateDirectory(dir);
            cDATA data = new cDATA();
            data.progname = progname;
            // The userid is built from the folder name, e.g. name 1 gives user-1, which is the key
            // Received searches by.
            data.userid = "user-" + name;
            data.message = message;
            data.subject = "subject " + name;
            using (StreamWriter sw = new StreamWriter(Path.Combine(dir, "~imessage.xml")))
            {
                new XmlSerializer(typeof(cDATA)).Serialize(sw, data);
            }
            foreach (string a in attachments)
                File.WriteAllText(Path.Combine(dir, a), "attached " + a);
            return dir;
        }

        /// What the stand-in server stored of the message from user-NAME.
        private string Received(string name, string file)
        {
            // Returns the named file from the stored message whose userid.field equals user-NAME,
            // or null when there is no such message or file.
            foreach (string dir in Directory.GetDirectories(Path.Combine(ServerDir, "messages")))
            {
                if (File.ReadAllText(Path.Combine(dir, "userid.field")) == "user-" + name)
                {
                    string fname = Path.Combine(dir, file);
                    return File.Exists(fname) ? File.ReadAllText(fname) : null;
                }
            }
            return null;
        }

        [Fact]
        public void QueuedMessagesAreSent()
        {
            Register("prog1");
            string first = Queue("1", "prog1", "hello", "note.txt");
            // Queued under PROG1 though only prog1 is registered, yet still expected to be sent.
            string second = Queue("2", "PROG1", "again");

            Assert.True(RunService(delegate { return !Directory.Exists(first) && !Directory.Exists(second); }));

            Assert.Equal("hello", Received("1", "message.field"));
            Assert.Equal("prog1", Received("1", "progname.field"));
            Assert.Equal("user-1", Received("1", "userid.field"));
            Assert.Equal("subject 1", Received("1", "subject.field"));
            Assert.Equal("attached note.txt", Received("1", "note.txt"));
            Assert.Equal("again", Received("2", "message.field"));
            // The PCID kept under the registry key named for the server's host and port must equal
            // the pcid field sent with a message.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(String.Format(@"{0}\{1}", REGKEY, new Uri(Url).Authority)))
            {
                Assert.NotNull(k.GetValue("PCID"));
                Assert.Equal(k.GetValue("PCID"), Received("1", "pcid.field") ?? Received("2", "pcid.field"));
            }
        }

        [Fact]
        public void MessagesThatCannotBeSentStay()
        {
            Register("prog1");
            // Each of these differs from the sent message 5 in one way: the folder name abc
            // instead of digits, an unregistered program, or a null message.
            string notNumber = Queue("abc", "prog1", "hello");
            string unknown = Queue("3", "nobody", "hello");
            string notOk = Queue("4", "prog1", null);
            string sent = Queue("5", "prog1", "hello");

            Assert.True(RunService(delegate { return !Directory.Exists(sent); }));

            Assert.True(Directory.Exists(notNumber));
            Assert.True(Directory.Exists(unknown));
            Assert.True(Directory.Exists(notOk));
        }
    }
}
