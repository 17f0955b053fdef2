/*
 * Orders Record rows for a grid sort. Summary records go after ordinary ones. Ordinary records are
 * compared by the property whose Name equals PropertyName, as numbers when both are flagged
 * UseInSummary and as strings otherwise. SortDirection swaps the operands.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace SeltaDex
{
    class GroupSort: IComparer
    {
        public string PropertyName { get; set; }
        public ListSortDirection SortDirection { get; set; }


        public int Compare(object x, object y)
        {
            Record a = x as Record;
            Record b = y as Record;
            // A summary against an ordinary record returns 1, so the summary sorts last even when
            // descending, because the direction is applied only further down.
            if (a.IsSummary)
            {
                if (!b.IsSummary)
                {
                    return 1;
                }
                return 0;
            }
            else if (b.IsSummary)
            {
                return -1;
            }

            var apr = a.Properties.FirstOrDefault(p => p.Name == PropertyName);
            var bpr = b.Properties.FirstOrDefault(p => p.Name == PropertyName);
            // A record that lacks the property counts as equal to any other record.
            if (apr == null || bpr == null)
            {
                return 0;
            }
            // Both properties must be flagged. If only one is, the values are compared as text, so
            // "10" sorts before "9".
            if (apr.UseInSummary && bpr.UseInSummary)
            {
                if (SortDirection == ListSortDirection.Ascending)
                {
                    return apr.ValueAsDouble.CompareTo(bpr.ValueAsDouble);
                }
                else
                {
                    return bpr.ValueAsDouble.CompareTo(apr.ValueAsDouble);
                }
            }
            else
            {
                if (SortDirection == ListSortDirection.Ascending)
                {
                    return apr.Value.ToString().CompareTo(bpr.Value.ToString());
                }
                else
                {
                    return bpr.Value.ToString().CompareTo(apr.Value.ToString());
                }
            }
        }
    }
}
