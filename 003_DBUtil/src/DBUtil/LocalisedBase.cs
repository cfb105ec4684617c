using System.Collections.Generic;
using System.IO;

namespace DBUtil
{
    /// <summary>
    /// One localised text of the texts file.
    /// </summary>
    public class LocalisationIndexEntry
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// Serves localised texts by id and prefix from the file LocalisationType.txt beside this
    /// assembly, one "prefix id=text" line each (e.g. "RV14680=Year"). The file is read on first
    /// use, and an unknown id reads as prefix and id, so callers always get visible text.
    /// </summary>
    public abstract class LocalisedBase
    {
        protected abstract Dictionary<string, LocalisationIndexEntry> Index { get; set; }

        public string LocalisationType { get; set; }

        public string this[string id, string prefix]
        {
            get
            {
                if (Index.Count == 0)
                {
                    Load();
                }
                return Index.TryGetValue(prefix + id, out var entry) ? entry.Text : prefix + id;
            }
        }

        private void Load()
        {
            var file = Path.Combine(Path.GetDirectoryName(typeof(LocalisedBase).Assembly.Location), LocalisationType + ".txt");
            if (!File.Exists(file))
            {
                return;
            }
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    Index[parts[0]] = new LocalisationIndexEntry { Text = parts[1] };
                }
            }
        }
    }
}
