/*
 * Builds and parses JSON-RPC 2.0 envelopes as JSON strings using Newtonsoft.Json. Outgoing
 * messages take three shapes: responses with a payload under "result" and a caller-supplied id,
 * requests and notifications with a payload under "params" beside a method name, and error
 * envelopes from ConstructError. Each envelope is built as a string-keyed dictionary and then
 * serialized. Deserialize reduces an incoming envelope to a dictionary of method, params, result
 * and id entries for callers to inspect.
 */
using LormeDor.Front.Plugins.SousChef.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugins.SousChef.Transport
{
    public class JsonRpcSerializer
    {
        /// <summary>
        /// Builds a response whose result is the message string; a null id leaves the id member out
        /// entirely instead of writing it as null.
        /// </summary>
        public string Serialize(string message, object id)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("jsonrpc", "2.0");
            result.Add("result", message);

            if (id != null)
            {
                result.Add("id", id);
            }

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Only -32601 and -32600 keep their code; any other input, including null, is reported as
        /// -32603. Codes are written as JSON numbers, and the envelope carries no id.
        /// </summary>
        public string ConstructError(string code)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            Dictionary<string, object> error = new Dictionary<string, object>();

            result.Add("jsonrpc", "2.0");

            switch (code)
            {
                case "-32601":
                    error.Add("code", -32601);
                    error.Add("message", "Method not found");
                    break;
                case "-32600":
                    error.Add("code", -32600);
                    error.Add("message", "Invalid Request");
                    break;
                default:
                    error.Add("code", -32603);
                    error.Add("message", "Internal JSON-RPC error.");
                    break;
            }

            result.Add("error", error);

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Builds a request carrying the order under params; its id is a new Guid on every call, so
        /// two calls with the same order never share an id.
        /// </summary>
        public string Serialize(OrderInfo data, string method)
        {
            return JsonConvert.SerializeObject(
                new Dictionary<string, Object>()
                {
                    { "jsonrpc", "2.0" },
                    { "method", method },
                    { "params", data },
                    { "id", System.Guid.NewGuid() }
                }
            );
        }

        /// <summary>
        /// Unlike the string overload, a null id is still written as "id": null, because the
        /// dictionary always holds that key.
        /// </summary>
        public string Serialize(List<OrderInfo> data, object id)
        {
            return JsonConvert.SerializeObject(
                new Dictionary<string, object>()
                {
                    { "jsonrpc", "2.0" },
                    { "result", data },
                    { "id", id }
                }
            );
        }

        /// <summary>
        /// Nests both lists in one result object, shaped like {"states":[...],"orderTypes":[...]},
        /// so one reply carries both under a single id.
        /// </summary>
        public string Serialize(List<StatusRecord> statuses, List<OrderType> types, object id)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            result.Add("states", statuses);

            result.Add("orderTypes", types);

            return JsonConvert.SerializeObject(
                new Dictionary<string, object>()
                {
                    { "jsonrpc", "2.0" },
                    { "result", result },
                    { "id", id }
                }
            );
        }

        /// <summary>
        /// Builds a notification: the Guid itself is the params value, and no id member is written.
        /// </summary>
        public string Serialize(Guid id, string method)
        {
            return JsonConvert.SerializeObject(
                new Dictionary<string, Object>()
                {
                    { "jsonrpc", "2.0" },
                    { "method", method },
                    { "params", id }
                }
            );
        }

        /// <summary>
        /// Like the Guid overload, this is a notification with no id; the whole ServeResponse
        /// object becomes params.
        /// </summary>
        public string Serialize(ServeResponse data, string method)
        {
            return JsonConvert.SerializeObject(
                new Dictionary<string, Object>()
                {
                    { "jsonrpc", "2.0" },
                    { "method", method },
                    { "params", data }
                }
            );
        }

        public Dictionary<string, object> Deserialize(string data)
        {
            Dictionary<string, object> requestObj = new Dictionary<string, object>();

            Dictionary<string, object> result = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);

            // Requires a jsonrpc member equal to "2.0"; a missing member or any other value ends
            // in an exception before anything is copied.
            if ((string)result["jsonrpc"] != "2.0")
            {
                throw new Exception("Invalid version");
            }

            // A method member takes precedence, so a request's result is ignored, and params is
            // always added, as null when absent; with neither member present, only id is returned.
            if (result.ContainsKey("method"))
            {
                requestObj.Add("method", result["method"]);
                if (result.ContainsKey("params"))
                {
                    requestObj.Add("params", result["params"]);
                }
                else
                {
                    requestObj.Add("params", null);
                }
            } else if (result.ContainsKey("result"))
            {
                requestObj.Add("result", result["result"]);
            }

            // The id key is always present in the output, as null when the input has none, so
            // callers can index it without checking.
            if (result.ContainsKey("id"))
            {
                requestObj.Add("id", result["id"]);
            }
            else
            {
                requestObj.Add("id", null);
            }

            return requestObj;
        }
    }
}
