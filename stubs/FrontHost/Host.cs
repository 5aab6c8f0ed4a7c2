// Stand-in front host: keeps the restaurant's orders and kitchen orders in memory, serves them to the plug-in
// through the API's interfaces, raises the host's notifications and prints messages and the log.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class Host : IOperationService, INotificationService, IIntegrationService, ILog
    {
        readonly object _lock = new object();
        readonly Restaurant _restaurant;
        readonly string _dataFolder;
        readonly List<Order> _orders = new List<Order>();
        readonly List<KitchenOrder> _kitchenOrders = new List<KitchenOrder>();
        readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> _buttons = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
        readonly Subject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        readonly Subject<IScreen> _screenChanged = new Subject<IScreen>();
        readonly Subject<(IReceiptPrinter, IViewManager)> _cafeSessionClosing = new Subject<(IReceiptPrinter, IViewManager)>();
        Order _onScreen;
        IFrontPlugin _plugin;

        public Host(string restaurantFile, string dataFolder)
        {
            _restaurant = JsonConvert.DeserializeObject<Restaurant>(File.ReadAllText(restaurantFile));
            _dataFolder = Directory.CreateDirectory(dataFolder).FullName;
        }

        public bool Running => _plugin != null;

        /// <summary>
        /// Sets the plug-in's context, applies its user-scoped settings and creates its IFrontPlugin class.
        /// </summary>
        public void Start(Assembly pluginAssembly, IDictionary<string, string> settings)
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownHandler = Stop;

            var settingsType = pluginAssembly.GetTypes().Single(t => typeof(ApplicationSettingsBase).IsAssignableFrom(t));
            var values = (ApplicationSettingsBase)settingsType.GetProperty("Default").GetValue(null);
            foreach (var setting in settings)
                values[setting.Key] = setting.Value;

            var pluginType = pluginAssembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            _plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
        }

        public void Stop()
        {
            Interlocked.Exchange(ref _plugin, null)?.Dispose();
        }

        // --- what the host's users do (typed commands) ---

        public Order NewOrder(int table, params (string Product, decimal Amount)[] items)
        {
            lock (_lock)
            {
                var order = new Order
                {
                    Id = Guid.NewGuid(),
                    Number = _orders.Count + 1,
                    OrderType = _restaurant.OrderTypes[0],
                    Waiter = _restaurant.Users[0],
                    OpenTime = DateTime.Now,
                    EstimatedGuestsCount = 1,
                    Tables = new[] { _restaurant.Tables.First(t => t.Number == table) },
                    Items = items.Select(NewItem).ToList()
                };
                _orders.Add(order);
                return order;
            }
        }

        IOrderItem NewItem((string Product, decimal Amount) item)
        {
            var product = _restaurant.Products.FirstOrDefault(p => string.Equals(p.Name, item.Product, StringComparison.OrdinalIgnoreCase))
                          ?? throw new ArgumentException("No product " + item.Product);
            return new OrderItem
            {
                Id = Guid.NewGuid(),
                Product = product,
                Amount = item.Amount,
                Kitchen = _restaurant.Kitchens.First(k => k.Id == product.KitchenId),
                CookingTime = TimeSpan.FromMinutes(10)
            };
        }

        /// <summary>Sends the order's new items to the kitchen: they start cooking, each with a kitchen item.</summary>
        public void Cook(int number)
        {
            KitchenOrder kitchenOrder;
            lock (_lock)
            {
                var order = Find(number);
                var items = order.Items.Cast<OrderItem>().Where(i => i.Status == OrderItemStatus.Added && !i.Deleted).ToList();
                kitchenOrder = _kitchenOrders.FirstOrDefault(k => k.BaseOrderId == order.Id);
                if (kitchenOrder == null)
                {
                    kitchenOrder = new KitchenOrder { Id = Guid.NewGuid(), BaseOrderId = order.Id, Number = order.Number, Items = new IKitchenOrderCookingItem[0] };
                    _kitchenOrders.Add(kitchenOrder);
                }
                foreach (var item in items)
                    item.Status = OrderItemStatus.CookingStarted;
                kitchenOrder.Items = kitchenOrder.Items.Concat(items.Select(i => new KitchenItem { Id = Guid.NewGuid(), BaseOrderItemId = i.Id })).ToList();
            }
            Raise(_kitchenOrderChanged, new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder));
        }

        public void Open(int number)
        {
            Order order;
            lock (_lock)
                _onScreen = order = Find(number);
            Raise(_screenChanged, new OrderScreen { Order = order });
        }

        public void MainScreen()
        {
            lock (_lock)
                _onScreen = null;
            Raise(_screenChanged, new Screen());
        }

        public void Close(int number) => ChangeStatus(number, OrderStatus.Closed);

        public void Delete(int number) => ChangeStatus(number, OrderStatus.Deleted);

        void ChangeStatus(int number, OrderStatus status)
        {
            Order order;
            lock (_lock)
            {
                order = Find(number);
                order.Status = status;
                if (status == OrderStatus.Deleted)
                    foreach (var item in _kitchenOrders.Where(k => k.BaseOrderId == order.Id).SelectMany(k => k.Items).Cast<KitchenItem>())
                        item.Deleted = true;
            }
            Raise(_orderChanged, new EntityChangedEventArgs<IOrder>(order));
        }

        public void Menu(string caption)
        {
            Action<(IViewManager, IReceiptPrinter)> callback;
            lock (_lock)
                _buttons.TryGetValue(caption, out callback);
            // Menu buttons get a null view manager and printer in this stub, while the front host
            // passes its own.
            if (callback == null)
                Print("host", "No button " + caption + "; buttons: " + string.Join(", ", _buttons.Keys));
            else
                callback((null, null));
        }

        /// <summary>
        /// The session-closing notification carries a null printer and view manager here, unlike
        /// the front host.
        /// </summary>
        public void CloseCafeSession() => Raise(_cafeSessionClosing, ((IReceiptPrinter)null, (IViewManager)null));

        public string Show()
        {
            var text = new StringBuilder();
            lock (_lock)
                foreach (var order in _orders)
                {
                    var kitchenOrder = _kitchenOrders.FirstOrDefault(k => k.BaseOrderId == order.Id);
                    text.AppendLine($"order {order.Number} table {order.Tables[0].Number} {order.Status}" +
                                    (kitchenOrder == null ? "" : $", kitchen order {kitchenOrder.Id}"));
                    foreach (OrderItem item in order.Items)
                    {
                        var kitchenItem = kitchenOrder?.Items.FirstOrDefault(k => k.BaseOrderItemId == item.Id);
                        text.AppendLine($"  {item.Product.Name} x{item.Amount} {item.Status} item {item.Id}" +
                                        (kitchenItem == null ? "" : $" kitchen {kitchenItem.ProcessingStatus}{(kitchenItem.Deleted ? " deleted" : "")}"));
                    }
                }
            return text.ToString();
        }

        Order Find(int number) => _orders.FirstOrDefault(o => o.Number == number) ?? throw new ArgumentException("No order " + number);

        void Raise<T>(Subject<T> subject, T value)
        {
            if (Running)
                subject.OnNext(value);
        }

        static void Print(string kind, string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} [{kind}] {text}");

        // --- IOperationService ---

        public void AddNotificationMessage(string message, string source) => Print("notification", source + ": " + message);

        public void AddWarningMessage(string message, string source) => Print("warning", source + ": " + message);

        /// <summary>
        /// The timeout is ignored; the message is only printed.
        /// </summary>
        public void AddErrorMessage(string message, string source, TimeSpan timeout = default) => Print("error message", source + ": " + message);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            lock (_lock)
                _buttons[caption] = callback;
            return Disposable.Create(() =>
            {
                lock (_lock)
                    _buttons.Remove(caption);
            });
        }

        public ITerminal GetHostTerminal() => _restaurant;

        public IRestaurant GetHostRestaurant() => _restaurant;

        public ICredentials AuthenticateByPin(string pin) =>
            _restaurant.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new AuthenticationException("User with provided pin not found");

        public IReadOnlyList<IProductCategory> GetProductCategories() => _restaurant.Categories;

        public IReadOnlyList<IOrderType> GetOrderTypes() => _restaurant.OrderTypes;

        public IEnumerable<IProduct> GetActiveProducts() => _restaurant.Products;

        /// <summary>The restaurant is one section, with every table and product.</summary>
        public IEnumerable<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) => new[] { _restaurant };

        /// <summary>
        /// Nothing is ever restricted in this stub.
        /// </summary>
        public bool IsProductSellingRestricted(IProduct product) => false;

        public IOrder TryGetOrderById(Guid id)
        {
            lock (_lock)
                return _orders.FirstOrDefault(o => o.Id == id);
        }

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException("No order " + id);

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders()
        {
            lock (_lock)
                return _kitchenOrders.ToList();
        }

        public IKitchenOrder TryGetKitchenOrderById(Guid id)
        {
            lock (_lock)
                return _kitchenOrders.FirstOrDefault(o => o.Id == id);
        }

        public IKitchenOrder GetKitchenOrderById(Guid id) => TryGetKitchenOrderById(id) ?? throw new InvalidOperationException("No kitchen order " + id);

        public IEditSession CreateEditSession() => new EditSession();

        class EditSession : IEditSession
        {
            public readonly List<(decimal Amount, Guid OrderId, Guid ItemId)> Splits = new List<(decimal, Guid, Guid)>();

            public void SplitOrderCookingItem(decimal amount, IOrder order, IOrderProductItem item) => Splits.Add((amount, order.Id, item.Id));
        }

        /// <summary>Applies the session's splits; an order open on the terminal's screen can't be changed.</summary>
        public void SubmitChanges(ICredentials credentials, IEditSession session)
        {
            // The credentials are not checked in this stub; only an order open on screen blocks
            // the changes.
            lock (_lock)
            {
                var splits = ((EditSession)session).Splits;
                if (_onScreen != null && splits.Any(s => s.OrderId == _onScreen.Id))
                    throw new EntityAlreadyInUseException($"Order {_onScreen.Number} is open on the terminal");
                foreach (var (amount, orderId, itemId) in splits)
                {
                    var order = _orders.First(o => o.Id == orderId);
                    var item = order.Items.Cast<OrderItem>().First(i => i.Id == itemId);
                    var part = new OrderItem { Id = Guid.NewGuid(), Product = item.Product, Amount = amount, Status = item.Status, Kitchen = item.Kitchen, CookingTime = item.CookingTime };
                    item.Amount -= amount;
                    order.Items = order.Items.Concat(new[] { part }).ToList();
                    var kitchenOrder = _kitchenOrders.FirstOrDefault(k => k.BaseOrderId == orderId);
                    if (kitchenOrder == null)
                        continue;
                    var source = kitchenOrder.Items.FirstOrDefault(k => k.BaseOrderItemId == itemId);
                    var kitchenItem = new KitchenItem { Id = Guid.NewGuid(), BaseOrderItemId = part.Id, ProcessingStatus = source?.ProcessingStatus ?? 0 };
                    kitchenOrder.Items = kitchenOrder.Items.Concat(new[] { kitchenItem }).ToList();
                }
            }
        }

        /// <summary>Sets the kitchen items' status; Served also serves their order items.</summary>
        public void ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder kitchenOrder, IEnumerable<IKitchenOrderCookingItem> items,
            IEnumerable<IKitchenOrderModifierItem> modifiers, KitchenOrderItemProcessingStatus status)
        {
            // The modifiers argument is ignored in this stub; only the cooking items change
            // status.
            lock (_lock)
            {
                var order = _orders.First(o => o.Id == kitchenOrder.BaseOrderId);
                var kitchenItems = _kitchenOrders.First(k => k.Id == kitchenOrder.Id).Items.Cast<KitchenItem>();
                foreach (var item in items)
                {
                    var kitchenItem = kitchenItems.First(k => k.Id == item.Id);
                    kitchenItem.ProcessingStatus = status;
                    if (status == KitchenOrderItemProcessingStatus.Served)
                        order.Items.Cast<OrderItem>().First(i => i.Id == kitchenItem.BaseOrderItemId).Status = OrderItemStatus.Served;
                }
            }
        }

        // --- INotificationService, IIntegrationService, ILog ---

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => _kitchenOrderChanged;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<IScreen> ScreenChanged => _screenChanged;
        public IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing => _cafeSessionClosing;

        public string GetDataStorageDirectoryPath() => _dataFolder;

        public void Info(string message) => Print("log", message);
        public void Warn(string message) => Print("log warn", message);
        public void Error(string message) => Print("log error", message);
        public void Error(string message, Exception exception) => Print("log error", message + "\n" + exception);
    }
}
