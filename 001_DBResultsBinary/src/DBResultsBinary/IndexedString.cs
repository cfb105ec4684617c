/*
 * Keeps distinct strings in the order they were first added, with a dictionary mapping each string
 * to its list position for lookup by string or by index.
 */
using System.Collections.Generic;

namespace DBResultsBinary
{
    public class IndexedString
    {
        private readonly Dictionary<string, int> _dict = new Dictionary<string, int>();
        private readonly List<string> _indexer = new List<string>();

        public string[] StringArray => _indexer.ToArray();

        public int Count => _indexer.Count;

        /// <summary>
        /// Unknown strings give -1, as GetIndex does.
        /// </summary>
        public int this[string s] => _dict.TryGetValue(s, out var value) ? value : -1;

        public string this[int i]
        {
            get => _indexer[i];
            set => _indexer[i] = value;
        }

        /// <summary>
        /// Duplicates are ignored, so adding "a", "b", "a" gives a=0, b=1 and Count 2.
        /// </summary>
        public void Add(string item)
        {
            if (!_dict.ContainsKey(item))
            {
                _dict.Add(item, _indexer.Count);
                _indexer.Add(item);
            }
        }

        public void Clear()
        {
            _dict.Clear();
            _indexer.Clear();
        }

        public int GetIndex(string item)
        {
            return _dict.TryGetValue(item, out var index) ? index : -1;
        }
    }
}
