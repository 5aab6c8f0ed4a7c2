using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FrontHost;
using LormeDor.Front.Plugins.SousChef;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SettingsStorage;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SousChef.Tests
{
    /// <summary>
    /// The plug-in started by the stand-in host as the host program does, with the settings-storage stand-in
    /// on 127.0.0.1, and a kitchen display connected to its WebSocket.
    /// </summary>
    sealed class PluginRun : IDisposable
    {
        public static readonly string RestaurantFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json");
        static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// Static field initializers run in textual order, so StoragePort is set before Storage is
        /// built on it.
        /// </summary>
        static readonly int StoragePort = FreePort();
        static readonly StorageServer Storage = new StorageServer(StoragePort, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

        public readonly Host Host;
        public readonly string Folder;
        /// <summary>
        /// Each run gets its own port for the plug-in's WebSocket server.
        /// </summary>
        readonly int _port = FreePort();
        /// <summary>
        /// Offset in Output where this run's text begins; Logged searches only after it.
        /// </summary>
        readonly int _outputStart;
        /// <summary>
        /// Filled on WebSocketSharp's event thread, so every read and write locks the list.
        /// </summary>
        readonly List<JObject> _received = new List<JObject>();
        WebSocket _display;
        /// <summary>
        /// Request ids for Call; the first is 1.
        /// </summary>
        int _id;

        static PluginRun()
        {
            Console.SetOut(Output);
        }

        public PluginRun(string pin = "1111", string folder = null)
        {
            // Passing an earlier run's folder lets this run start on the files that run left.
            Folder = folder ?? NewFolder();
            // Marked before the host starts, so start-up messages count as this run's.
            _outputStart = Printed().Length;
            Host = new Host(RestaurantFile, Folder);
            Host.Start(typeof(SousChefPlugin).Assembly, new Dictionary<string, string>
            {
                { "ip", "127.0.0.1" },
                { "port", _port.ToString() },
                { "iikoPin", pin },
                { "storageUrl", $"http://127.0.0.1:{StoragePort}/api/data/" }
            });
            Connect();
        }

        /// <summary>
        /// Only a path; the folder is not created here.
        /// </summary>
        public static string NewFolder() => Path.Combine(Path.GetTempPath(), "souschef-" + Guid.NewGuid());

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Printed()
        {
            lock (Console.Out)
                return Output.ToString();
        }

        /// <summary>What the host printed (messages and the plug-in's log) since this run started.</summary>
        public bool Logged(string text) => Printed().Substring(_outputStart).Contains(text);

        /// <summary>Connects the display; false when nothing listens.</summary>
        public bool Connect()
        {
            // Each call builds a new socket and replaces _display; messages from an earlier socket
            // still go into the same list.
            _display = new WebSocket($"ws://127.0.0.1:{_port}/");
            _display.OnMessage += (s, e) =>
            {
                lock (_received)
                    _received.Add(JObject.Parse(e.Data));
            };
            _display.Connect();
            if (_display.ReadyState != WebSocketState.Open)
                return false;
            // The server joins the session to its broadcasts only after the handshake answer; an answered
            // request shows that it has.
            Call("get");
            return true;
        }

        public void Send(string text) => _display.Send(text);

        public JToken Call(string method, object parameters = null)
        {
            // The id is compared as a string, so a numeric id 1 in the reply matches "1". A
            // message that has a method is a notification and never counts as the reply.
            var id = ++_id;
            Send(JsonConvert.SerializeObject(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "method", method }, { "params", parameters }, { "id", id } }));
            return WaitFor(m => m["method"] == null && (string)m["id"] == id.ToString())["result"];
        }

        /// <summary>
        /// The serve params are an array with one entry naming the kitchen order, one product and
        /// the status the display shows for it.
        /// </summary>
        public JToken Serve(Guid kitchenOrderId, Guid product, Guid sourceStatus) =>
            Call("serve", new[] { new { Id = kitchenOrderId, Products = new[] { product }, SourceStatus = sourceStatus } });

        public JObject Notification(string method, int seconds = 5) => WaitFor(m => (string)m["method"] == method, seconds);

        public JObject WaitFor(Func<JObject, bool> match, int seconds = 5)
        {
            // Polls every 50 ms until the deadline, then throws TimeoutException. match runs only
            // on received messages, so it is never called while the list is empty.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
                lock (_received)
                {
                    var message = _received.FirstOrDefault(match);
                    if (message != null)
                        return message;
                }
            throw new TimeoutException("The display got no such message");
        }

        public void ClearReceived()
        {
            lock (_received)
                _received.Clear();
        }

        public void Dispose()
        {
            // The run's folder stays on disk for a later run to reuse.
            _display.Close();
            Host.Stop();
        }
    }
}
