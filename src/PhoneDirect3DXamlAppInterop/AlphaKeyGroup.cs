/*
 * Sorts items into 27 lettered groups for a grouped list. CreateGroups makes a group for each key,
 * "#" first and then a to z, and files each item under the lowercased first character of the key
 * that getKey returns. When sort is true, it orders each group by that key with the culture's
 * comparer. Empty groups are kept, so the result always has 27 entries.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PhoneDirect3DXamlAppInterop
{
    public class AlphaKeyGroup<T> : List<T>
    {
        public delegate string GetKeyDelegate(T item);

        public string Key { get; private set; }

        public AlphaKeyGroup(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Groups the items by the first letter of their key: "#" for anything else, then a to z.
        /// </summary>
        public static List<AlphaKeyGroup<T>> CreateGroups(IEnumerable<T> items, CultureInfo ci, GetKeyDelegate getKey, bool sort)
        {
            List<AlphaKeyGroup<T>> list = "#abcdefghijklmnopqrstuvwxyz".Select(c => new AlphaKeyGroup<T>(c.ToString())).ToList();

            foreach (T item in items)
            {
                string key = getKey(item);
                // A null or empty key goes to "#". So does any first character with no letter
                // group, such as '3' or 'é', through the fallback to list[0] on the next line.
                char first = string.IsNullOrEmpty(key) ? '#' : char.ToLower(key[0], ci);
                (list.FirstOrDefault(g => g.Key[0] == first) ?? list[0]).Add(item);
            }

            if (sort)
            {
                foreach (AlphaKeyGroup<T> group in list)
                {
                    group.Sort((c0, c1) => ci.CompareInfo.Compare(getKey(c0), getKey(c1)));
                }
            }

            return list;
        }
    }
}
