using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TalmeZa.Model
{
    /// <summary>
    /// What the licence needs to know of this computer: its IDs, its data directory and the
    /// earliest date its clock may show.
    /// </summary>
    public class SystemInfo
    {
        private const string NOT_AVAILABLE = "N/A";
        private const string DATA_DIRECTORY_NAME = "JalromexREC";

        private string m_uniqueID;
        private string m_uniqueID2;

        public SystemInfo()
        {
            m_uniqueID = computeID(() => Environment.MachineName);
            m_uniqueID2 = computeID(readMachineGuid);
        }

        /// <summary>
        /// Computer ID for signature version 1, from the computer's name.
        /// </summary>
        public string UniqueID
        {
            get
            {
                return m_uniqueID;
            }
        }

        /// <summary>
        /// Computer ID for signature version 2, from the ID the system keeps for this computer.
        /// </summary>
        public string UniqueID2
        {
            get
            {
                return m_uniqueID2;
            }
        }

        /// <summary>
        /// The newest write time of the files in the data directory: the clock can't be earlier.
        /// </summary>
        public DateTime MinDate
        {
            get
            {
                string dir = getDataDirectory();
                if (!Directory.Exists(dir))
                {
                    return DateTime.MinValue;
                }
                return Directory.GetFiles(dir).Select(f => File.GetLastWriteTime(f)).DefaultIfEmpty(DateTime.MinValue).Max();
            }
        }

        public static string getDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DATA_DIRECTORY_NAME);
        }

        public static string computeHashForString(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return string.Concat(hash.Select(b => b.ToString("X2")));
            }
        }

        private static string computeID(Func<string> read)
        {
            try
            {
                string identity = read();
                if (string.IsNullOrWhiteSpace(identity))
                {
                    return NOT_AVAILABLE;
                }
                return computeHashForString(identity.Trim());
            }
            catch (Exception)
            {
                return NOT_AVAILABLE;
            }
        }

        private static string readMachineGuid()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                foreach (string file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(file))
                    {
                        return File.ReadAllText(file);
                    }
                }
                return null;
            }
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                return key == null ? null : key.GetValue("MachineGuid") as string;
            }
        }
    }
}
