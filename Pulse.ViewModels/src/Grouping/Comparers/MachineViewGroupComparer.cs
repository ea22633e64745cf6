using Syncfusion.DataSource.Extensions;
using System;
using System.Collections.Generic;

namespace Pulse.ViewModels.Grouping.Comparers
{
    /// <summary>
    /// Orders machine groups by name, ignoring case, with runs of digits compared as numbers, so
    /// "Line 2" comes before "Line 10". Machines with no group come last.
    /// </summary>
    public class MachineViewGroupComparer : IComparer<GroupResult>
    {
        public int Compare(GroupResult x, GroupResult y)
        {
            var a = x?.Key?.ToString() ?? string.Empty;
            var b = y?.Key?.ToString() ?? string.Empty;
            // An empty or missing key sorts after any non-empty one, because false orders before
            // true. When both are empty the result is 0.
            if (a.Length == 0 || b.Length == 0)
            {
                return (a.Length == 0).CompareTo(b.Length == 0);
            }

            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int startA = i, startB = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    var numberA = a.Substring(startA, i - startA).TrimStart('0');
                    var numberB = b.Substring(startB, j - startB).TrimStart('0');
                    int byNumber = numberA.Length != numberB.Length
                        ? numberA.Length.CompareTo(numberB.Length)
                        : string.CompareOrdinal(numberA, numberB);
                    if (byNumber != 0)
                        return byNumber;
                }
                else
                {
                    int byChar = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (byChar != 0)
                        return byChar;
                    i++;
                    j++;
                }
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
