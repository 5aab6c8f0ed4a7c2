using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FrontHost;
using LormeDor.Front.Plugins.SousChef;
using LormeDor.Front.Plugins.SousChef.iiko;
using LormeDor.Front.Plugins.SousChef.Services;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace SousChef.Tests
{
    /// <summary>One test per job of the plug-in, then the branches the jobs rest on.</summary>
    public class JobTests
    {
        static readonly Guid Start = Guid.Parse("5a000000-0000-4000-8000-000000000001");
        static readonly Guid Assembled = Guid.Parse("5a000000-0000-4000-8000-000000000002");
        static readonly Guid Handed = Guid.Parse("5a000000-0000-4000-8000-000000000003");
        /// <summary>
        /// Caption of the export button; Host.Menu presses the button with that caption.
        /// </summary>
        const string ExportCaption = "Выгрузить категории";

        /// <summary>
        /// Single throws unless the host holds exactly one kitchen order made from this order, so
        /// call this only after Cook has run for it.
        /// </summary>
        static IKitchenOrder KitchenOrder(PluginRun run, Order order) => run.Host.GetKitchenOrders().Single(k => k.BaseOrderId == order.Id);

        static OrderItem[] Items(PluginRun run, Order order) => run.Host.GetOrderById(order.Id).Items.Cast<OrderItem>().ToArray();

        /// <summary>
        /// Bare modifier with settable members, used to attach a modifier to an item before cooking
        /// again.
        /// </summary>
        class ModifierItem : IOrderModifierItem
        {
            public IProduct Product { get; set; }
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// Finds the kitchen item by the order item it cooks, so a dish id taken from Items maps to
        /// its kitchen status.
        /// </summary>
        static KitchenOrderItemProcessingStatus KitchenStatus(PluginRun run, Order order, Guid item) =>
            KitchenOrder(run, order).Items.Single(i => i.BaseOrderItemId == item).ProcessingStatus;

        /// <summary>
        /// The first run caches a cooked order in its folder and then stops. After the stop the
        /// display cannot connect, the export button is gone and a two-portion order stays whole.
        /// The second run reuses the folder and must report the cached order through "get".
        /// </summary>
        [Fact]
        public void Start_loads_the_cached_orders_and_stop_closes_the_server()
        {
            string folder;
            Order order;
            using (var first = new PluginRun())
            {
                folder = first.Folder;
                order = first.Host.NewOrder(1, ("Borscht", 1));
                first.Host.Cook(1);
                // Waiting for the "new" notification makes sure the plug-in has handled the order
                // before the stop.
                first.Notification("new");
                Assert.NotEqual(Guid.Empty, SousChefPlugin.AssemblyId);

                first.Host.Stop();
                Assert.True(first.Logged("SousChef Plugin stopped"));
                // Connect builds a fresh socket; false means nothing accepts WebSocket connections
                // on the run's port any more.
                Assert.False(first.Connect());
                first.Host.Menu(ExportCaption);
                Assert.True(first.Logged("No button"));

                var afterStop = first.Host.NewOrder(2, ("Borscht", 2));
                first.Host.Cook(2);
                // After 16 seconds the amount must still be 2, so nothing split the order after
                // the stop.
                Thread.Sleep(16000);
                Assert.Equal(2, Items(first, afterStop).Single().Amount);
            }

            using (var second = new PluginRun(folder: folder))
            {
                var cached = (JArray)second.Call("get");
                Assert.Equal(order.Number, (int)cached.Single()["Number"]);
            }
        }

        /// <summary>
        /// The export writes categories.json in the run's folder and logs success. Once that folder
        /// is deleted, a second press must log the error message instead.
        /// </summary>
        [Fact]
        public void Menu_button_exports_the_categories_or_warns()
        {
            using (var run = new PluginRun())
            {
                run.Host.Menu(ExportCaption);
                Assert.Contains("Soups", File.ReadAllText(Path.Combine(run.Folder, "categories.json")));
                Assert.True(run.Logged("Success"));

                Directory.Delete(run.Folder, true);
                run.Host.Menu(ExportCaption);
                Assert.True(run.Logged("Error see Log"));
            }
        }

        /// <summary>
        /// Borscht 3 and Kvass 1 become four one-portion items and four kitchen items. The display
        /// still gets only three products, because Kvass has no status and is only logged.
        /// </summary>
        [Fact]
        public void Kitchen_order_is_split_into_portions_and_sent_to_the_display()
        {
            using (var run = new PluginRun())
            {
                var order = run.Host.NewOrder(1, ("Borscht", 3), ("Kvass", 1));
                run.Host.Cook(1);

                Assert.All(Items(run, order), i => Assert.Equal(1, i.Amount));
                Assert.Equal(4, KitchenOrder(run, order).Items.Count);

                var sent = run.Notification("new")["params"];
                Assert.Equal(KitchenOrder(run, order).Id, (Guid)sent["Id"]);
                var products = (JArray)sent["Products"];
                Assert.Equal(3, products.Count);
                Assert.All(products, p => Assert.Equal(new[] { Start, Assembled, Handed }, p["Statuses"].ToObject<Guid[]>()));
                Assert.True(run.Logged("Product without status Kvass"));

                // The first item must be one of the portions the display got; after adding a
                // modifier and cooking again, the cached product must show exactly one modifier.
                var dish = Items(run, order)[0];
                dish.AssignedModifiers = new[] { new ModifierItem { Product = run.Host.GetActiveProducts().First(), Amount = 1 } };
                run.Host.Cook(1);
                Assert.Single(((JArray)run.Call("get")).Single()["Products"].Single(p => (Guid)p["Id"] == dish.Id)["Modifiers"]);

                dish.AssignedModifiers = new IOrderModifierItem[0];
                order.OrderType = run.Host.GetOrderTypes()[1];
                // WaitFor returns the earliest matching message, so older messages are dropped to
                // make the next "update" the one this change causes.
                run.ClearReceived();
                run.Host.Cook(1);
                // The update must carry the new order type id and the product's emptied modifier
                // list.
                var update = run.Notification("update")["params"];
                Assert.Equal(order.OrderType.Id, (Guid)update["OrderType"]);
                Assert.Empty(update["Products"].Single(p => (Guid)p["Id"] == dish.Id)["Modifiers"]);
            }
        }

        /// <summary>
        /// Closing one order and deleting the other must each send "delete" with that order's
        /// kitchen-order id, not the order id, and leave the cache empty.
        /// </summary>
        [Fact]
        public void Closed_or_deleted_order_leaves_the_cache()
        {
            using (var run = new PluginRun())
            {
                var closed = run.Host.NewOrder(1, ("Borscht", 1));
                var deleted = run.Host.NewOrder(2, ("Olivier", 1));
                run.Host.Cook(1);
                run.Host.Cook(2);

                run.Host.Close(1);
                run.WaitFor(m => (string)m["method"] == "delete" && (Guid)m["params"] == KitchenOrder(run, closed).Id);
                run.Host.Delete(2);
                run.WaitFor(m => (string)m["method"] == "delete" && (Guid)m["params"] == KitchenOrder(run, deleted).Id);
                Assert.Empty((JArray)run.Call("get"));
            }
        }

        /// <summary>
        /// Opening the order before cooking makes the plug-in refuse the split and keep the order
        /// for later. A later switch to the main screen must then split the two portions into
        /// amounts 1 and 1.
        /// </summary>
        [Fact]
        public void Split_refused_while_the_order_is_open_is_retried_on_screen_change()
        {
            using (var run = new PluginRun())
            {
                var order = run.Host.NewOrder(1, ("Borscht", 2));
                run.Host.Open(1);
                run.Host.Cook(1);
                Assert.Equal(2, Items(run, order).Single().Amount);
                Assert.True(run.Logged("Order saved and will be processed later"));
                run.Host.Open(1);

                run.Host.MainScreen();
                Assert.Equal(new[] { 1m, 1m }, Items(run, order).Select(i => i.Amount));
            }
        }

        /// <summary>
        /// After a cook, Orders.json holds more than an empty object. Closing the cafe session must
        /// empty the cache and rewrite all four cache files as "{}".
        /// </summary>
        [Fact]
        public void Cafe_session_closing_clears_the_caches_on_disk_too()
        {
            using (var run = new PluginRun())
            {
                run.Host.NewOrder(1, ("Borscht", 1));
                run.Host.Cook(1);
                Assert.NotEqual("{}", File.ReadAllText(Path.Combine(run.Folder, "Orders.json")));

                run.Host.CloseCafeSession();
                Assert.Empty((JArray)run.Call("get"));
                foreach (var file in new[] { "Orders.json", "Ready.json", "ToServe.json", "Served.json" })
                    Assert.Equal("{}", File.ReadAllText(Path.Combine(run.Folder, file)));
            }
        }

        /// <summary>
        /// Order 1 is split and cached, while order 2 is opened first, so its split is refused and
        /// waits. When the kitchen marks all of order 1's items Served directly on the host, the
        /// display must get "delete" for order 1's kitchen order, and only order 2 may stay cached.
        /// </summary>
        [Fact]
        public void Sync_timer_removes_orders_the_kitchen_has_served_while_a_refused_split_waits()
        {
            using (var run = new PluginRun())
            {
                var order = run.Host.NewOrder(1, ("Borscht", 1));
                run.Host.Cook(1);
                run.Host.NewOrder(2, ("Borscht", 2));
                run.Host.Open(2);
                run.Host.Cook(2);
                var kitchenOrder = KitchenOrder(run, order);
                run.Host.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, kitchenOrder.Items, null, KitchenOrderItemProcessingStatus.Served);

                // Waits twenty seconds, four times the default, for the removal the test name puts
                // on the sync timer.
                run.WaitFor(m => (string)m["method"] == "delete" && (Guid)m["params"] == kitchenOrder.Id, 20);
                Assert.Equal(2, (int)((JArray)run.Call("get")).Single()["Number"]);
            }
        }

        /// <summary>
        /// Each Serve names the status the display shows as its source. Start must give kitchen
        /// Processing1, with the display moved on to Assembled. Assembled must give Processed.
        /// Handed, the last status, must give Served on both the kitchen item and the order item,
        /// after which the dish leaves the cached products.
        /// </summary>
        [Fact]
        public void Serve_moves_a_dish_through_its_statuses_and_serves_it_at_the_last()
        {
            using (var run = new PluginRun())
            {
                var order = run.Host.NewOrder(1, ("Borscht", 1), ("Olivier", 1));
                run.Host.Cook(1);
                var kitchenOrder = KitchenOrder(run, order);
                var dish = Items(run, order)[0].Id;

                // The reply to serve is the plain string "ok".
                Assert.Equal("ok", (string)run.Serve(kitchenOrder.Id, dish, Start));
                Assert.Equal(KitchenOrderItemProcessingStatus.Processing1, KitchenStatus(run, order, dish));
                // The display learns the new status through an "update" notification, not from the
                // reply.
                run.WaitFor(m => (string)m["method"] == "update" && m["params"]["Products"].Any(p => (Guid)p["Status"] == Assembled));

                run.Serve(kitchenOrder.Id, dish, Assembled);
                Assert.Equal(KitchenOrderItemProcessingStatus.Processed, KitchenStatus(run, order, dish));

                run.Serve(kitchenOrder.Id, dish, Handed);
                Assert.Equal(KitchenOrderItemProcessingStatus.Served, KitchenStatus(run, order, dish));
                Assert.Equal(OrderItemStatus.Served, Items(run, order)[0].Status);
                var products = ((JArray)run.Call("get")).Single()["Products"];
                Assert.DoesNotContain(products, p => (Guid)p["Id"] == dish);
            }
        }

        /// <summary>
        /// Serve claims the dish is at Assembled while the plug-in still has it at Start. The
        /// plug-in must resend the order with Start and leave the kitchen item Idle.
        /// </summary>
        [Fact]
        public void Serve_with_a_stale_status_resends_the_order_and_moves_nothing()
        {
            using (var run = new PluginRun())
            {
                var order = run.Host.NewOrder(1, ("Borscht", 1));
                run.Host.Cook(1);
                var kitchenOrder = KitchenOrder(run, order);
                var dish = Items(run, order)[0].Id;
                // Drops earlier messages so the "update" found comes from this Serve.
                run.ClearReceived();

                run.Serve(kitchenOrder.Id, dish, Assembled);
                var update = run.Notification("update");
                Assert.Equal(Start, (Guid)update["params"]["Products"].Single()["Status"]);
                Assert.Equal(KitchenOrderItemProcessingStatus.Idle, KitchenStatus(run, order, dish));
            }
        }

        /// <summary>
        /// Reads states and order types over the socket, then calls the settings loader directly. A
        /// data type the storage lacks must give null and the error log line, and three loads on
        /// another thread must finish within 30 seconds. A broken data file during a timer reload
        /// must be logged while the three statuses already loaded stay.
        /// </summary>
        [Fact]
        public void States_come_from_settings_storage_with_the_host_order_types()
        {
            using (var run = new PluginRun())
            {
                var result = run.Call("states");
                Assert.Equal(new[] { Start, Assembled, Handed }, result["states"].Select(s => (Guid)s["Id"]));
                Assert.Equal(new[] { "Hall", "Takeaway" }, result["orderTypes"].Select(t => (string)t["Name"]));

                Assert.Null(SousChefSettingsForApp.LoadExternalSettings<StatusRecord[]>("SousChefMissing"));
                Assert.True(run.Logged("Ошибка при получении внешних настроек."));

                var loads = new Thread(() => Enumerable.Range(0, 3).Select(i => SousChefSettingsForApp.LoadExternalSettings<StatusRecord[]>("SousChefStatusExtender")).ToList());
                loads.Start();
                // Join returns false if the loads still run after 30 seconds, which fails the test
                // instead of hanging it.
                Assert.True(loads.Join(TimeSpan.FromSeconds(30)));

                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "SousChefStatusExtender.json");
                var statuses = File.ReadAllText(file);
                File.WriteAllText(file, "not json");
                try
                {
                    // Reads the private static timer by reflection; Change(0, 3600000) fires its
                    // callback at once and then hourly. If the field is renamed, GetField gives
                    // null and GetValue throws.
                    var hourly = (Timer)typeof(StatusesSettings).GetField("_syncTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    hourly.Change(0, 3600000);
                    // The predicate ignores the message and checks the log. WaitFor runs it only
                    // against received messages, which here already include the replies to "get"
                    // and "states", so it is evaluated on every poll.
                    run.WaitFor(m => run.Logged("Error while reloading statuses"));
                }
                finally
                {
                    File.WriteAllText(file, statuses);
                }
                // The failed reload must keep the three statuses loaded before it.
                Assert.Equal(3, StatusesSettings.GetStatuses().Count);
            }
        }

        /// <summary>
        /// "cook" is a method the display expects the plug-in not to know, so it must answer
        /// -32601; text that is not JSON must get -32600. Each predicate first checks for an
        /// integer error code, so replies without an error are skipped.
        /// </summary>
        [Fact]
        public void Display_gets_errors_for_an_unknown_method_and_an_unreadable_message()
        {
            using (var run = new PluginRun())
            {
                run.Send("{\"jsonrpc\":\"2.0\",\"method\":\"cook\",\"id\":1}");
                run.Send("not json");
                run.WaitFor(m => m["error"]?["code"].Type == JTokenType.Integer && (int)m["error"]["code"] == -32601);
                run.WaitFor(m => m["error"]?["code"].Type == JTokenType.Integer && (int)m["error"]["code"] == -32600);
            }
        }

        /// <summary>
        /// Starts with pin "0000" instead of PluginRun's default "1111". The split must fail, the
        /// log must name the wrong pin, Host.Running must turn false, and the order keeps its two
        /// portions.
        /// </summary>
        [Fact]
        public void Wrong_pin_fails_the_split_and_shuts_the_plugin_down()
        {
            using (var run = new PluginRun(pin: "0000"))
            {
                var order = run.Host.NewOrder(1, ("Borscht", 2));
                run.Host.Cook(1);

                Assert.True(run.Logged("Incorrect user pin"));
                Assert.False(run.Host.Running);
                Assert.Equal(2, Items(run, order).Single().Amount);
            }
        }
    }
}
