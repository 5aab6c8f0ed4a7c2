/*
 * Compares products by Id, Amount and Status, then their modifier lists, which must match element
 * by element in the same order under ModifierComparer; the hash uses Id only, which stays
 * consistent with that equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Front.Plugins.SousChef.Transport
{
    public class ProductComparer : IEqualityComparer<Product>
    {
        bool IEqualityComparer<Product>.Equals(Product x, Product y)
        {
            if (x.Id.Equals(y.Id)) {
                if (x.Amount.Equals(y.Amount)) {
                    if (x.Status.Equals(y.Status)) {
                        return x.Modifiers.SequenceEqual(y.Modifiers, new ModifierComparer());
                    }
                }
            }
            return false;
        }

        int IEqualityComparer<Product>.GetHashCode(Product obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
