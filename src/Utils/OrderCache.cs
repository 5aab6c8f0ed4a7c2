using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using LormeDor.Front.Plugins.SousChef.Services;

namespace LormeDor.Front.Plugins.SousChef.Utils
{
    /// <summary>
    /// Cache keyed by order id, kept in a JSON file in the plugin's data directory: loaded when the
    /// file exists and written on every change. The timer, host notifications and WebSocket threads
    /// use it at once, so every access holds the lock and enumeration walks a snapshot.
    /// </summary>
    public class OrderCache<T> : IOrderCache<T> where T : class
    {
        readonly object _lock = new object();
        readonly string _path;
        readonly Dictionary<Guid, T> _items = new Dictionary<Guid, T>();

        public OrderCache(string fileName)
        {
            _path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName);
            if (File.Exists(_path))
            {
                _items = JsonConvert.DeserializeObject<Dictionary<Guid, T>>(File.ReadAllText(_path)) ?? _items;
            }
        }

        public bool Contains(Guid orderId)
        {
            lock (_lock)
                return _items.ContainsKey(orderId);
        }

        public bool TryGetById(Guid orderId, out T param)
        {
            lock (_lock)
                return _items.TryGetValue(orderId, out param);
        }

        public void AddOrUpdate(Guid orderId, T param)
        {
            lock (_lock)
            {
                _items[orderId] = param;
                Save();
            }
        }

        public void Delete(Guid orderId)
        {
            lock (_lock)
            {
                if (_items.Remove(orderId))
                    Save();
            }
        }

        public List<T> GetOrders()
        {
            lock (_lock)
                return _items.Values.ToList();
        }

        public void Clear()
        {
            lock (_lock)
            {
                _items.Clear();
                Save();
            }
        }

        void Save()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(_items));
        }

        public IEnumerator<KeyValuePair<Guid, T>> GetEnumerator()
        {
            lock (_lock)
                return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
