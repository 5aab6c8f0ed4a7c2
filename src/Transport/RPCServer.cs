/*
 * Runs the kitchen displays' JSON-RPC endpoint. Constructing RPCServer starts a WebSocket server
 * on the configured ip and port and keeps it in a static field, which lets the static Notify
 * methods broadcast a serialized order or order id to every connected session. OrdersApi answers
 * the displays' "get", "serve" and "states" requests. Dispose clears the field before stopping the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using WebSocketSharp;
using WebSocketSharp.Server;
using LormeDor.Front.Plugins.SousChef.Properties;
using LormeDor.Front.Plugins.SousChef.Services;

namespace LormeDor.Front.Plugins.SousChef.Transport
{
    /// <summary>
    /// Kitchen display server: JSON-RPC 2.0 over a WebSocket at ws://{ip}:{port}/. Notifications sent
    /// before the server is created, or after it is stopped, go nowhere.
    /// </summary>
    internal class RPCServer : IDisposable
    {
        static readonly JsonRpcSerializer JSRS = new JsonRpcSerializer();

        /// <summary>
        /// Static so Notify needs no instance; constructing a second RPCServer replaces this
        /// reference with the newer server.
        /// </summary>
        static WebSocketServer _server;

        public RPCServer()
        {
            var server = new WebSocketServer(string.Format("ws://{0}:{1}", Settings.Default.ip, Settings.Default.port)) { KeepClean = false };
            server.AddWebSocketService<OrdersApi>("/");
            server.Start();
            _server = server;

            PluginContext.Log.Info(string.Format("Server initiated on adress ws://{0}:{1}", server.Address, server.Port));
        }

        public static void Notify(string method, OrderInfo order)
        {
            Broadcast(JSRS.Serialize(order, method));
        }

        public static void Notify(string method, Guid id)
        {
            Broadcast(JSRS.Serialize(id, method));
        }

        static void Broadcast(string message)
        {
            // Read once into a local so that a Dispose on another thread, which nulls the field
            // between the check and the Broadcast, cannot cause a NullReferenceException.
            var server = _server;
            if (server == null)
                return;
            PluginContext.Log.Info(string.Format("notify {0}", message));
            server.WebSocketServices.Broadcast(message);
        }

        public void Dispose()
        {
            var server = _server;
            // Cleared before Stop so that Notify calls arriving during shutdown see null and skip
            // the stopping server.
            _server = null;
            server?.Stop();
        }
    }

    public class OrdersApi : WebSocketBehavior
    {
        private JsonRpcSerializer JSRS = new JsonRpcSerializer();

        protected override void OnMessage(MessageEventArgs e)
        {
            string response;
            try
            {
                PluginContext.Log.Info(string.Format("got message {0}", e.Data));
                Dictionary<string, object> dict = JSRS.Deserialize(e.Data);
                // Messages with "result" are the displays' replies to notifications, so they get
                // no response at all.
                if (dict.ContainsKey("result")) return;

                // A missing "method" key throws and leads to the -32600 error below.
                switch (dict["method"].ToString())
                {
                    case "get":
                        response = JSRS.Serialize(WServer.ConstructGetResponse(), dict["id"]);
                        break;
                    case "serve":
                        // Round-tripping the params through JSON turns whatever object the
                        // dictionary holds into typed ServeResponse entries. Items are handled in
                        // order, so an exception part-way leaves the earlier items moved but still
                        // answers -32600.
                        var data = JsonConvert.DeserializeObject<ServeResponse[]>(JsonConvert.SerializeObject(dict["params"]));
                        foreach (var item in data)
                        {
                            WServer.TryMoveProductsToNextStatus(item.Id, item.Products, item.SourceStatus);
                        }
                        response = JSRS.Serialize("ok", dict["id"]);
                        break;
                    case "states":
                        var types = PluginContext.Operations.GetOrderTypes()
                            .Select(t => new OrderType { Id = t.Id, Name = t.Name }).ToList();
                        response = JSRS.Serialize(StatusesSettings.GetStatuses().ToList(), types, dict["id"]);
                        break;
                    default:
                        // -32601 is JSON-RPC's "method not found"; -32600 below is "invalid
                        // request".
                        response = JSRS.ConstructError("-32601");
                        break;
                }
            }
            catch (Exception)
            {
                response = JSRS.ConstructError("-32600");
            }

            PluginContext.Log.Info(string.Format("response {0}", response));
            Send(response);
        }
    }
}
