using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.Plugins.SousChef.Transport;
using LormeDor.Front.Plugins.SousChef.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SousChef.Tests
{
    public class RuleTests
    {
        readonly JsonRpcSerializer _jsrs = new JsonRpcSerializer();
        /// <summary>
        /// One random status id shared by every product built here, so products differ only by id,
        /// amount and modifiers.
        /// </summary>
        static readonly Guid Cooking = Guid.NewGuid();

        public RuleTests()
        {
            var host = new FrontHost.Host(PluginRun.RestaurantFile, PluginRun.NewFolder());
            Resto.Front.Api.PluginContext.Log = host;
            Resto.Front.Api.PluginContext.Integration = host;
        }

        [Fact]
        public void Serializer_writes_requests_notifications_and_responses()
        {
            var order = NewOrder(Products(Product(Guid.NewGuid(), 1)), Tables("1"));
            // With a method name and an object, Serialize writes a request: params hold the order,
            // and two serializations get different ids.
            var request = JObject.Parse(_jsrs.Serialize(order, "new"));
            Assert.Equal("new", (string)request["method"]);
            Assert.Equal(order.Id, (Guid)request["params"]["Id"]);
            Assert.NotEqual((string)request["id"], (string)JObject.Parse(_jsrs.Serialize(order, "new"))["id"]);

            var id = Guid.NewGuid();
            // A Guid with a method gives a notification with no id.
            var notification = JObject.Parse(_jsrs.Serialize(id, "delete"));
            Assert.Equal(id, (Guid)notification["params"]);
            Assert.Null(notification["id"]);

            // With a null id, a string result leaves out the id key while a list result writes it
            // as JSON null; a given id is written as is.
            Assert.False(JObject.Parse(_jsrs.Serialize("ok", null)).ContainsKey("id"));
            Assert.Equal(7, (int)JObject.Parse(_jsrs.Serialize("ok", 7))["id"]);
            Assert.Equal(JTokenType.Null, JObject.Parse(_jsrs.Serialize(new List<OrderInfo>(), null))["id"].Type);
        }

        /// <summary>
        /// Only -32601 and -32600 pass through. Any other code, null included, becomes -32603 with
        /// the generic message, and the code is always written as a JSON integer.
        /// </summary>
        [Theory]
        [InlineData("-32601", -32601, "Method not found")]
        [InlineData("-32600", -32600, "Invalid Request")]
        [InlineData("42", -32603, "Internal JSON-RPC error.")]
        [InlineData(null, -32603, "Internal JSON-RPC error.")]
        public void Serializer_keeps_only_known_error_codes(string code, int expected, string message)
        {
            var error = JObject.Parse(_jsrs.ConstructError(code))["error"];
            Assert.Equal(JTokenType.Integer, error["code"].Type);
            Assert.Equal(expected, (int)error["code"]);
            Assert.Equal(message, (string)error["message"]);
        }

        [Fact]
        public void Deserializer_reads_requests_and_replies_and_checks_the_version()
        {
            // Absent params read as null, and a numeric id comes back as a long because Json.NET
            // reads integers as Int64.
            var request = _jsrs.Deserialize("{\"jsonrpc\":\"2.0\",\"method\":\"get\",\"id\":1}");
            Assert.Equal("get", request["method"]);
            Assert.Null(request["params"]);
            Assert.Equal(1L, request["id"]);

            var reply = _jsrs.Deserialize("{\"jsonrpc\":\"2.0\",\"result\":\"ok\"}");
            Assert.Equal("ok", reply["result"]);
            Assert.False(reply.ContainsKey("method"));
            Assert.Null(reply["id"]);

            // Assert.Throws needs the exact type: a wrong version throws a plain Exception, and a
            // missing jsonrpc member throws KeyNotFoundException.
            Assert.Throws<Exception>(() => _jsrs.Deserialize("{\"jsonrpc\":\"1.0\",\"method\":\"get\"}"));
            Assert.Throws<KeyNotFoundException>(() => _jsrs.Deserialize("{\"method\":\"get\"}"));
        }

        /// <summary>
        /// Counts OrderInfoChanged: the same id and amount raise nothing, while a new amount, an
        /// added modifier and an empty list each raise one, ending at 3.
        /// </summary>
        [Fact]
        public void Products_setter_raises_a_change_only_for_a_different_set()
        {
            var id = Guid.NewGuid();
            var order = NewOrder(Products(Product(id, 1)), Tables("1"));
            var changes = 0;
            order.OrderInfoChanged += (s, e) => changes++;

            order.Products = Products(Product(id, 1));
            Assert.Equal(0, changes);

            order.Products = Products(Product(id, 2));
            Assert.Equal(1, changes);

            var withModifier = Product(id, 2);
            withModifier.Modifiers.Add(new Modifier { Name = "sauce", Amount = 1 });
            order.Products = Products(withModifier);
            Assert.Equal(2, changes);

            order.Products = Products();
            Assert.Equal(3, changes);
        }

        [Fact]
        public void Tables_setter_raises_a_change_only_for_other_numbers()
        {
            // Tables compare by number regardless of order, so "2","1" equals "1","2". Dropping
            // table 2 raises one change and replaces the list.
            var order = NewOrder(Products(), Tables("1", "2"));
            var changes = 0;
            order.OrderInfoChanged += (s, e) => changes++;

            order.Tables = Tables("2", "1");
            Assert.Equal(0, changes);

            order.Tables = Tables("1");
            Assert.Equal(1, changes);
            Assert.Single(order.Tables);
        }

        [Fact]
        public void Product_status_never_goes_back_to_the_initial_status()
        {
            // The first value assigned becomes the initial status. Once Status moves to second,
            // setting first again is ignored and second stays.
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            var product = new Product { Status = first };

            product.Status = second;
            Assert.Equal(second, product.Status);

            product.Status = first;
            Assert.Equal(second, product.Status);
        }

        [Fact]
        public void Order_cache_is_read_back_by_a_new_instance()
        {
            // A relative name, so the file lands in the current directory; the Guid keeps runs
            // apart.
            var file = "Orders-" + Guid.NewGuid() + ".json";
            var kept = NewOrder(Products(Product(Guid.NewGuid(), 1)), Tables("5"));
            var deleted = NewOrder(Products(), Tables());
            var cache = new OrderCache<OrderInfo>(file);
            cache.AddOrUpdate(kept.Id, kept);
            cache.AddOrUpdate(deleted.Id, deleted);
            // Delete must reach the file too, since the reloaded instance must no longer find the
            // deleted order.
            cache.Delete(deleted.Id);

            var reloaded = new OrderCache<OrderInfo>(file);
            Assert.False(reloaded.Contains(deleted.Id));
            Assert.True(reloaded.TryGetById(kept.Id, out var order));
            // Statuses and string table numbers must survive the round trip through the file.
            Assert.Equal(kept.Products[0].Status, order.Products[0].Status);
            Assert.Equal("5", order.Tables[0].Number);

            // Clear must empty the file as well, since a third instance must read nothing.
            reloaded.Clear();
            Assert.Empty(new OrderCache<OrderInfo>(file).GetOrders());
        }

        static OrderInfo NewOrder(Product[] products, Table[] tables)
        {
            // Each order gets a new Guid, number 1 and the current time as an ISO 8601 round-trip
            // string (format "o").
            return new OrderInfo(Guid.NewGuid(), 1, "", "waiter", null, DateTime.Now.ToString("o"), 2, products, tables);
        }

        static Product Product(Guid id, decimal amount)
        {
            // Modifiers starts as an empty list so tests can Add to it.
            return new Product { Id = id, Amount = amount, Status = Cooking, Modifiers = new List<Modifier>() };
        }

        static Product[] Products(params Product[] products) => products;

        /// <summary>
        /// Table numbers are strings.
        /// </summary>
        static Table[] Tables(params string[] numbers) => numbers.Select(n => new Table { Number = n }).ToArray();
    }
}
