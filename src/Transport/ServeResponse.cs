/*
 * Groups an id, product ids and a source status Guid, sent as notification params.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.SousChef.Transport
{
    public class ServeResponse
    {
        public Guid Id { get; set; }

        public List<Guid> Products { get; set; }

        public Guid SourceStatus { get; set; }
    }
}
