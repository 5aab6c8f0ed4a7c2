/*
 * Carries an order number and three lists of item GUIDs; the parameterless constructor leaves
 * every list null until a caller sets it.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.SousChef.DTOs
{
    internal class ReadyCacheData
    {
        public List<Guid> ItemGuids { get; set; }
        public List<Guid> Processed { get; set; }
        public List<Guid> Unprocessed { get; set; }
        public int OrderNumber { get; set; }

        public ReadyCacheData()
        {
        }
    }
}
