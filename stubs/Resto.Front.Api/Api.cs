// Stand-in for the front host's API (Resto.Front.Api), written from the plug-in's calls. The host sets the
// context; the working in-memory host behind these interfaces is stubs/FrontHost.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Implemented by the plug-in class that the host creates; the host disposes it to stop the plug-in.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }

        /// <summary>Set by the host: what it does when the plug-in asks to be stopped.</summary>
        public static Action ShutdownHandler { get; set; }

        public static void Shutdown()
        {
            ShutdownHandler?.Invoke();
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing { get; }
    }

    public interface IOperationService
    {
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source, TimeSpan timeout = default);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);

        ITerminal GetHostTerminal();
        IRestaurant GetHostRestaurant();
        ICredentials AuthenticateByPin(string pin);

        IReadOnlyList<IProductCategory> GetProductCategories();
        IReadOnlyList<IOrderType> GetOrderTypes();
        IEnumerable<IProduct> GetActiveProducts();
        IEnumerable<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);
        bool IsProductSellingRestricted(IProduct product);

        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();
        IKitchenOrder GetKitchenOrderById(Guid id);
        IKitchenOrder TryGetKitchenOrderById(Guid id);

        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession session);
        void ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder kitchenOrder, IEnumerable<IKitchenOrderCookingItem> items,
            IEnumerable<IKitchenOrderModifierItem> modifiers, KitchenOrderItemProcessingStatus status);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        /// <summary>Takes the amount off the item into a new item of the same product.</summary>
        void SplitOrderCookingItem(decimal amount, IOrder order, IOrderProductItem item);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    /// <summary>The entity is being edited elsewhere, such as an order open on the terminal.</summary>
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }

    public interface IReceiptPrinter
    {
    }
}
