/*
 * Groups header fields by name, each name mapping to one HeaderFieldGrouping. A running total
 * backs Count, so Count need not sum the groupings. Reading through the indexer creates an empty
 * grouping for an unknown name, and removing a grouping's last field leaves it empty. For that
 * reason, enumeration and Contains both skip groupings that hold no fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Mews.Mime
{
    public sealed class HeaderFieldCollection : ILookup<string, HeaderField>
    {
        /// <summary>
        /// Names compare case-insensitively, so "Subject" and "SUBJECT" share one grouping; 16 is
        /// only the starting capacity.
        /// </summary>
        readonly Dictionary<string, HeaderFieldGrouping> groupings = new Dictionary<string, HeaderFieldGrouping>(16, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Total number of fields across all groupings, kept in step by Add and both Remove
        /// overloads; checked arithmetic turns an overflow into an exception rather than a wrapped
        /// value.
        /// </summary>
        int count;

        public void Add(HeaderField headerField)
        {
            if (headerField == null)
                throw new ArgumentNullException("headerField");
            GetGrouping(headerField.Name).Add(headerField);
            count = checked(count + 1);
        }

        public int Remove(string headerFieldName)
        {
            if (headerFieldName == null)
                throw new ArgumentNullException("headerFieldName");
            HeaderFieldGrouping grouping;
            if (groupings.TryGetValue(headerFieldName, out grouping))
            {
                groupings.Remove(headerFieldName);
                // The grouping is already out of the dictionary but still holds its fields, so its
                // size is both subtracted and returned; three "Received" fields drop count by 3
                // and return 3.
                count = checked(count - grouping.Count);
                return grouping.Count;
            }
            else
                return 0;
        }

        public bool Remove(HeaderField headerField)
        {
            if (headerField == null)
                throw new ArgumentNullException("headerField");
            HeaderFieldGrouping grouping;
            // Short-circuits when no grouping exists for the name, so count only falls when the
            // grouping actually held and removed this field.
            bool removed = groupings.TryGetValue(headerField.Name, out grouping) && grouping.Remove(headerField);
            if (removed) count = checked(count - 1);
            return removed;
        }

        public void Clear()
        {
            groupings.Clear();
            count = 0;
        }

        public bool Contains(string key)
        {
            HeaderFieldGrouping grouping;
            // An existing but empty grouping counts as absent, since lookups and removals can
            // leave one behind.
            return groupings.TryGetValue(key, out grouping) && grouping.Count > 0;
        }

        public IEnumerator<IGrouping<string, HeaderField>> GetEnumerator()
        {
            foreach (HeaderFieldGrouping grouping in groupings.Values)
                if (grouping.Count > 0)
                    yield return grouping;
        }

        public int Count
        {
            get
            {
                return count;
            }
        }

        /// <summary>
        /// Never returns null: an unknown key gets a new empty grouping stored in the dictionary,
        /// so later Adds under that name land in the same object.
        /// </summary>
        public IEnumerable<HeaderField> this[string key]
        {
            get
            {
                return GetGrouping(key);
            }
        }

        internal HeaderFieldCollection()
        {
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        HeaderFieldGrouping GetGrouping(string key)
        {
            HeaderFieldGrouping grouping;
            if (!groupings.TryGetValue(key, out grouping))
            {
                grouping = new HeaderFieldGrouping(key);
                groupings.Add(key, grouping);
            }
            return grouping;
        }
    }
}
