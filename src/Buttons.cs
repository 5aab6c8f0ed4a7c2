/*
 * Adds one entry to the plugins menu that writes all product categories, serialized as JSON, to
 * categories.json in the plugin's data storage folder, then reports the outcome as a notification
 * or a warning.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.IO;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Organization;

namespace LormeDor.Front.Plugins.SousChef
{
    internal class Buttons : IDisposable
    {
        readonly CompositeDisposable _subscriptions;

        public Buttons()
        {
            _subscriptions = new CompositeDisposable();

            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                "Выгрузить категории",
                obj => GetCategories(obj)));

        }

        /// <summary>
        /// The menu passes a tuple that this method does not read. Any earlier file is overwritten.
        /// A failure in the API call, the serialization or the disk write is logged and shown as a
        /// short warning instead of being thrown.
        /// </summary>
        private void GetCategories((IViewManager, IReceiptPrinter) obj)
        {
            try
            {
                var categories = PluginContext.Operations.GetProductCategories();
                var json = JsonConvert.SerializeObject(categories);
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "categories.json"), json);

                PluginContext.Operations.AddNotificationMessage("Success", "Dev");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Caught Exception while getting categories", e);
                PluginContext.Operations.AddWarningMessage("Error see Log", "Dev");
            }
        }

        public void Dispose()
        {
            // Releases the subscription returned when the menu button was added.
            _subscriptions.Dispose();
        }
    }

}
