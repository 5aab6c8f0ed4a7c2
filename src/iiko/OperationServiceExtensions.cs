/*
 * Extends the front API's operation service with two helpers. One authenticates with the pin kept
 * in the plugin settings and returns the credentials, logging a warning and rethrowing when the
 * pin is rejected. The other lists the active products that may be sold for an order: a product
 * qualifies when some menu section that includes it is bound to one of the order's tables and its
 * sale is not restricted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.Plugins.SousChef.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace LormeDor.Front.Plugins.SousChef.iiko
{
    internal static class OperationServiceExtensions
    {
        private static string _pin;

        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            // The pin is read from settings on each call and kept in the shared static field
            // before the null check runs.
            _pin = Settings.Default.iikoPin;

            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            try
            {
                return operationService.AuthenticateByPin(_pin);
            }
            catch (AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");

                // The bare throw keeps the original stack, so callers still receive the
                // authentication failure after the warning.
                throw;
            }
        }

        public static List<IProduct> GetSuitableProductsForOrder(this IOperationService operationService, Resto.Front.Api.Data.Orders.IOrder order)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var suitableProducts = new List<IProduct>();
            var products = operationService.GetActiveProducts().ToList();
            var tables = order.Tables;
            // A product passes when any of its menu sections lists any of the order's tables, so
            // an order with no tables yields an empty list.
            foreach (var product in products.Where(
                         p => operationService.GetIncludedInMenuSectionsByProduct(p).ToList().Exists(
                             section => section.Tables.ToList().Exists(
                                 table => tables.Contains(table)))))
            {
                // Products that pass the table check but have restricted selling are left out.
                if (!operationService.IsProductSellingRestricted(product))
                {
                    suitableProducts.Add(product);
                }
            }
            return suitableProducts;
        }
    }
}
