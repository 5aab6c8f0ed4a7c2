/*
 * Declares a disposable cache of reference-type values keyed by order GUID, with lookup,
 * add-or-update and delete, that can be enumerated as key-value pairs.
 */
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.SousChef.Services
{
    public interface IOrderCache<T> : IDisposable, IEnumerable<KeyValuePair<Guid, T>> where T : class
    {
        bool Contains(Guid orderId);

        bool TryGetById(Guid orderId, out T param);

        void AddOrUpdate(Guid orderId, T param);

        void Delete(Guid orderId);
    }
}
