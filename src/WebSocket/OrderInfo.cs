/*
 * Builds a kitchen-facing snapshot of a front-API order: the waiter's name, the open time, the
 * tables, and only those products whose cooking has started and that are not deleted, optionally
 * narrowed to chosen categories and carrying their modifiers. The Waiter, Products and Tables
 * setters compare the incoming value with the stored one. Only when they differ do they replace it
 * and raise OrderInfoChanged, which each instance wires to WServer.NotifyUpdate in its
 * constructor. The comparer classes decide what counts as a difference for products, modifiers and
 * tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LormeDor.Front.Plugins.SousChef.Services;
using Resto.Front.Api.V4;
using Resto.Front.Api.V4.Data.Common;
using Resto.Front.Api.V4.Data.Orders;
using Resto.Front.Api.V4.Data.Organization.Sections;

namespace LormeDor.Front.Plugins.SousChef.WebSocket
{
    /// <summary>
    /// Carries the changed OrderInfo; the setters pass the instance itself, so handlers read its
    /// current state.
    /// </summary>
    public class OrderInfoChangedEventArgs : EventArgs
    {
        public readonly OrderInfo Order;

        public OrderInfoChangedEventArgs(OrderInfo order)
        {
            Order = order;
        }
    }
    public class OrderInfo
    {
        /// <summary>
        /// Backing fields let the setters compare old and new values before deciding to raise the
        /// event.
        /// </summary>
        private string _waiter;
        private Product[] _products;
        private Table[] _tables;

        public event EventHandler<OrderInfoChangedEventArgs> OrderInfoChanged;
        public OrderInfo(IOrder order, CategoriesToUse categoriesToUse)
        {

            Id = order.Id;
            _waiter = order.Waiter.Name;
            OpenTime = order.OpenTime.ToString(CultureInfo.CurrentCulture);

            var products = new List<Product>();
            // Items in any other status, or marked deleted, never reach Products.
            var orderItemProducts = order.GetProducts(PluginContext.Operations)
                .Where(p => p.Status == OrderItemStatus.CookingStarted && !p.Deleted).ToList();
            // An empty category set applies no filter, so every cooking item is kept.
            if (categoriesToUse.Any())
            {
                orderItemProducts = orderItemProducts.Where(p => categoriesToUse.Contains(p.Product.Category)).ToList();
            }
            foreach (var orderItemProduct in orderItemProducts)
            {
                var product = new Product();
                // The item id is stored as text, so ProductComparer matches products by this
                // string.
                product.Id = orderItemProduct.Id.ToString();
                product.Name = orderItemProduct.Product.Name;
                product.Amount = orderItemProduct.Amount;
                product.CookingTime = orderItemProduct.CookingTime.ToString();

                // Comment stays null when the item has none.
                if (orderItemProduct.Comment != null)
                {
                    product.Comment = orderItemProduct.Comment.Comment;
                }

                var modifiers = new List<Modifier>();
                foreach (var productAssignedModifier in orderItemProduct.AssignedModifiers)
                {
                    var newModifier = new Modifier();
                    newModifier.Name = productAssignedModifier.Product.Name;
                    newModifier.Amount = productAssignedModifier.Amount;
                    modifiers.Add(newModifier);
                }

                product.Modifiers = modifiers;
                products.Add(product);
            }
            var tables = new List<Table>();
            foreach (var table in order.Tables)
            {
                var newTable = new Table();
                newTable.Number = table.Number.ToString();
                tables.Add(newTable);
            }

            _products = products.ToArray();
            _tables = tables.ToArray();
            // Subscribing here means every new instance reports changes to WServer without the
            // caller wiring anything.
            OrderInfoChanged += WServer.NotifyUpdate;
        }


        public Guid Id { get; set; }
        public string Waiter
        {
            get => _waiter;
            set
            {
                // Assigning the same name leaves the state unchanged and raises no event.
                if (_waiter.Equals(value)) return;
                _waiter = value;
                OnOrderInfoChanged(new OrderInfoChangedEventArgs(this));
            }
        }
        public string OpenTime { get; set; }
        public Product[] Products
        {
            get => _products;
            set
            {
                // Both directions of the difference are needed: a product whose Amount changes
                // from 1 to 2 with the same Id appears in both lists, while a pure addition or
                // removal appears in only one.
                var removedProducts = _products.Except(value, new ProductComparer()).ToArray();
                var newProducts = value.Except(_products, new ProductComparer()).ToArray();
                // The stored array is kept and no event fires when neither list has entries.
                if (!newProducts.Any() && !removedProducts.Any()) return;
                _products = value;
                OnOrderInfoChanged(new OrderInfoChangedEventArgs(this));
            }
        }
        public Table[] Tables
        {
            get => _tables;
            set
            {
                // The union of both one-way differences catches a table added, a table removed or
                // a number changed, and raises a single event for all of them.
                var changedTables = _tables.Except(value, new TableComparer()).Union(value.Except(_tables, new TableComparer())).ToArray();
                if (!changedTables.Any()) return;
                _tables = value;
                OnOrderInfoChanged(new OrderInfoChangedEventArgs(this));
            }
        }
        protected virtual void OnOrderInfoChanged(OrderInfoChangedEventArgs e)
        {
            // The null check skips raising when no handler is attached.
            OrderInfoChanged?.Invoke(this, e);
        }
    }
    public struct Product
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public string CookingTime { get; set; }
        public string Comment { get; set; }
        public List<Modifier> Modifiers { get; set; }
    }
    public struct Modifier
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
    }

    public struct Table
    {
        public string Number { get; set; }
    }
    /// <summary>
    /// Pairs an order id with a list of product guids.
    /// </summary>
    public struct ServeResponse
    {
        public Guid Id { get; set; }
        public List<Guid> Products { get; set; }
    }
    /// <summary>
    /// Used by the Products setter to decide whether the product list changed.
    /// </summary>
    public class ProductComparer : IEqualityComparer<Product>
    {
        bool IEqualityComparer<Product>.Equals(Product x, Product y)
        {
            // Modifiers are compared in order through ModifierComparer, so the same modifiers in a
            // different order count as a change.
            return x.Id.Equals(y.Id) && x.Amount.Equals(y.Amount) && x.Modifiers.SequenceEqual(y.Modifiers, new ModifierComparer());

        }


        int IEqualityComparer<Product>.GetHashCode(Product obj)
        {
            return obj.GetHashCode();
        }
    }
    public class ModifierComparer : IEqualityComparer<Modifier>
    {
        bool IEqualityComparer<Modifier>.Equals(Modifier x, Modifier y)
        {
            // Two modifiers match when both Name and Amount are equal.
            return x.Name.Equals(y.Name) && x.Amount.Equals(y.Amount);
        }

        int IEqualityComparer<Modifier>.GetHashCode(Modifier obj)
        {
            return obj.GetHashCode();
        }
    }
    public class TableComparer : IEqualityComparer<Table>
    {
        bool IEqualityComparer<Table>.Equals(Table x, Table y)
        {
            // Tables are matched by their number text alone.
            return x.Number.Equals(y.Number) && x.Number.Equals(y.Number);
        }


        int IEqualityComparer<Table>.GetHashCode(Table obj)
        {
            return obj.GetHashCode();
        }
    }
}
