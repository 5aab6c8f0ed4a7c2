/*
 * Subscribes to kitchen order, order, screen and cafe session notifications and keeps the kitchen
 * order cache on the shared WServer in step with them. When a kitchen order changes and its base
 * order is New, each product item with amount above one whose cooking has started is split into
 * single units through edit sessions; a split blocked because the order is in use is parked in a
 * static map and retried on the next screen change. The kitchen order is then re-read and added to
 * or updated in the cache, or removed when its base order is missing or deleted. Closing or
 * deleting an order removes its kitchen orders, closing the cafe session clears the cache, and
 * screen changes record which order is on screen.
 */
using LormeDor.Front.Plugins.SousChef.DTOs;
using LormeDor.Front.Plugins.SousChef.Properties;
using LormeDor.Front.Plugins.SousChef.Transport;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Front.Plugins.SousChef.iiko
{
    internal sealed class SuChiefObserver : IDisposable
    {
        /// <summary>
        /// Each constructed observer replaces this static server, so every instance works with the
        /// one built most recently.
        /// </summary>
        internal static WServer _server { get; set; }

        /// <summary>
        /// Orders whose split hit EntityAlreadyInUseException, keyed by order id; retried on the
        /// next screen change. A later failure for the same order replaces the earlier list.
        /// </summary>
        private static Dictionary<Guid, List<IOrderProductItem>> _failedOrderItems =
            new Dictionary<Guid, List<IOrderProductItem>>();

        /// <summary>
        /// Collects the four notification subscriptions so Dispose can end them in one call.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public SuChiefObserver()
        {

            // The server is created before subscribing because the handlers use it as soon as
            // notifications arrive.
            _server = new WServer();
            _subscriptions.Add(PluginContext.Notifications.KitchenOrderChanged.Subscribe(OnKitchenOrderChanged));
            _subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(OrderClosed));
            _subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));
            _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(OnCafeSessionClosing));
            PluginContext.Log.Info("Observer initiated.");
        }

        private void OrderClosed(EntityChangedEventArgs<IOrder> obj)
        {
            // Every order change arrives here, but only a Closed or Deleted status touches the
            // cache.
            if (obj.Entity.Status == OrderStatus.Closed || obj.Entity.Status == OrderStatus.Deleted)
            {
                // The cache is keyed by kitchen order id, so the order's kitchen orders are removed.
                foreach (var kitchenOrder in PluginContext.Operations.GetKitchenOrders().Where(k => k.BaseOrderId == obj.Entity.Id))
                    WServer.Delete(kitchenOrder.Id);
            }
        }

        private void OnCafeSessionClosing((IReceiptPrinter, IViewManager) obj)
        {
            try
            {
                // A failure while clearing is logged and swallowed so it does not escape the
                // notification handler.
                _server.ClearCache();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error while clearing cache " + e.Message);
            }
        }

        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            IKitchenOrder order = null;
            IOrder baseOrder = null;
            try
            {
                order = args.Entity;

                // Kitchen orders with an empty id are dropped before any lookup or cache change.
                if (order.Id == Guid.Empty)
                {
                    PluginContext.Log.Info("Order with null guid was denied");
                    return;
                }

                // The base order may be null; the handler then skips splitting and, at the end,
                // removes the kitchen order from the cache.
                baseOrder = PluginContext.Operations.TryGetOrderById(order.BaseOrderId);

                PluginContext.Log.Info($"Observing order #{order.Number} with id {order.BaseOrderId} ({order.Id})");
                if (baseOrder != null)
                {
                    if (baseOrder.Status == OrderStatus.New)
                    {
                        try
                        {
                            // Only items with more than one unit, cooking at least started and not
                            // deleted are picked; an item of amount 3 is meant to become three
                            // items of 1.
                            var orderProducts = baseOrder.Items.OfType<IOrderProductItem>()
                                .Where(p => p.Amount > 1 && p.Status >= OrderItemStatus.CookingStarted && !p.Deleted)
                                .ToList();

                            if (orderProducts.Any())
                            {
                                try
                                {
                                    SplitOrderCookingItems(orderProducts, baseOrder);
                                    PluginContext.Log.Info("[Observer] SplitEditsession successfully submited!");
                                }
                                catch (EntityAlreadyInUseException)
                                {
                                    PluginContext.Log.Info($"[Observer] Split operation for order #{baseOrder.Number}({baseOrder.Id})({order.Id}) failed. Order saved and will be processed later.");
                                    // The lock is needed because the screen-change retry loop
                                    // walks and removes entries of the same map.
                                    lock (_failedOrderItems)
                                        _failedOrderItems[baseOrder.Id] = orderProducts;
                                }

                                // The base order is re-read after splitting so the status checks
                                // below see its current state.
                                baseOrder = PluginContext.Operations.GetOrderById(baseOrder.Id);
                            }
                        }
                        catch (Exception exception)
                        {
                            PluginContext.Log.Error("Got error while trying to process item", exception);
                        }
                    }
                    else if (baseOrder.Status == OrderStatus.Bill)
                    {
                        PluginContext.Log.Info($"Could not split items in order with id {baseOrder.Id}({order.Id})," +
                                               " because order status == Bill");
                    }
                }

                // The kitchen order is re-read as well, since splitting changes its items; if it
                // has vanished the handler logs and leaves the cache untouched.
                order = PluginContext.Operations.TryGetKitchenOrderById(order.Id);

                if (order == null)
                {
                    PluginContext.Log.Error($"Got null order from args: {args} Order id: {args.Entity.BaseOrderId}({args.Entity.Id})");
                    return;
                }
                if (baseOrder != null)
                {
                    if (baseOrder.Status == OrderStatus.Deleted)
                    {
                        // A deleted base order takes its kitchen order out of the cache rather
                        // than refreshing it.
                        WServer.Delete(order.Id);
                    }
                    else
                    {
                        PluginContext.Log.Info("Kitchen order products Ids: " + string.Join("; ", order.Items.Select(x => x.BaseOrderItemId)));
                        if (WServer.OrderCache.TryGetById(order.Id, out OrderInfo curOrder))
                        {
                            // The new snapshot is built with the cached entry passed in, and the
                            // cache is written only if one of the compared fields differs from the
                            // cached copy.
                            var newOrder = new OrderInfo(order, "observer 120", curOrder);
                            if (curOrder.Comment != newOrder.Comment ||
                                curOrder.Guests != newOrder.Guests ||
                                curOrder.Id != newOrder.Id ||
                                curOrder.Number != newOrder.Number ||
                                curOrder.OpenTime != newOrder.OpenTime ||
                                curOrder.OrderType != newOrder.OrderType ||
                                curOrder.Products != newOrder.Products ||
                                curOrder.Tables != newOrder.Tables ||
                                curOrder.Waiter != newOrder.Waiter)
                            {
                                _server.AddOrUpdate(order);
                                var str = order.Items.Select(i => i.Id.ToString());
                                PluginContext.Log.Info(
                                    $"Updating orderCache data ORDERID = {order.BaseOrderId}({order.Id}) with ITEMS {string.Join(";", str)}");
                                PluginContext.Log.Info(
                                    "=================================================================================================");
                            }
                        }
                        else
                        {
                            // A kitchen order not cached yet is always added, without any
                            // comparison.
                            _server.AddOrUpdate(order);
                            var str = order.Items.Select(i => i.Id.ToString());
                            PluginContext.Log.Info(
                                $"Adding orderCache data ORDERID = {order.BaseOrderId}({order.Id}) with ITEMS {string.Join(";", str)}");
                            PluginContext.Log.Info(
                                "=================================================================================================");
                        }
                    }
                }
                else
                {
                    // With no base order found, the kitchen order is removed from the cache.
                    WServer.Delete(order.Id);
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"Got error while processing order with id: {order.BaseOrderId}({order.Id})", exception);
            }
        }

        /// <summary>
        /// Splits each listed item in its own edit session, re-fetching the order before every
        /// session so it works on the current version. An EntityModifiedException on any item marks
        /// the pass for repetition, and the whole list is processed again; on the fifth pass the
        /// same exception ends the work with a general error. EntityAlreadyInUseException leaves
        /// both loops: on a first attempt the items are parked in the retry map, during a re-split
        /// it goes back to the caller. Other failures are logged and not rethrown.
        /// </summary>
        public static void SplitOrderCookingItems(List<IOrderProductItem> orderProducts, IOrder order,
            bool isReSplit = false)
        {
            try
            {
                bool isCached;
                // Counts passes over the list; it decides when concurrent-modification retries
                // stop.
                int i = 0;
                do
                {
                    i++;
                    isCached = false;
                    foreach (var p in orderProducts)
                    {
                        order = PluginContext.Operations.TryGetOrderById(order.Id);
                        IEditSession session = PluginContext.Operations.CreateEditSession();
                        PluginContext.Log.Info($"{(isReSplit ? "Re-split" : "Split")} order operations for order #{order.Number}({order.Id})");
                        // For amount 3, j takes the values 3 and 2, so two one-unit splits are
                        // queued in the session before it is submitted.
                        for (decimal j = p.Amount; j > 1; j--)
                        {
                            session.SplitOrderCookingItem(1, order, p);
                        }

                        try
                        {
                            // Credentials are fetched for every submit, so a rejected pin shows up
                            // here as a failure of this item.
                            PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(),
                                session);
                            PluginContext.Log.Info($"{(isReSplit ? "Re-split" : "Split")} operation with item '{p.Product.Name}' completed successfully");
                        }
                        catch (EntityAlreadyInUseException ex)
                        {
                            throw ex;
                        }
                        catch (EntityModifiedException)
                        {
                            // On passes 1 to 4 the pass is marked for repeat; on pass 5 the thrown
                            // exception skips the sibling catch and reaches the outer handler,
                            // which logs it.
                            if (i < 5)
                                isCached = true;
                            else
                                throw new Exception("Exceeded number of attempts to change order.");
                        }
                        catch (Exception ex)
                        {
                            // A rejected pin is recognised by its message text; the plugin is shut
                            // down, and the failure is still logged below.
                            if (ex.Message.Contains("User with provided pin not found"))
                            {
                                PluginContext.Log.Error($"Incorrect user pin\n{ex.Message}");
                                PluginContext
                                    .Shutdown(); // В случае, если передать какое-то значение, то возникает исключение.
                            }

                            // Any other failure for one item is logged and the loop moves on to
                            // the next item.
                            PluginContext.Log.Info($"{(isReSplit ? "Re-split" : "Split")} operation with item {p.Product.Name} failed.\n{ex.Message}");
                        }
                    }

                    PluginContext.Log.Info("SplitEditsession successfully submited!");
                } while (isCached);
            }
            catch (EntityAlreadyInUseException)
            {
                PluginContext.Log.Info($"Split operation for order #{order.Number}({order.Id}) failed. Order saved and will be processed later.");
                // During a re-split the caller already holds this order in the retry map, so it is
                // not added a second time; the exception goes back to the caller, which keeps it.
                if (!isReSplit)
                {
                    lock (_failedOrderItems)
                        _failedOrderItems[order.Id] = orderProducts;
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Handles failures raised outside the per-item submit, such as the
                // attempts-exceeded error, with the same pin check; they are logged and not
                // rethrown.
                if (ex.Message.Contains("User with provided pin not found"))
                {
                    PluginContext.Log.Error($"Incorrect user pin\n{ex.Message}");
                    PluginContext.Shutdown(); // В случае, если передать какое-то значение, то возникает исключение.
                }
                PluginContext.Log.Info($"{(isReSplit ? "Re-split" : "Split")} operation for order #{order.Number}({order.Id}) failed.\n{ex.Message}");
            }
        }

        private void OnScreenChanged(IScreen screen)
        {
            // The timer thread adds entries while this handler retries and removes them, so both
            // hold the map's lock.
            lock (_failedOrderItems)
            {
                if (_failedOrderItems?.Count > 0)
                {
                    // Iterates a copy of the map so entries can be removed inside the loop.
                    foreach (var failedOrder in _failedOrderItems.ToList())
                    {
                        IOrder order = PluginContext.Operations.TryGetOrderById(failedOrder.Key);
                        if (order != null)
                        {
                            try
                            {
                                SplitOrderCookingItems(failedOrder.Value, order, true);
                            }
                            catch (EntityAlreadyInUseException)
                            {
                                // The order stays in the map and is retried on a later screen
                                // change.
                                PluginContext.Log.Info($"Re-split operation for order #{order.Number}({order.Id}) failed. Order saved and will be processed later.");
                                continue;
                            }
                        }

                        // An entry is dropped once its re-split ends without the order being in
                        // use, or when its order no longer exists.
                        _failedOrderItems.Remove(failedOrder.Key);
                    }
                    PluginContext.Log.Info("[Observer] _failedOrderItems processed!");
                }
            }

            // A screen that shows an order stores it as the current order; any other screen clears
            // it and triggers ready-cache processing.
            if (screen is IScreenWithOrder withOrderScreen)
            {
                WServer.CurrentOrder = withOrderScreen.Order;
            }
            else
            {
                WServer.CurrentOrder = null;
                LormeDor.Front.Plugins.SousChef.Transport.WServer.ProcessReadyCache();
            }
        }

        public void Dispose()
        {
            // Subscriptions are ended before the shared server is disposed, so no new notification
            // reaches a disposed server.
            _subscriptions.Dispose();
            _server.Dispose();
            PluginContext.Log.Info(GetType() + " disposed");
        }
    }
}
