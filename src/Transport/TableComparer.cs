/*
 * Tables compare equal when their Number values match; hashing on Number alone keeps equal tables
 * in one hash bucket.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.SousChef.Transport
{
    public class TableComparer : IEqualityComparer<Table>
    {
        bool IEqualityComparer<Table>.Equals(Table x, Table y)
        {
            return x.Number.Equals(y.Number) && x.Number.Equals(y.Number);
        }

        int IEqualityComparer<Table>.GetHashCode(Table obj)
        {
            return obj.Number.GetHashCode();
        }
    }
}
