using System.IO;
using System.Text;
using Microsoft.Win32;

namespace NSDK
{
    public class FileUtilities
    {
        public static readonly FileUtilities I = new FileUtilities();

        public void Write2BinaryFile(byte[] bytes, string path)
        {
            File.WriteAllBytes(path, bytes ?? new byte[0]);
        }

        public string ReadFile(string path)
        {
            return File.ReadAllText(path);
        }

        public void String2File(string path, string text)
        {
            File.WriteAllText(path, text ?? "", Encoding.UTF8);
        }
    }

    /// <summary>
    /// String values under a registry root; writing null removes the value. Reads and writes come
    /// from the UI and the worker threads at once and are made one at a time: under Mono two open
    /// handles of one key share one entry, and disposing one empties the other.
    /// </summary>
    public class Registry
    {
        public static readonly Registry I = new Registry();
        private readonly object keyLock = new object();

        public void Write(RegistryKey root, string keyPath, string valueName, string value)
        {
            lock (keyLock)
            using (var key = root.CreateSubKey(keyPath))
            {
                if (value != null) key.SetValue(valueName, value);
                else key.DeleteValue(valueName, false);
            }
        }

        public string Read(RegistryKey root, string keyPath, string valueName, string defaultValue)
        {
            lock (keyLock)
            using (var key = root.OpenSubKey(keyPath))
            {
                var v = key == null ? null : key.GetValue(valueName);
                return v == null ? defaultValue : v.ToString();
            }
        }
    }
}
