// Stand-in front host: the restaurant's data (loaded from restaurant.json) and its orders, as the API's types.
// Lists are replaced, never changed in place, so a plug-in thread can enumerate while the host changes them.
using System;
using System.Collections.Generic;
using System.Drawing;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    public class Restaurant : IRestaurant, ITerminal, IRestaurantSection
    {
        public Guid DepartmentId { get; set; }
        public Guid TerminalId { get; set; }
        public List<User> Users { get; set; }
        public List<Kitchen> Kitchens { get; set; }
        public List<Category> Categories { get; set; }
        public List<Product> Products { get; set; }
        public List<OrderType> OrderTypes { get; set; }
        public List<Table> Tables { get; set; }

        Guid ITerminal.Id => TerminalId;
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    public class User : IUser, ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    public class Kitchen : IKitchen
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Category : IProductCategory
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid CategoryId { get; set; }
        public Guid KitchenId { get; set; }
        /// <summary>Colours as #RRGGBB, or none.</summary>
        public string FontColor { get; set; }
        public string BackgroundColor { get; set; }

        Color? IProduct.FontColor => FontColor == null ? (Color?)null : ColorTranslator.FromHtml(FontColor);
        Color? IProduct.BackgroundColor => BackgroundColor == null ? (Color?)null : ColorTranslator.FromHtml(BackgroundColor);
    }

    public class OrderType : IOrderType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Table : ITable
    {
        public int Number { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public IOrderType OrderType { get; set; }
        public IUser Waiter { get; set; }
        public DateTime OpenTime { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; set; }
    }

    public class OrderItem : IOrderProductItem
    {
        public Guid Id { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public OrderItemStatus Status { get; set; }
        public bool Deleted { get; set; }
        public IKitchen Kitchen { get; set; }
        public TimeSpan CookingTime { get; set; }
        public IOrderItemComment Comment { get; set; }
        /// <summary>
        /// Always empty: orders in this stub never carry modifiers.
        /// </summary>
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new IOrderModifierItem[0];
    }

    public class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; }
        public Guid BaseOrderId { get; set; }
        public int Number { get; set; }
        public IReadOnlyList<IKitchenOrderCookingItem> Items { get; set; }
    }

    public class KitchenItem : IKitchenOrderCookingItem
    {
        public Guid Id { get; set; }
        public Guid BaseOrderItemId { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public bool Deleted { get; set; }
    }

    public class Screen : IScreen
    {
    }

    public class OrderScreen : Screen, IScreenWithOrder
    {
        public IOrder Order { get; set; }
    }
}
