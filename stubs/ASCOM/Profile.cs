// Stand-in for the ASCOM Platform's Profile: the drivers' registered entries and their values, kept
// in a plain text file under the user's application-data folder, one value a line:
// device type, driver id, subkey, name and value, separated by tabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ASCOM.Utilities
{
    public class Profile : IDisposable
    {
        private static readonly string FileName = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ASCOM", "Profile.txt");

        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public Profile()
        {
            if (File.Exists(FileName))
            {
                foreach (string line in File.ReadAllLines(FileName))
                {
                    string[] fields = line.Split(new[] { '\t' }, 5);
                    if (fields.Length == 5)
                        values[string.Join("\t", fields, 0, 4)] = fields[4];
                }
            }
        }

        public string DeviceType { get; set; }

        /// <summary>
        /// Creates the driver's entry; its description is the entry's unnamed value.
        /// </summary>
        public void Register(string driverId, string descriptiveName)
        {
            WriteValue(driverId, "", descriptiveName);
        }

        /// <summary>
        /// Removes the driver's entry with all its values.
        /// </summary>
        public void Unregister(string driverId)
        {
            string prefix = DeviceType + "\t" + driverId + "\t";
            foreach (string key in values.Keys.Where(k => k.StartsWith(prefix)).ToList())
                values.Remove(key);
            Save();
        }

        public string GetValue(string driverId, string name)
        {
            return GetValue(driverId, name, "");
        }

        /// <summary>
        /// Returns the value, or "" when it was never written.
        /// </summary>
        public string GetValue(string driverId, string name, string subKey)
        {
            string value;
            return values.TryGetValue(Key(driverId, name, subKey), out value) ? value : "";
        }

        public void WriteValue(string driverId, string name, string value)
        {
            WriteValue(driverId, name, value, "");
        }

        public void WriteValue(string driverId, string name, string value, string subKey)
        {
            values[Key(driverId, name, subKey)] = value;
            Save();
        }

        public void Dispose()
        {
        }

        private string Key(string driverId, string name, string subKey)
        {
            return DeviceType + "\t" + driverId + "\t" + subKey + "\t" + name;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            File.WriteAllLines(FileName, values.Select(v => v.Key + "\t" + v.Value));
        }
    }
}
