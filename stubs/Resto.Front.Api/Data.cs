// Stand-in for the front host's data types (Resto.Front.Api.Data), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        Guid DepartmentId { get; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable
    {
        int Number { get; }
    }

    public interface IRestaurantSection
    {
        IReadOnlyList<ITable> Tables { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProductCategory
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IProduct
    {
        string Name { get; }
        Color? FontColor { get; }
        Color? BackgroundColor { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchen
    {
        Guid Id { get; }
        string Name { get; }
    }

    public enum KitchenOrderItemProcessingStatus
    {
        Idle,
        Processing1,
        Processing2,
        Processing3,
        Processing4,
        Processed,
        Served
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        Guid BaseOrderId { get; }
        int Number { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }

    public interface IKitchenOrderCookingItem
    {
        Guid Id { get; }
        /// <summary>Id of the order item this kitchen item cooks.</summary>
        Guid BaseOrderItemId { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        bool Deleted { get; }
    }

    public interface IKitchenOrderModifierItem
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        Added,
        CookingStarted,
        CookingCompleted,
        Served
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        IUser Waiter { get; }
        DateTime OpenTime { get; }
        int EstimatedGuestsCount { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        string Comment { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        OrderItemStatus Status { get; }
        bool Deleted { get; }
        IKitchen Kitchen { get; }
        TimeSpan CookingTime { get; }
        IOrderItemComment Comment { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen
    {
        Resto.Front.Api.Data.Orders.IOrder Order { get; }
    }
}
