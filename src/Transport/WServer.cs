/*
 * Keeps several file-backed caches of kitchen orders in step with the front's kitchen orders, and
 * moves dish items through per-product status steps on request. The constructor loads four caches,
 * prunes finished orders, seeds the order cache from open kitchen orders and starts a 15-second
 * timer. Each timer tick splits cooking items whose amount is above one, refreshes cached orders
 * and drops cached orders that no longer need processing. Status requests go from
 * TryMoveProductsToNextStatus to Move, which uses SubMove and the ready cache; ProcessReadyCache
 * then marks queued items Served. All cache state is static and is shared by the timer thread, the
 * screen handler and static callers; adds, static updates and deletes are announced through
 * RPCServer.Notify as "new", "update" or "delete".
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Newtonsoft.Json;
using LormeDor.Front.Plugins.SousChef.DTOs;
using LormeDor.Front.Plugins.SousChef.iiko;
using LormeDor.Front.Plugins.SousChef.Services;
using LormeDor.Front.Plugins.SousChef.Utils;


namespace LormeDor.Front.Plugins.SousChef.Transport
{
    /// <summary>
    /// The instance owns only the screen subscription and the timer. Every cache is a static field
    /// that the constructor reassigns, so static members work on whatever the latest constructed
    /// instance loaded.
    /// </summary>
    class WServer : IDisposable
    {
        /// <summary>
        /// Cached orders keyed by kitchen order Id, created over "Orders.json". The AddOrUpdate
        /// overloads and Move write it, Delete and the timer remove from it, and
        /// ConstructGetResponse returns its contents.
        /// </summary>
        public static OrderCache<OrderInfo> OrderCache;
        /// <summary>
        /// Holds the order of the last screen shown when that screen carried an order, and null
        /// otherwise. Only the constructor and OnScreenChanged set it.
        /// </summary>
        public static IOrder CurrentOrder;

        /// <summary>
        /// Per kitchen order Id, the product ids waiting to be marked Served (Unprocessed) and
        /// those already sent (Processed). ProcessReadyCache deletes an entry once its status call
        /// succeeds.
        /// </summary>
        private static OrderCache<ReadyCacheData> _readyCache { get; set; }
        /// <summary>
        /// Per kitchen order Id, product ids added by AddProductsToServe. The kitchen-order
        /// AddOrUpdate removes ids whose front order item has reached Served.
        /// </summary>
        private static OrderCache<List<Guid>> _productsToServe { get; set; }
        /// <summary>
        /// Per kitchen order Id, the products Move has already served. Move checks this list so
        /// that a product is not queued for serving twice.
        /// </summary>
        private static OrderCache<List<Guid>> _servedOrdersProducts { get; set; }

        /// <summary>
        /// Kept in a field so Dispose can stop the periodic sync.
        /// </summary>
        private Timer _compateCacheAndIikoOrdersTimer { get; set; }
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Re-entry guard for ProcessReadyCache; it is set on entry and cleared at the end of a
        /// pass.
        /// </summary>
        private static bool _processingReadyCache;
        /// <summary>
        /// Splits rejected because the order was in use, keyed by front order id. A later failure
        /// for the same order overwrites the stored item list. The timer thread fills it and
        /// OnScreenChanged drains it.
        /// </summary>
        private static Dictionary<Guid, List<IOrderProductItem>> _failedOrderItems = new Dictionary<Guid, List<IOrderProductItem>>();

        /// <summary>
        /// The order of steps matters. The caches must exist before CheckCache and the seeding loop
        /// read them. Any exception is logged and swallowed, so the steps after the failing one
        /// never run; for example, if CheckCache throws, no timer is started.
        /// </summary>
        public WServer()
        {
            try
            {
                _subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));

                CurrentOrder = null;
                _processingReadyCache = false;
                // Each cache is given its own file name, and OrderCache must be loaded before
                // CheckCache prunes it.
                _productsToServe = new OrderCache<List<Guid>>("ToServe.json");
                _readyCache = new OrderCache<ReadyCacheData>("Ready.json");
                OrderCache = new OrderCache<OrderInfo>("Orders.json");
                _servedOrdersProducts = new OrderCache<List<Guid>>("Served.json");
                // Removes cached orders whose front order is no longer New and whose kitchen items
                // are all Served, so they are not seeded again below.
                CheckCache(ref OrderCache);

                // IIKO IOS App not updated kitchen statuses after 01_atOpen
                _compateCacheAndIikoOrdersTimer = new Timer(CompateCacheAndIikoOrdersTimerCallBack, null, 15000, 15000);

                // Seeds only kitchen orders with a non-empty Id whose front order still exists and
                // is New; closed orders are left to CheckCache.
                foreach (var kitchenOrder in PluginContext.Operations.GetKitchenOrders().Where(o => o.Id != Guid.Empty))
                {
                    var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                    if (order != null && order.Status == OrderStatus.New)
                    {
                        OrderInfo cachedOrder;
                        // A cached order is rebuilt from the live kitchen order with the cached
                        // entry passed in. The static AddOrUpdate then copies the fields onto the
                        // cached instance and notifies "update".
                        if (OrderCache.TryGetById(kitchenOrder.Id, out cachedOrder))
                        {
                            var orderInfo = new OrderInfo(kitchenOrder, "legacy 57", cachedOrder);
                            AddOrUpdate(orderInfo);
                            var ids = orderInfo.Products.Select(i => i.Id.ToString());
                            PluginContext.Log.Info($"Updating orderCache data ORDER #{orderInfo.Number}({kitchenOrder.BaseOrderId})({orderInfo.Id}) with ITEMS {String.Join(";", ids)}");
                        }
                        else
                        {
                            // В оркестраторе всегда показывать блюда со статусом НЕ_НАЧИНАТЬ и другими их вернуть обратно
                            // Но распил все равно нужно сделать. В iiko когда распил сделан, она все равно закрывает цикл
                            // Тут удалять ничего не нужно. Просто передать статусы из iiko в оркестратор
                            AddOrUpdate(kitchenOrder);
                            var ids = kitchenOrder.Items.Select(i => i.Id.ToString());
                            PluginContext.Log.Info($"Adding orderCache data ORDER #{kitchenOrder.Number}({kitchenOrder.BaseOrderId})({kitchenOrder.Id}) with ITEMS {String.Join(";", ids)}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("WServer consructing error", e);
            }
        }

        /// <summary>
        /// Stops the screen handler and the 15-second timer when the plugin stops.
        /// </summary>
        public void Dispose()
        {
            _subscriptions.Dispose();
            // The timer may be null if the constructor threw before creating it, hence the
            // null-conditional.
            _compateCacheAndIikoOrdersTimer?.Dispose();
        }

        // Таймер, который раз в 15 секунд делает распил позиций открытых заказов и синхронизирует кэш с кухонными заказами
        // Также завершает обработку блюд для которых удачно сделан распил
        private void CompateCacheAndIikoOrdersTimerCallBack(Object placeholder)
        {
            // An exception escaping a System.Threading.Timer callback ends the process, so the
            // whole pass is wrapped and logged. An exception other than
            // EntityAlreadyInUseException ends the current tick, so the remaining orders and the
            // cleanup wait for the next tick.
            try
            {
                // Snapshot of kitchen order ids, skipping empty ids. The rest of the pass works on
                // this list, not on live data.
                var iikoOrderIDs = PluginContext.Operations.GetKitchenOrders().Where(o => o.Id != Guid.Empty)
                    .Select(o => o.Id).ToList();
                var kitchenOrdersToProcess = new List<Guid>();
                // Collects the orders that still have at least one item that is neither Served nor
                // deleted. The break adds each id once: items [Served, deleted, Idle] add the
                // order when the loop reaches the third item.
                foreach (var iikoOrderID in iikoOrderIDs)
                {
                    var order = PluginContext.Operations.TryGetKitchenOrderById(iikoOrderID);
                    if (order != null)
                    {
                        foreach (var item in order.Items)
                        {
                            // IIKO - Готовится|Приготовлено|Готово
                            // Оркестратора - Начать|Собрано|Выдано
                            if (item.ProcessingStatus != KitchenOrderItemProcessingStatus.Served &&
                                item.Deleted == false)
                            {
                                kitchenOrdersToProcess.Add(iikoOrderID);
                                break;
                            }
                        }
                    }
                }

                // Блюда в заказе со статусом "Неготовится" - это не лечит распил, они намеренно помечены.
                // Поэтому приходится такие блюда проигнорировать перед поиском пересечений cache и iikoOrders
                iikoOrderIDs = iikoOrderIDs.Intersect(kitchenOrdersToProcess).ToList();
                // Cached ids are read before the refresh loop, so an order that loop adds as new
                // is not in this list and cannot be cleaned up in the same tick.
                var cacheOrderIds = OrderCache.GetOrders().Select(o => o.Id).ToList();

                // iiko order ID that match both cached order and order that require processing by plugin it can happen on accident
                var matchedOrderIDs = iikoOrderIDs.Intersect(cacheOrderIds).ToList();

                foreach (var orderId in iikoOrderIDs)
                {
                    var kitchenOrder = PluginContext.Operations.GetKitchenOrderById(orderId);
                    // Orders without a front order link are skipped entirely, including the
                    // refresh.
                    if (kitchenOrder.Id != Guid.Empty && kitchenOrder.BaseOrderId != Guid.Empty)
                    {
                        var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                        if (order != null)
                        {
                            if (order.Status == OrderStatus.New)
                            {
                                // Picks product items with an amount above 1, a status at or after
                                // CookingStarted in enum order, and not deleted. An item with
                                // amount 3 that is cooking is picked; an item with amount 1 never
                                // is.
                                var productsToSplit = order.Items.OfType<IOrderProductItem>().Where(p =>
                                    p.Amount > 1M && p.Status >= OrderItemStatus.CookingStarted && !p.Deleted).ToList();

                                if (productsToSplit.Any())
                                {
                                    try
                                    {
                                        // If the order is in use, the catch below queues the same
                                        // item list, which OnScreenChanged retries on the next
                                        // screen change.
                                        SuChiefObserver.SplitOrderCookingItems(productsToSplit, order);
                                        PluginContext.Log.Info($"[LegacyService] SplitEditsession for order #{order.Number}({order.Id}) successfully submited!");
                                    }
                                    catch (EntityAlreadyInUseException e)
                                    {
                                        // Лечит если в заказ сидит недокассир. Если совпадения продуктов в обоих
                                        // продуктах на распил - пытаемся в следующий раз
                                        PluginContext.Log.Info($"[LegacyService] Split operation for order #{order.Number}({order.Id}) failed. Order saved and will be processed later.");
                                        // Lock shared with OnScreenChanged, which runs on a
                                        // different thread.
                                        lock (_failedOrderItems)
                                            _failedOrderItems[order.Id] = productsToSplit;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A missing front order is logged, and the kitchen order is still
                            // refreshed into the cache below.
                            PluginContext.Log.Error($"Couldn't find base order with id {kitchenOrder.BaseOrderId}({kitchenOrder.Id})");
                        }
                        // После удачного распила - рефрешим данные из позиции iiko в cache оркестратора
                        // Синхронизируем статусы
                        kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                        if (kitchenOrder != null)
                        {
                            // Refreshes or adds the cached entry. An order whose items are all
                            // Served or deleted is left alone here and removed by the cleanup
                            // below.
                            AddOrUpdate(kitchenOrder);
                        }
                    }
                }

                // Необходимо сделать, если продукты сами убрались из kitchen order по истечении времени от last sale
                // Возможна ситуация, когда ноды из кэша еще не запилили в iiko, но уже передали в оркестратор и тогда мы их не найдем
                // Для исключения удаляем only matched

                var cacheOrderIdsForCleanUp = cacheOrderIds.Except(matchedOrderIDs);
                foreach (var id in cacheOrderIdsForCleanUp.ToList())
                {
                    Delete(id);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"CompateCacheAndIikoOrdersTimerCallBack error {e}");
            }
        }

        /// <summary>
        /// Runs on every screen change. It first retries queued splits, then records the current
        /// order, and when the screen carries no order it flushes the ready cache.
        /// </summary>
        private void OnScreenChanged(IScreen screen)
        {
            // Очередь на распил. В момент распила не может быть нахождения в редактировании заказа на РМК
            // The timer thread adds entries while this handler retries and removes them, so both
            // hold the map's lock.
            lock (_failedOrderItems)
            {
                if (_failedOrderItems?.Count > 0)
                {
                    // Iterates a copy so entries can be removed inside the loop.
                    foreach (var failedOrder in _failedOrderItems.ToList())
                    {
                        var order = PluginContext.Operations.TryGetOrderById(failedOrder.Key);
                        // When the front order no longer exists, the entry falls through to Remove
                        // and is dropped without a retry.
                        if (order != null)
                        {
                            try
                            {
                                SuChiefObserver.SplitOrderCookingItems(failedOrder.Value, order, true);
                            }
                            catch (EntityAlreadyInUseException e)
                            {
                                PluginContext.Log.Info($"Re-split operation for order #{order.Number}({order.Id}) failed. Order saved and will be processed later.");
                                // An order still in use keeps its entry for the next screen
                                // change.
                                continue;
                            }
                        }
                        _failedOrderItems.Remove(failedOrder.Key);
                    }
                    // Logged after every pass, even if some entries stayed queued.
                    PluginContext.Log.Info("[LegacyService] _failedOrderItems processed!");
                }
            }

            if (screen is IScreenWithOrder)
            {
                CurrentOrder = (screen as IScreenWithOrder).Order;
            }
            else
            {
                CurrentOrder = null;
                // The ready cache is flushed only when the screen carries no order.
                ProcessReadyCache();
            }
        }

        // Метод тупо дата сейва в старом коде его не было проверки удачно распиленного заказа, т.к. он закрылся
        // Вызывается 1 раз в самом начале инициализации плагина
        private void CheckCache(ref OrderCache<OrderInfo> orderCache)
        {
            // Runs once, during construction. It collects kitchen orders whose front order exists
            // but is no longer New. A cached entry is deleted directly in the cache, with no
            // "delete" notify, only when every item is Served. A kitchen order with no items also
            // passes All and is deleted.
            var kitchenOrders = PluginContext.Operations.GetKitchenOrders();
            var cachedDeliveredOrders = new List<IKitchenOrder>();
            foreach (var x in kitchenOrders)
            {
                var order = PluginContext.Operations.TryGetOrderById(x.BaseOrderId);
                // 25.10.16 Существует баг - кеш плагина не очищается, после того как наливка добита.
                // Если линейка сдерживает зал - то заказ закрывается через них, плагин не проверяет это
                if (order != null && order.Status != OrderStatus.New)
                {
                    cachedDeliveredOrders.Add(x);
                }
            }
            foreach (var order in cachedDeliveredOrders)
            {
                OrderInfo orderInfo;
                // Kitchen orders that were never cached are skipped.
                if (!orderCache.TryGetById(order.Id, out orderInfo)) continue;

                if (order.Items.All(i => i.ProcessingStatus == KitchenOrderItemProcessingStatus.Served))
                {
                    orderCache.Delete(order.Id);
                    PluginContext.Log.Info($"Deleting orderCache data ORDER #{order.Number}({order.BaseOrderId})({order.Id})");
                    PluginContext.Log.Info("=================================================================================================");
                }
            }
        }

        /// <summary>
        /// Empties all four caches and sends no notify. If one Clear throws, the caches cleared
        /// before it stay empty and the rest keep their data; only the message is logged.
        /// </summary>
        public void ClearCache()
        {
            try
            {
                _readyCache.Clear();
                _productsToServe.Clear();
                _servedOrdersProducts.Clear();
                OrderCache.Clear();
                PluginContext.Log.Info("Cacahe successfully cleared!");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Cache clearing failed! \n" + e.Message);
            }
        }

        /// <summary>
        /// Entry point for a status request. sourceStatus is the status the caller sees the
        /// products in, and Move rejects the request if the cache disagrees. For an uncached order,
        /// Delete is called only when the kitchen order is gone, and Delete does nothing unless the
        /// id is cached. An existing kitchen order that is not cached is only logged.
        /// </summary>
        public static void TryMoveProductsToNextStatus(Guid orderId, List<Guid> productIds, Guid sourceStatus)
        {
            try
            {
                OrderInfo value;
                OrderCache.TryGetById(orderId, out value);
                if (value != null)
                {
                    Move(orderId, value, productIds, sourceStatus);
                }
                else
                {
                    var kitchenCurOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                    if (kitchenCurOrder == null)
                    {
                        Delete(orderId);
                        PluginContext.Log.Error($"Couldn't find kitchen order with id {orderId}");
                    }
                    else
                    {
                        PluginContext.Log.Error($"Found unknown order #{kitchenCurOrder.Number} with id {orderId}({kitchenCurOrder.Id}) ");
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error TryMoveProductsToNextStatus", e);
            }
        }

        /// <summary>
        /// For every requested, non-deleted product that has statuses, sets the matching kitchen
        /// item to Idle offset by the product's position in its own status list. Move calls it
        /// after advancing a product, so the position is the new one. It walks all requested
        /// products of the order, not only the one being advanced.
        /// </summary>
        private static void SubMove(Guid orderId, OrderInfo order, List<Guid> productIds)
        {
            try
            {
                // Read fresh from the kitchen; when it is null, no kitchen status is changed.
                IKitchenOrder kitchenOrderEdit = PluginContext.Operations.TryGetKitchenOrderById(orderId);

                foreach (var product in order.Products.Where(p => !p.IsDeleted))
                {
                    if (!productIds.Contains(product.Id))
                        continue;
                    if (!product.Statuses.Any())
                        continue;

                    // Example: Statuses [s0, s1, s2, s3] with Status s2 gives index 2, and the
                    // kitchen item is set to Idle + 2.
                    var currentStatusIndex = product.Statuses.IndexOf(product.Status);
                    List<IKitchenOrderModifierItem> modifiers = new List<IKitchenOrderModifierItem>();

                    if(kitchenOrderEdit!=null)
                    {
                        // Cached product ids are compared with the kitchen item's BaseOrderItemId,
                        // not with the kitchen item's own Id.
                        IKitchenOrderCookingItem itemToMove = (kitchenOrderEdit.Items).FirstOrDefault(p => p.BaseOrderItemId == product.Id);

                        try
                        {
                            PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                kitchenOrderEdit,
                                new List<IKitchenOrderCookingItem> { itemToMove },
                                modifiers,
                                KitchenOrderItemProcessingStatus.Idle + currentStatusIndex
                            );

                            PluginContext.Log.Info($"ChangeKitchenOrderItemsProcessingStatus kitchen product {itemToMove.Id} of order #{kitchenOrderEdit.Number}({kitchenOrderEdit.BaseOrderId})({kitchenOrderEdit.Id})");
                        }
                        catch (Exception e)
                        {
                            // A failure on one item is logged and the loop moves on to the next
                            // product.
                            PluginContext.Log.Error("Er Move => ChangeKitchenOrderItemsProcessingStatus => Processed", e);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error SubMove ", e);
            }
        }

        /// <summary>
        /// Works on the cached OrderInfo and mutates its product objects in place. Products that
        /// were not requested are kept as they are. A requested product in its last status is
        /// recorded as served, queued in the ready cache and dropped from the order's list. Other
        /// requested products advance one status and are kept. Products without statuses are served
        /// directly. The order is then saved and notified, and the ready cache is flushed.
        /// </summary>
        private static void Move(Guid orderId, OrderInfo order, List<Guid> productIds, Guid sourceStatus)
        {
            try
            {
                IKitchenOrder kitchenOrderEdit = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                var productsToReadyCache = new List<Guid>();
                var products = order.Products;
                var productsToAdd = new List<Product>();
                List<Guid> servedcOrdersProducts;
                // Null when nothing has been served for this order yet; it is created on first use
                // below.
                _servedOrdersProducts.TryGetById(orderId, out servedcOrdersProducts);

                // Deleted products are filtered out here and never reach productsToAdd, so they
                // vanish from the cached order.
                foreach (var product in products.Where(p => !p.IsDeleted))
                {
                    if (!productIds.Contains(product.Id))
                    {
                        productsToAdd.Add(product);
                        continue;
                    }

                    // Получаем данные по продукту из orderCache оркестратора
                    if (product.Statuses.Any())
                    {
                        // Note: Последний статус продукта в наборе доступных статусов - это состояние выдачи
                        var lastStatus = product.Statuses.Last();
                        // A status mismatch stops the whole call without saving the cached order,
                        // and resends the cached order as "update".
                        if (product.Status != sourceStatus)
                        {
                            PluginContext.Log.Info($"Products status {product.Status} is not equal products status from request.");
                            RPCServer.Notify("update", order);
                            return;
                        }

                        // A product with an empty status, or one already served, is neither kept
                        // nor served again, so it simply drops out of the order's list.
                        if (product.Status == Guid.Empty || (servedcOrdersProducts != null && servedcOrdersProducts.Contains(product.Id)))
                        {
                            // Если статус отсутствует - продукт готов, но обработать напрямую не можем из-за блокировки
                            // ObjectLockHelper.TryExecuteInEmptyContext
                            // Пытаемся обработать ранее
                            // В servedcOrdersProducts для заказа добавляем только статус = statuses.Last()
                            PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was served earlier");
                        }
                        else if (product.Status == lastStatus)
                        {
                            // Persisted right away, so a repeat request finds the product in the
                            // served list.
                            if (servedcOrdersProducts == null)
                                servedcOrdersProducts = new List<Guid>();
                            servedcOrdersProducts.Add(product.Id);
                            _servedOrdersProducts.AddOrUpdate(orderId, servedcOrdersProducts);
                            productsToReadyCache.Add(product.Id);
                            PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was served");
                        }
                        else
                        {
                            // Note: Смещение - стоит учесть, что оно должно быть определенным. (+1)
                            var nextStatus = product.Statuses[product.Statuses.IndexOf(product.Status) + 1];
                            PluginContext.Log.Info($"Product {product.Id} |{product.Name}| will be moved to state {nextStatus}");
                            List<IKitchenOrderModifierItem> modifiers = new List<IKitchenOrderModifierItem>();

                            // Set before SubMove so that SubMove reads the new position.
                            product.Status = nextStatus;

                            if(kitchenOrderEdit!=null)
                            {
                                IKitchenOrderCookingItem itemToMove = (kitchenOrderEdit.Items).FirstOrDefault(p => p.BaseOrderItemId == product.Id);

                                // Moving to a middle status goes through SubMove. Example with [a,
                                // b, c]: a to b sets the kitchen item to Idle + 1, while b to c
                                // skips SubMove and uses the Processed call below.
                                if (product.Status != lastStatus) SubMove(orderId, order, productIds);

                                // Reaching the last status marks the kitchen item Processed unless
                                // it already is. The product stays cached in status c, and a later
                                // request with source c serves it.
                                if (product.Status == lastStatus && itemToMove != null
                                    && itemToMove.ProcessingStatus != KitchenOrderItemProcessingStatus.Processed)
                                {
                                    try
                                    {
                                        PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                                        kitchenOrderEdit, new List<IKitchenOrderCookingItem> { itemToMove }, modifiers, KitchenOrderItemProcessingStatus.Processed
                                        );

                                        PluginContext.Log.Info($"ChangeKitchenOrderItemsProcessingStatus kitchen product {itemToMove.Id} of order #{kitchenOrderEdit.Number}({kitchenOrderEdit.BaseOrderId})({kitchenOrderEdit.Id})");
                                    }
                                    catch (Exception e)
                                    {
                                        PluginContext.Log.Error("Er Move => ChangeKitchenOrderItemsProcessingStatus => Processed", e);
                                    }
                                }
                                
                                PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was moved to state {product.Status}");
                            }

                            // Kept even when the kitchen order is missing, so the advanced status
                            // is still saved.
                            productsToAdd.Add(product);
                        }
                    }
                    else
                    {
                        // Если статус отсутствует - продукт готов, но обработать напрямую не можем из-за блокировки
                        // ObjectLockHelper.TryExecuteInEmptyContext
                        // Пытаемся обработать ранее
                        if (product.Status == Guid.Empty || (servedcOrdersProducts != null && servedcOrdersProducts.Contains(product.Id)))
                        {
                            PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was served earlier");
                        }
                        else
                        {
                            if (servedcOrdersProducts == null)
                                servedcOrdersProducts = new List<Guid>();
                            servedcOrdersProducts.Add(product.Id);
                            _servedOrdersProducts.AddOrUpdate(orderId, servedcOrdersProducts);
                            productsToReadyCache.Add(product.Id);
                            PluginContext.Log.Info($"Product {product.Id} |{product.Name}| was served");
                        }
                    }
                }

                // The new list holds only the unrequested and advanced products; served, dropped
                // and deleted ones are gone.
                order.Products = productsToAdd.ToArray();
                // Goes through the static overload, which notifies "update".
                AddOrUpdate(order);
                var ids = order.Products.Select(i => i.Id.ToString());
                PluginContext.Log.Info($"Adding or updating orderCache data ORDER #{order.Number}({order.Id}) with ITEMS {String.Join(";", ids)}");
                if (productsToReadyCache.Any())
                    AddProductsToReadyCache(orderId, productsToReadyCache);
                // Runs even when nothing was queued, which also flushes entries left by earlier
                // calls.
                ProcessReadyCache();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error Move ", e);
            }
        }

        /// <summary>
        /// Appends without de-duplication: a stored [p1] plus [p1, p2] becomes [p1, p1, p2]. The
        /// list is saved under the order id each time.
        /// </summary>
        public static void AddProductsToServe(Guid orderId, List<Guid> products)
        {
            List<Guid> productsInCache;
            _productsToServe.TryGetById(orderId, out productsInCache);
            if (productsInCache == null)
            {
                productsInCache = new List<Guid>();
            }
            productsInCache.AddRange(products);
            _productsToServe.AddOrUpdate(orderId, productsInCache);
        }

        /// <summary>
        /// Queues only when both the kitchen order and its front order exist; otherwise it logs and
        /// drops the products.
        /// </summary>
        public static void AddProductsToReadyCache(Guid orderId, List<Guid> products)
        {
            var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
            if (kitchenOrder != null)
            {
                var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                if (order != null)
                {
                    PluginContext.Log.Info($"Adding order #{order.Number}({order.Id}) to ready cache");
                    ReadyCacheData readyCacheData;
                    _readyCache.TryGetById(orderId, out readyCacheData);
                    if (readyCacheData == null)
                    {
                        // A new entry stores the passed list itself as Unprocessed, and takes its
                        // number from the front order.
                        readyCacheData = new ReadyCacheData
                        {
                            OrderNumber = order.Number,
                            Unprocessed = products,
                            Processed = new List<Guid>()
                        };
                    }
                    else
                    {
                        if (readyCacheData.Processed == null)
                        {
                            readyCacheData.Processed = new List<Guid>();
                        }
                        // New ids are checked against Unprocessed only, so an id already in
                        // Processed can be queued again.
                        foreach (var product in products)
                        {
                            if (!readyCacheData.Unprocessed.Contains(product))
                            {
                                readyCacheData.Unprocessed.Add(product);
                            }
                        }
                    }
                    _readyCache.AddOrUpdate(orderId, readyCacheData);
                }
                else
                {
                    PluginContext.Log.Error($"Order #{kitchenOrder.Number}({kitchenOrder.BaseOrderId}) not found");
                }
            }
            else
            {
                PluginContext.Log.Error($"Kitchen order with id {orderId} not found");
            }
        }

        // Эта штука не reentrant, заказ был закрыт мы сделали AddProductsToReadyCache,
        // а потом ждали 500мс в UpdateState. К этому моменту, обработчик кэша уже закончил работать (т.к. делает await в конце)
        // и set'нул _processingReadyCache = false
        // и мы начинаем второй раз выдавать статус "готов"
        public static void ProcessReadyCache()
        {
            // Marks all queued items of each entry Served in a single call per kitchen order.
            if (_processingReadyCache)
                return;
            _processingReadyCache = true;
            // Список заказов, которые были полностью обработаны
            var processed = new List<Guid>();
            PluginContext.Log.Info("Processing ready cache:");
            foreach (var cacheItem in _readyCache)
            {
                try
                {
                    var kitchenOrder = PluginContext.Operations.GetKitchenOrderById(cacheItem.Key);
                    var productsToUpdate = new List<IKitchenOrderCookingItem>();
                    var productsModifiers = new List<IKitchenOrderModifierItem>();
                    var unprocessed = cacheItem.Value.Unprocessed;
                    // Список уже обработанных позиций, чтобы перенести их из Unprocessed в Processed
                    var processedProducts = new List<Guid>();

                    // Ids with no matching kitchen item still count as processed, so they leave
                    // the queue without any status change.
                    foreach (var productId in unprocessed)
                    {
                        PluginContext.Log.Info($"Processing {productId}");
                        var itemToMove = kitchenOrder.Items.FirstOrDefault(p => p.BaseOrderItemId == productId);
                        if (itemToMove != null)
                        {
                            productsToUpdate.Add(itemToMove);
                         }
                        // Processed is filled before the status call. If that call throws, the ids
                        // stay in Unprocessed for the next pass while Processed already holds
                        // them.
                        cacheItem.Value.Processed.Add(productId);
                        processedProducts.Add(productId);
                    }
                    PluginContext.Operations.ChangeKitchenOrderItemsProcessingStatus(
                        kitchenOrder, productsToUpdate, productsModifiers, KitchenOrderItemProcessingStatus.Served);
                    // Removed after the loop, because Unprocessed is being enumerated above.
                    foreach (var productId in processedProducts)
                    {
                        cacheItem.Value.Unprocessed.Remove(productId);
                    }
                    processed.Add(cacheItem.Key);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("Failed to process ready product from cache. Fix logic", e);
                }
            }
            // Entries are deleted after the enumeration of _readyCache has finished, not during
            // it.
            foreach (var processedOrder in processed)
            {
                _readyCache.Delete(processedOrder);
            }
            _processingReadyCache = false;
        }

        /// <summary>
        /// Does nothing unless the id is cached, so repeated calls send a single "delete".
        /// </summary>
        public static void Delete(Guid kitchenOrderId)
        {
            if (!OrderCache.Contains(kitchenOrderId)) return;
            OrderCache.Delete(kitchenOrderId);
            PluginContext.Log.Info($"Deleating orderCache data ORDERID = {kitchenOrderId}");
            RPCServer.Notify("delete", kitchenOrderId);
        }

        /// <summary>
        /// Event-handler signature; it forwards the changed order to clients as "update".
        /// </summary>
        public static void NotifyUpdate(object sender, OrderInfoChangedEventArgs e)
        {
            RPCServer.Notify("update", e.Order);
        }

        /// <summary>
        /// Returns the cached orders as GetOrders produces them.
        /// </summary>
        public static List<OrderInfo> ConstructGetResponse()
        {
            return OrderCache.GetOrders();
        }

        // Cached to orchesrator
        public static void AddOrUpdate(OrderInfo orderInfo)
        {
            // An existing entry is updated field by field on the same instance, so any holder of
            // that reference sees the change. Number and any other field not listed keep their
            // cached values. The notify sends the incoming object, not the edited one. Errors are
            // logged and swallowed.
            try
            {
                OrderInfo orderInfoToEdit;
                OrderCache.TryGetById(orderInfo.Id, out orderInfoToEdit);
                if (orderInfoToEdit != null)
                {
                    orderInfoToEdit.Id = orderInfo.Id;
                    orderInfoToEdit.OrderType = orderInfo.OrderType;
                    orderInfoToEdit.Waiter = orderInfo.Waiter;
                    orderInfoToEdit.OpenTime = orderInfo.OpenTime;
                    orderInfoToEdit.Products = orderInfo.Products;
                    orderInfoToEdit.Tables = orderInfo.Tables;
                    orderInfoToEdit.Guests = orderInfo.Guests;
                    PluginContext.Log.Info("Updating cached order: " + JsonConvert.SerializeObject(orderInfoToEdit));
                    OrderCache.AddOrUpdate(orderInfoToEdit.Id, orderInfoToEdit);
                    RPCServer.Notify("update", orderInfo);
                }
                else
                {
                    PluginContext.Log.Info("Adding new order to cache: " + JsonConvert.SerializeObject(orderInfo));
                    OrderCache.AddOrUpdate(orderInfo.Id, orderInfo);
                    RPCServer.Notify("new", orderInfo);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("AddOrUpdate error", ex);
            }
        }

        /// <summary>
        /// Two steps. First, ids of front order items that reached Served are removed from
        /// _productsToServe. Then, if any kitchen item is still pending, the cached entry is
        /// refreshed, or a new one is added. When nothing is pending, the cache is left untouched
        /// for the timer's cleanup.
        /// </summary>
        public void AddOrUpdate(IKitchenOrder kitchenOrder)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);
                if (order != null)
                {
                    List<Guid> productsToServed;
                    _productsToServe.TryGetById(kitchenOrder.Id, out productsToServed);
                    // The trimmed list is saved after each removal.
                    foreach (var product in order.Items.OfType<IOrderProductItem>().Where(p => p.Status == OrderItemStatus.Served))
                    {
                        if (productsToServed != null && productsToServed.Contains(product.Id))
                        {
                            PluginContext.Log.Info($"Removing product {product.Id} from order {kitchenOrder.Id}.");
                            productsToServed.Remove(product.Id);
                            _productsToServe.AddOrUpdate(kitchenOrder.Id, productsToServed);
                        }
                    }
                }

                // An item is pending when its status value is 0 or more, it is not Served and it
                // is not deleted.
                if (kitchenOrder.Items.Where(i => i.ProcessingStatus >= 0 && i.ProcessingStatus != KitchenOrderItemProcessingStatus.Served && !i.Deleted).Any())
                {
                    OrderInfo value;
                    OrderCache.TryGetById(kitchenOrder.Id, out value);
                    if (value != null)
                    {
                        // Ready ids, both queued and already sent, are passed to the OrderInfo
                        // constructor together with the cached entry.
                        var productsRedyToServe = new List<Guid>();
                        ReadyCacheData readyCacheData;
                        _readyCache.TryGetById(kitchenOrder.Id, out readyCacheData);
                        if (readyCacheData != null)
                        {
                            productsRedyToServe.AddRange(readyCacheData.Unprocessed);
                            productsRedyToServe.AddRange(readyCacheData.Processed);
                        }
                        var newOrderInfo = new OrderInfo(kitchenOrder, "lagacy 567", value, productsRedyToServe);
                        if (value.Id != newOrderInfo.Id)
                        {
                            value.Id = newOrderInfo.Id;
                        }
                        if (value.OrderType != newOrderInfo.OrderType)
                        {
                            value.OrderType = newOrderInfo.OrderType;
                        }
                        if (value.Waiter != newOrderInfo.Waiter)
                        {
                            value.Waiter = newOrderInfo.Waiter;
                        }
                        if (value.OpenTime != newOrderInfo.OpenTime)
                        {
                            value.OpenTime = newOrderInfo.OpenTime;
                        }
                        if (value.Products != newOrderInfo.Products)
                        {
                            value.Products = newOrderInfo.Products;
                        }
                        if (value.Tables != newOrderInfo.Tables)
                        {
                            value.Tables = newOrderInfo.Tables;
                        }
                        if (value.Guests != newOrderInfo.Guests)
                        {
                            value.Guests = newOrderInfo.Guests;
                        }
                        // The refreshed entry is saved without a notify, unlike the static
                        // overload.
                        OrderCache.AddOrUpdate(kitchenOrder.Id, value);
                    }
                    else
                    {
                        var orderInfo = new OrderInfo(kitchenOrder, "legacy 581", null);
                        // An entry with an empty Id is never stored or announced.
                        if (orderInfo.Id != Guid.Empty)
                        {
                            OrderCache.AddOrUpdate(orderInfo.Id, orderInfo);
                            RPCServer.Notify("new", orderInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("AddOrUpdate error", ex);
            }
        }
    }
}
