/*
 * Treats two modifiers as equal when both Name and Amount match; hashing uses Name alone, so equal
 * modifiers always hash alike.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.SousChef.Transport
{
    public class ModifierComparer : IEqualityComparer<Modifier>
    {
        bool IEqualityComparer<Modifier>.Equals(Modifier x, Modifier y)
        {
            if (x.Name.Equals(y.Name))
            {
                return x.Amount.Equals(y.Amount);
            }
            return false;
        }

        int IEqualityComparer<Modifier>.GetHashCode(Modifier obj)
        {
            return obj.Name.GetHashCode();
        }
    }
}
