using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GarraRia.Core
{
    /// <summary>The built-in data files shipped beside the program, in defaults\&lt;folder&gt;\*.json.</summary>
    public static class DefaultFiles
    {
        public static string Folder(string name) { return Path.Combine(AppContext.BaseDirectory, "defaults", name); }

        /// <summary>Every file of the folder read as a T. A file that can't be read adds "file: why" to <paramref name="errors"/>.</summary>
        public static IEnumerable<T> Load<T>(string folder, List<string> errors = null)
        {
            var all = new List<T>();
            string path = Folder(folder);
            if (!Directory.Exists(path)) return all;
            foreach (var file in Directory.GetFiles(path, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                string name = "defaults\\" + folder + "\\" + Path.GetFileName(file);
                try
                {
                    T item = Json.Deserialize<T>(File.ReadAllText(file, Encoding.UTF8));
                    if (item == null) { if (errors != null) errors.Add(name + ": Empty file"); continue; }
                    all.Add(item);
                }
                catch (Exception ex) { if (errors != null) errors.Add(name + ": " + ex.Message); }
            }
            return all;
        }
    }
}
