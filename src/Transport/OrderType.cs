/*
 * Pairs a Guid identifier with a display name for an order type.
 */
using System;

namespace LormeDor.Front.Plugins.SousChef.Transport
{
    public class OrderType
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
