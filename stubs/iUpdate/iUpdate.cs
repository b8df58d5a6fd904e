// Stand-in for the iUpdate client program that RegisterMyself() runs, which can't be had
// here. It does the one command that the service calls:
//     iUpdate.exe add PROGRAM VERSION INI
// which puts PROGRAM into RootDir\iUpdate.xml (replacing an entry of the same program)
// with the Host, SSL, SN and LocalPath of the ini's [Ftp] section.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace com.bratanix
{
    public static class iUpdateClient
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4 || args[0] != "add")
            {
                Console.Error.WriteLine("usage: iUpdate.exe add PROGRAM VERSION INI");
                return 1;
            }

            Dictionary<string, string> ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(args[3]))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    ini[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            iUpdateLib.RegClass reg = new iUpdateLib.RegClass();
            reg.Program = args[1];
            reg.Version = args[2];
            ini.TryGetValue("Host", out reg.Host);
            ini.TryGetValue("SN", out reg.Serial);
            ini.TryGetValue("LocalPath", out reg.LocalPath);
            string ssl = null;
            ini.TryGetValue("SSL", out ssl);
            reg.Url = String.Format("{0}://{1}", ssl == "1" ? "https" : "http", reg.Host);

            string fname = String.Format(@"{0}\iUpdate.xml", iUpdateLib.RootDir);
            XmlSerializer xs = new XmlSerializer(typeof(List<iUpdateLib.RegClass>));
            List<iUpdateLib.RegClass> list = new List<iUpdateLib.RegClass>();
            if (File.Exists(fname))
            {
                using (StreamReader sr = new StreamReader(fname))
                {
                    list = (List<iUpdateLib.RegClass>)xs.Deserialize(sr);
                }
            }
            list.RemoveAll(delegate(iUpdateLib.RegClass r)
            {
                return String.Equals(r.Program, reg.Program, StringComparison.OrdinalIgnoreCase);
            });
            list.Add(reg);

            Directory.CreateDirectory(iUpdateLib.RootDir);
            using (StreamWriter sw = new StreamWriter(fname))
            {
                xs.Serialize(sw, list);
            }
            return 0;
        }
    }
}
