// Stand-in for Windows' device query (WMI), which Mono's System.Management does not run: it answers from
// this machine's USB serial devices, one object for each link in /dev/serial/by-id, whatever the query.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string scope, string query)
        {
        }

        [DllImport("libc")]
        static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        public IEnumerable<ManagementObject> Get()
        {
            const string folder = "/dev/serial/by-id";
            if (!Directory.Exists(folder))
                yield break;
            foreach (string link in Directory.GetFileSystemEntries(folder))
            {
                byte[] buffer = new byte[4096];
                int length = (int)readlink(link, buffer, (IntPtr)buffer.Length);
                if (length <= 0)
                    continue;
                string port = Path.GetFullPath(Path.Combine(folder, Encoding.UTF8.GetString(buffer, 0, length)));
                string name = Path.GetFileName(link);
                yield return new ManagementObject(name, name + " (" + port + ")");
            }
        }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public ManagementObject(string name, string caption)
        {
            properties["Description"] = name;
            properties["DeviceID"] = name;
            properties["Caption"] = caption;
        }

        /// <summary>
        /// An unknown property throws KeyNotFoundException in this stub, where System.Management
        /// throws ManagementException.
        /// </summary>
        public object this[string property] => properties[property];
    }
}
