using System;
using System.IO;
using System.Text;
using GarraRia.Core.Models;

namespace GarraRia.Core.Services
{
    /// <summary>This device's own settings (device.json in the data folder).</summary>
    public class DeviceSettingsStore
    {
        private readonly string _path;

        public DeviceSettingsStore(string path)
        {
            _path = Path.GetFullPath(path);
            IsFirstRun = !File.Exists(_path);
            Current = Load();
        }

        /// <summary>True when there was no file to load.</summary>
        public bool IsFirstRun { get; private set; }

        /// <summary>Never null; defaults when the file is missing or unreadable.</summary>
        public DeviceSettings Current { get; private set; }

        private DeviceSettings Load()
        {
            try
            {
                if (File.Exists(_path))
                    return Json.Deserialize<DeviceSettings>(File.ReadAllText(_path, Encoding.UTF8)) ?? new DeviceSettings();
            }
            catch (Exception) { }
            return new DeviceSettings();
        }

        /// <summary>Writes <see cref="Current"/>, after replacing it with <paramref name="settings"/> when given.
        /// The file is written beside and then swapped in, so a crash never leaves half a file.</summary>
        public void Save(DeviceSettings settings = null)
        {
            if (settings != null) Current = settings;
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(Current), new UTF8Encoding(false));
            if (File.Exists(_path))
                File.Replace(tmp, _path, null);
            else
                File.Move(tmp, _path);
        }
    }
}
