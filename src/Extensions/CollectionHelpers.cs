using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace GarlaTix.Extensions
{
    public static class CollectionHelpers
    {
        public static void AddRange<T>(this ICollection<T> destination,
                                IEnumerable<T> source)
        {
            foreach (T item in source)
            {
                destination.Add(item);
            }
        }
        /// <summary>
        /// Joins each item's ToString with the delimiter, e.g. {1,2,3} with ',' gives "1,2,3". An
        /// empty collection gives an empty string.
        /// </summary>
        public static string Delimit<T>(this ICollection<T> members, char delimiter)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in members)
            {
                sb.Append(item.ToString());
                sb.Append(delimiter);
            }
            string result = sb.ToString();
            // Drops the trailing delimiter that the loop appends after every item.
            if (result.Length > 0)
                return result.Substring(0, result.Length - 1);
            else
                return result;
        }
        /// <summary>
        /// This is an iterator, so the null and size checks run only when enumeration starts, not
        /// at the call.
        /// </summary>
        public static IEnumerable<T[]> Chunkify<T>(this IEnumerable<T> source, int size)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (size < 1)
            {
                throw new ArgumentOutOfRangeException("size");
            }
            T[] chunk = new T[size];
            int i = 0;
            foreach (T item in source)
            {
                chunk[i++] = item;
                if (i == size)
                {
                    yield return chunk;
                    // A fresh array is needed because the yielded one now belongs to the caller;
                    // refilling it would overwrite chunks already handed out.
                    chunk = new T[size];
                    i = 0;
                }
            }
            if (i > 0)
            {
                // Trims the last partial chunk, e.g. 5 items with size 2 give lengths 2, 2, 1.
                Array.Resize(ref chunk, i);
                yield return chunk;
            }
        }
        /// <summary>
        /// A simple utility to partition a list of contigious chunks
        /// </summary>
        /// <param name="values"></param>
        /// <returns>a list of tuples, each a representing a non-overlaping span</returns>
        public static IEnumerable<Tuple<uint, uint>> Partition(this IList<uint> values)
        {
            if (values == null || values.Count == 0)
            {
                yield break;
            }
            int subStart = 0;
            for (int i = 1; i < values.Count; i++)
            {
                // Values must be ascending. A gap of more than one closes the span, e.g.
                // {1,2,3,7,8,10} gives (1,3), (7,8), (10,10). Repeated values stay in the current
                // span.
                if (values[i] > values[i - 1] + 1)
                {
                    yield return Tuple.Create(values[subStart], values[i - 1]);
                    subStart = i;
                }
            }
            yield return Tuple.Create(values[subStart], values.Last());
        }
        /// <summary>
        /// Yes, it's silly to have a method called AddDeDupe, but it's the 'extension ness' that remains counterintuitive 
        /// </summary>
        /// <typeparam name="T">The Type of the List</typeparam>
        /// <param name="source">What object is being operated on by the extension</param>
        /// <param name="item">The object to be added</param>
        public static void AddDeDupe<T>(this List<T> source, T item)
        {
            // Contains scans the whole list using default equality, so each add costs time linear
            // in the list's length.
            if (!source.Contains(item))
                source.Add(item);
        }
    }
}
