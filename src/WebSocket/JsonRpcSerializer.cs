/*
 * Wraps plugin data in JSON-RPC 2.0 envelopes and unwraps incoming ones, using one shared
 * JavaScriptSerializer. The overloads taking a method name build notifications with "method" and
 * "params" and never an "id". The overloads taking an id build responses with "result".
 * ConstructError builds an error envelope with no "id". Deserialize checks the version and
 * flattens the message into a dictionary whose "id" key is always present.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using System.Web.Script.Serialization;

namespace LormeDor.Front.Plugins.SousChef.WebSocket
{
    public class JsonRpcSerializer
    {
        /// <summary>
        /// One serializer instance is reused by every method here; each call builds a fresh
        /// dictionary and serializes it.
        /// </summary>
        JavaScriptSerializer _jss = new JavaScriptSerializer();
        #region serializer
        public string Serialize(string message, object id)
        {
            //construct
            Dictionary<String, object> data = new Dictionary<String, object>();
            data.Add("jsonrpc", "2.0");
            data.Add("result", message);
            // A null id leaves the "id" key out entirely rather than writing "id": null.
            if(id != null)
                data.Add("id", id);

            //serialize
            return _jss.Serialize(data);
        }

        /// <summary>
        /// The code arrives as a string but is written as a number. Any unrecognised string, such
        /// as "-32700", falls to -32603.
        /// </summary>
        public string ConstructError(string code)
        {
            //construct
            Dictionary<String, object> data = new Dictionary<String, object>();
            Dictionary<String, object> error = new Dictionary<String, object>();
            data.Add("jsonrpc", "2.0");
            switch (code)
            {
                case "-32601":
                    {
                        error.Add("code", -32601);
                        error.Add("message", "Method not found");
                        break;
                    }
                case "-32600":
                    {
                        error.Add("code", -32600);
                        error.Add("message", "Invalid Request");
                        break;
                    }
                default:
                    {
                        error.Add("code", -32603);
                        error.Add("message", "Internal JSON-RPC error.");
                        break;
                    }
            }

            // No "id" is added, so error replies cannot be matched to a request by id.
            data.Add("error", error);

            //serialize
            return _jss.Serialize(data);
        }

        public string Serialize(OrderInfo data, string method)
        {
            Dictionary<String, object> result = new Dictionary<String, object>();

            //construct
            result.Add("jsonrpc", "2.0");
            result.Add("method", method);
            result.Add("params", data);

            return _jss.Serialize(result);
        }

        public string Serialize(List<OrderInfo> data, object id)
        {
            Dictionary<String, object> result = new Dictionary<String, object>();

            //construct
            result.Add("jsonrpc", "2.0");
            result.Add("result", data);
            // Unlike the string overload, the id is added even when null, producing "id": null.
            result.Add("id", id);

            return _jss.Serialize(result);
        }

        public string Serialize(Guid id, string method)
        {
            Dictionary<String, object> result = new Dictionary<String, object>();

            //construct
            result.Add("jsonrpc", "2.0");
            result.Add("method", method);
            result.Add("params", id);

            return _jss.Serialize(result);
        }

        public string Serialize(ServeResponse data, string method)
        {
            Dictionary<String, object> result = new Dictionary<String, object>();

            //construct
            result.Add("jsonrpc", "2.0");
            result.Add("method", method);
            result.Add("params", data);

            return _jss.Serialize(result);
        }
        #endregion

        #region deserializer
        public Dictionary<String, object> Deserialize(string data)
        {
            Dictionary<String, object> result = new Dictionary<String, object>();

            // A JSON object comes back as a Dictionary<string, object>, so a missing "jsonrpc" key
            // throws from the indexer before the version check.
            dynamic obj = _jss.Deserialize<object>(data);
            //validate
            if (obj["jsonrpc"] != "2.0")
                throw new Exception("Invalid version");
            
            //construct
            if(obj.ContainsKey("method"))
            {
                // When a message has both "method" and "result", only the method branch runs, and
                // "result" is dropped.
                result.Add("method", obj["method"]);
                if (obj.ContainsKey("params"))
                    result.Add("params", obj["params"]);
                else
                    result.Add("params", null);
            }
            else if (obj.ContainsKey("result"))
                result.Add("result", obj["result"]);
            
            if(obj.ContainsKey("id"))
                result.Add("id", obj["id"]);
            else
            {
                // Always adding "id" lets callers read result["id"] without a ContainsKey check;
                // null marks a notification.
                result.Add("id", null);
            }

            return result;
        }
        #endregion
    }
}
