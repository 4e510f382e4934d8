/*
 * Extends ObservableCollection with a Remove that deletes every item matching a condition and
 * returns how many it removed, or 0 when none match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Cyvira.Core.Util
{
    public static class ExtensionMethods
    {
        /// <summary>
		/// Remove items that match a condition.
		/// </summary>
        public static int Remove<T>(this ObservableCollection<T> coll, Func<T, bool> condition)
        {
            // Matches are copied to a list first, because removing items while the live Where
            // query is still enumerating the collection would throw.
            var items = coll.Where(condition).ToList();

            foreach (var item in items)
            {
                coll.Remove(item);
            }
            return items.Count;
        }
    }
}
