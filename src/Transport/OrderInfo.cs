/*
 * Builds a snapshot of a kitchen order for display clients and tracks later changes to it. One
 * constructor serves JSON deserialization. The other reads the base order from the front API,
 * keeps only kitchen items still in progress, maps them to Product and Modifier objects through
 * ConstructProductList, and subscribes WServer.NotifyUpdate to OrderInfoChanged. When a previous
 * snapshot is passed in, products already present are reused, so their status survives the
 * rebuild. Each notifying setter raises OrderInfoChanged only when the new value differs from the
 * stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;

using LormeDor.Front.Plugins.SousChef.Services;

namespace LormeDor.Front.Plugins.SousChef.Transport
{
    /// <summary>
    /// The constructors write backing fields directly, or set properties before any handler is
    /// attached, so building an instance never reaches a handler.
    /// </summary>
    public class OrderInfo
    {
        string _waiter;

        Product[] _products;

        Table[] _tables;

        int _guests;

        Guid? _type;

        string _comment;
        /// <summary>
        /// The separator is read from user settings; any modifier whose name contains it gets
        /// AllowHiding set to true.
        /// </summary>
        readonly string _modifireSeparator = Properties.Settings.Default.checkModifireseparator;

        /// <summary>
        /// Used by Json.NET, which matches these parameter names to the property names. Products
        /// and Tables are copied into new arrays, and a null value for either makes ToArray throw.
        /// No handler is attached here.
        /// </summary>
        [JsonConstructor]
        public OrderInfo(
            Guid Id,
            int Number,
            string Comment,
            string Waiter,
            Guid? OrderType,
            string OpenTime,
            int Guests,
            Product[] Products,
            Table[] Tables
            )
        {
            this.Id         = Id;
            this.Number     = Number;
            _comment        = Comment;
            _waiter         = Waiter;
            _type           = OrderType;
            this.OpenTime   = OpenTime;
            _guests         = Guests;
            _products       = Products.ToArray();
            _tables         = Tables.ToArray();
        }

        /// <summary>
        /// itemsToExclude lists kitchen item ids to leave out. currentInfo is the earlier snapshot
        /// of the same order and is used to carry statuses over. Any exception is logged and
        /// swallowed, which leaves a partly filled object.
        /// </summary>
        public OrderInfo(
            IKitchenOrder kitchenOrder, string source,
            OrderInfo currentInfo = null,
            List<Guid> itemsToExclude = null)
        {
            _modifireSeparator = Properties.Settings.Default.checkModifireseparator;
            try
            {
                if(itemsToExclude == null)
                    itemsToExclude = new List<Guid>();
                var order = PluginContext.Operations.TryGetOrderById(kitchenOrder.BaseOrderId);

                // When the base order cannot be found, the constructor returns early. Id stays
                // Guid.Empty, products and tables stay null, and no handler is attached.
                if (order == null)
                    return;

                Id = kitchenOrder.Id;
                OrderType = order?.OrderType?.Id;
                Number = order.Number;
                // A delivery order takes its comment from the delivery and shows a fixed label in
                // place of a waiter name. Any other order gets an empty comment and the waiter's
                // name.
                if (order is Resto.Front.Api.Data.Orders.IDeliveryOrder)
                {
                    _comment = (order as Resto.Front.Api.Data.Orders.IDeliveryOrder).Comment;
                    _waiter = "Доставка";
                }
                else
                {
                    _comment = "";
                    _waiter = order.Waiter.Name;
                }
                OpenTime = order.OpenTime.ToString("o");
                _guests = order.EstimatedGuestsCount;
                // Keeps kitchen items that are not served, not deleted, and whose processing
                // status casts to a non-negative number. This is a deferred query, so it is
                // re-evaluated by each Count and Any call below.
                var kitchenProducts = kitchenOrder.Items.Where(p => (int)p.ProcessingStatus >= 0 && p.ProcessingStatus != KitchenOrderItemProcessingStatus.Served && !p.Deleted);
                // Only logs the base item ids of the filtered-out items; those items are not sent.
                if (kitchenProducts.Count() != kitchenOrder.Items.Count())
                {
                    PluginContext.Log.Warn("Kitchen order products Ids withot correct status: " +
                        String.Join("; ", kitchenOrder.Items.Where(x => !kitchenProducts.Any(y => y.Id == x.Id)).Select(x => x.BaseOrderItemId)));
                }
                // Matches order product items to the remaining kitchen items through
                // BaseOrderItemId, then drops any whose kitchen item id is in itemsToExclude.
                // Order items that are not IOrderProductItem are ignored.
                var orderProducts = order.Items.OfType<Resto.Front.Api.Data.Orders.IOrderProductItem>()
                    .Where(p => kitchenProducts.Any(kp => kp.BaseOrderItemId == p.Id && !itemsToExclude.Contains(kp.Id))).ToList();
                // Logs kitchen items that found no order product, and the excluded items are
                // counted among them.
                if (kitchenProducts.Count() != orderProducts.Count())
                {
                    PluginContext.Log.Warn("Kitchen order excluded products Ids to sent: " +
                    String.Join("; ", kitchenProducts.Where(x => !orderProducts.Any(y => y.Id == x.BaseOrderItemId)).Select(x => x.BaseOrderItemId)));
                    
                }
                var products = ConstructProductList(orderProducts, currentInfo, source);

                var tables = new List<Table>();
                foreach(Resto.Front.Api.Data.Organization.Sections.ITable tabl in order.Tables)
                {
                    Table t = new Table();
                    t.Number = tabl.Number.ToString();
                    tables.Add(t);
                }

                _products = products.ToArray();
                _tables = tables.ToArray();

                // The handler is attached last, so it sees only changes made through the setters
                // after construction.
                OrderInfoChanged += WServer.NotifyUpdate;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error in OrderInfo constructing", e);
            }
        }

        /// <summary>
        /// Returns one Product per order item whose kitchen has at least one status. Without
        /// currentOrder, every item starts at its first status. With it, an item already in
        /// currentOrder reuses the old Product object and keeps its status, while a new item starts
        /// fresh.
        /// </summary>
        List<Product> ConstructProductList(List<Resto.Front.Api.Data.Orders.IOrderProductItem> orderProducts, OrderInfo currentOrder, string source)
        {
            List<Product> result = new List<Product>();

            foreach (Resto.Front.Api.Data.Orders.IOrderProductItem position in orderProducts)
            {
                Product product = new Product();
                product.Id = position.Id;
                product.Name = position.Product.Name;
                product.Amount = position.Amount;
                product.CookingTime = position.CookingTime.ToString();
                // Statuses are looked up by kitchen id, which is null when the item has no
                // kitchen.
                product.Statuses = StatusesSettings.GetStatesByCategory(position.Kitchen?.Id);
                product.IsDeleted = position.Deleted;
                // An item whose kitchen has no statuses is logged and left out of the result.
                if (!product.Statuses.Any())
                {
                    PluginContext.Log.Warn($"Product without status {product.Name}({product.Id}) kitchen { (position.Kitchen == null ? "is null" : $"{position.Kitchen.Name}({position.Kitchen.Id})")}: { JsonConvert.SerializeObject(product.Status)}");

                    continue;
                }

                if (currentOrder == null)
                {
                    // The first assignment also records the initial status (see Product.Status).
                    product.Status = product.Statuses.First();
                }
                else
                {
                    // Items are matched by order item id, so an item re-added under a new id
                    // counts as new.
                    Product old = currentOrder.Products.FirstOrDefault(p => p.Id == position.Id);
                    if (old == null)
                    {
                        product.Status = product.Statuses.First();
                    }
                    else
                    {
                        // An item already shown keeps its old Product object. Only its amount and
                        // modifiers are refreshed (removed ones dropped); colours and comment stay as
                        // first captured.
                        if (old.Amount != position.Amount)
                        {
                            old.Amount = position.Amount;
                        }

                        // Modifiers are keyed by product name. Example: old holds A and B and the
                        // item now has B and C; A is removed, B's amount is refreshed and C is
                        // added.
                        old.Modifiers.RemoveAll(x => !position.AssignedModifiers.Any(m => m.Product.Name == x.Name));
                        foreach(Resto.Front.Api.Data.Orders.IOrderModifierItem modifier in position.AssignedModifiers)
                        {
                            Modifier existingModifier = old.Modifiers.FirstOrDefault(x => x.Name == modifier.Product.Name);
                            if (existingModifier != null)
                            {
                                if (existingModifier.Amount != modifier.Amount)
                                {
                                    existingModifier.Amount = modifier.Amount;
                                }
                                continue;
                            }

                            Modifier addedModifier = new Modifier();
                            addedModifier.Name = modifier.Product.Name;
                            addedModifier.Amount = modifier.Amount;
                            // Converts a colour to "#RRGGBB". ToArgb puts alpha in the top byte,
                            // the mask drops it, and X6 pads the result to six hex digits.
                            // Example: opaque red 0xFFFF0000 becomes "#FF0000".
                            addedModifier.FontColor = modifier.Product.FontColor != null ? string.Format("#{0:X6}", modifier.Product.FontColor.Value.ToArgb() & 0xFFFFFF) : null;
                            addedModifier.BackgroundColor = modifier.Product.BackgroundColor != null ? string.Format("#{0:X6}", modifier.Product.BackgroundColor.Value.ToArgb() & 0xFFFFFF) : null;
                            addedModifier.AllowHiding = modifier.Product.Name.Contains(_modifireSeparator);
                            old.Modifiers.Add(addedModifier);
                        }

                        // The reused object is the same instance that currentOrder holds, so these
                        // updates are visible through currentOrder too.
                        result.Add(old);
                        continue;
                    }

                }

                product.FontColor = position.Product.FontColor != null ? string.Format("#{0:X6}", position.Product.FontColor.Value.ToArgb() & 0xFFFFFF) : null;
                product.BackgroundColor = position.Product.BackgroundColor != null ? string.Format("#{0:X6}", position.Product.BackgroundColor.Value.ToArgb() & 0xFFFFFF) : null;
                // Comment stays null when the item has no comment.
                if (position.Comment != null)
                    product.Comment = position.Comment.Comment;

                var modifiers = new List<Modifier>();

                foreach (Resto.Front.Api.Data.Orders.IOrderModifierItem mod in position.AssignedModifiers)
                {
                    Modifier modifier = new Modifier();
                    modifier.Name = mod.Product.Name;
                    modifier.Amount = mod.Amount;
                    modifier.FontColor = mod.Product.FontColor != null ? string.Format("#{0:X6}", mod.Product.FontColor.Value.ToArgb() & 0xFFFFFF) : null;
                    modifier.BackgroundColor = mod.Product.BackgroundColor != null ? string.Format("#{0:X6}", mod.Product.BackgroundColor.Value.ToArgb() & 0xFFFFFF) : null;
                    modifier.AllowHiding = mod.Product.Name.Contains(_modifireSeparator);
                    modifiers.Add(modifier);
                }
                product.Modifiers = modifiers;

                result.Add(product);
            }
            return result;
        }

        public event EventHandler<OrderInfoChangedEventArgs> OrderInfoChanged;

        /// <summary>
        /// Id holds the kitchen order id, not the base order id; Number holds the base order
        /// number.
        /// </summary>
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string Comment { 
            get => _comment;
            set
            {
                // Every notifying setter follows the same pattern: an equal value returns early;
                // otherwise the value is stored, OrderInfoChanged is raised with this instance,
                // and the change is logged.
                if (_comment == value)
                    return;

                _comment = value;

                var args = new OrderInfoChangedEventArgs(this);
                OrderInfoChanged?.Invoke(this, args);
                PluginContext.Log.Info($"Comment for order #{Number}({Id}) changed.");
            }
        }
        public string Waiter { 
            get => _waiter;
            set
            {
                if (_waiter == value)
                    return;

                _waiter = value;

                var args = new OrderInfoChangedEventArgs(this);
                OrderInfoChanged?.Invoke(this, args);
                PluginContext.Log.Info($"Waiter for order #{Number}({Id}) changed.");
            }
        }
        /// <summary>
        /// Id of order type
        /// </summary>
        public Guid? OrderType
        {
            get => _type;
            set
            {
                // Unlike the other notifying setters, this one does not log the change.
                if (_type == value)
                    return;

                _type = value;

                var args = new OrderInfoChangedEventArgs(this);
                OrderInfoChanged?.Invoke(this, args);
            }
        }
        /// <summary>
        /// Time of creation order
        /// </summary>
        public string OpenTime { get; set; }
        public int Guests
        {
            get => _guests;
            set
            {
                if (_guests == value)
                    return;

                _guests = value;

                var args = new OrderInfoChangedEventArgs(this);
                OrderInfoChanged?.Invoke(this, args);
                PluginContext.Log.Info($"Guests for order #{Number}({Id}) changed.");
            }
        }
        /// <summary>
        /// Change detection uses ProductComparer in both directions. If neither array has an item
        /// missing from the other, the new array is not stored and no event fires, even when the
        /// order of items differs.
        /// </summary>
        public Product[] Products
        {
            get => _products;
            set
            {
                Product[] removed = _products.Except(value, new ProductComparer()).ToArray();

                if (!value.Except(_products, new ProductComparer()).ToArray().Any() &&
                    !removed.Any())
                    return;

                _products = value;

                var args = new OrderInfoChangedEventArgs(this);
                OrderInfoChanged?.Invoke(this, args);
                PluginContext.Log.Info($"Products for order #{Number}({Id}) changed.");
            }
        }

        public Table[] Tables
        {
            get => _tables;
            set
            {
                // Computes the symmetric difference under TableComparer: tables only in the old
                // array joined with tables only in the new one. If it is empty, the old array is
                // kept.
                Table[] difference = _tables.Except(value, new TableComparer())
                                      .Union(value.Except(_tables, new TableComparer()))
                                      .ToArray();
                if (!difference.Any())
                    return;

                _tables = value;

                var args = new OrderInfoChangedEventArgs(this);
                OrderInfoChanged?.Invoke(this, args);
                PluginContext.Log.Info($"Tables for order #{Number}({Id}) changed.");
            }
        }
    }

    /// <summary>
    /// One dish as serialized for the display, holding the allowed Statuses and the current Status.
    /// </summary>
    public class Product
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public string CookingTime { get; set; }
        public string Comment { get; set; }
        public List<Modifier> Modifiers { get; set; }
        /// <summary>
        /// Guid.Empty in _status means the status has not been set yet.
        /// </summary>
        Guid _initialStatus { get; set; }
        Guid _status { get; set; }
        public Guid Status
        {
            get => _status;
            set
            {
                // On the first assignment, both the current status and the initial status take the
                // value.
                if (_status == Guid.Empty)
                {
                    _initialStatus = value;
                    _status = value;
                    PluginContext.Log.Info($"Initiating status of product with id {Id}({Name})");
                    return;
                }

                // Any later assignment of the initial status is refused and logged with a stack
                // trace. Example: with initial status A, setting B gives B, setting A again keeps
                // B, and setting C gives C.
                if (_status != Guid.Empty && value == _initialStatus)
                {
                    PluginContext.Log.Warn($"Trying to reset status of product with id {Id}({Name}): {Environment.StackTrace}");
                    return;
                }

                _status = value;
                PluginContext.Log.Info($"Product with Id: {Id}({Name}) new status: {_status}.");
            }
        }
        public List<Guid> Statuses { get; set; }
        public string FontColor { get; set; }
        public string BackgroundColor { get; set; }
        public Boolean IsDeleted { get; set; }
    }

    /// <summary>
    /// The colour fields use the "#RRGGBB" form, or null when the product has no colour.
    /// </summary>
    public class Modifier
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public string FontColor { get; set; }
        public string BackgroundColor { get; set; }
        public bool AllowHiding { get; set; }
    }

    public class Table
    {
        public string Number { get; set; }
    }

    /// <summary>
    /// Carries the instance that changed, so handlers read its new state from Order.
    /// </summary>
    public class OrderInfoChangedEventArgs : EventArgs
    {
        public readonly OrderInfo Order;

        public OrderInfoChangedEventArgs(OrderInfo order)

        {
            Order = order;
        }
    }
}
