using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.Plugins.SousChef.Transport;
using Resto.Front.Api;
using LormeDor.Front.Plugins.SousChef.iiko;
using System.Threading;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.SousChef.Services
{
    public class StatusesSettings
    {
        private static List<StatusRecord> _statuses = new List<StatusRecord>();

        private static Timer _syncTimer; //каждый час.

        /// <summary>
        /// Loading runs on first use of the class, so a load failure surfaces as a type
        /// initialization error at that point. Settings that can't be had leave the list empty.
        /// </summary>
        static StatusesSettings()
        {
			_statuses = SousChefSettingsForApp.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName) ?? new List<StatusRecord>();
			_syncTimer = new Timer(state =>
			{
				try
				{
					_statuses = SousChefSettingsForApp.LoadExternalSettings<List<StatusRecord>>(GeneralSettings.StatusesSettingsName) ?? new List<StatusRecord>();
				}
				catch (Exception e)
				{
					PluginContext.Log.Error("Error while reloading statuses", e);
				}
			});
			// Reloads every hour (3,600,000 ms), first after one hour. A failed reload is logged and
			// keeps the previous list.
			_syncTimer.Change(3600000, 3600000);
		}

		public static IReadOnlyList<StatusRecord> GetStatuses()
        {
            return _statuses;
        }

        /// <summary>
        /// Возвращает значение, является ли this-статус родителем (или наследует) переданного статуса.
        /// </summary>
        public static bool CheckIfSubstateOf(Guid currentState, Guid possibleChild)
        {
            var currentStatus = _statuses.FirstOrDefault(s => s.Id == currentState);
            if (currentStatus == null)
            {
                return false;
            }

            // Checks direct sub-statuses only; a sub-status nested deeper is not found.
            if (currentStatus.SubStatuses.Any(s => s.Id == possibleChild))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Возвращает статусы, которые назначены категории,
        /// если категории не назначено ни одного статуса, возвращает пустой список
        /// </summary>
        /// <param name="id">идентификатор категории</param>
        /// <returns></returns>
        public static List<Guid> GetStatesByCategory(Guid? id)
        {
            var result = new List<Guid>();
            if (id != null)
            {
                // Statuses come back sorted by Order, so callers get them in the configured
                // sequence.
                result = _statuses.Where(s => s.Categories.Contains((Guid)id)).OrderBy(s => s.Order).Select(s => s.Id).ToList();
            }
            return result;
        }

        /// <summary>
        /// Проверка, что в настройках сконфигурированы статусы
        /// </summary>
        /// <returns>True - статусы не сконфигурированы</returns>
        public static bool CheckStatuses()
        {
            // True means no statuses are configured, including when the loaded list is null.
            return _statuses == null || _statuses.Count == 0;
        }
    }

    /// <summary>
    /// Статус блюда из внешних настроек: порядок, категории (кухни), которым он назначен, и подстатусы
    /// </summary>
    public class StatusRecord
    {
        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("Order")]
        public int Order { get; set; }

        [JsonProperty("Categories")]
        public List<Guid> Categories { get; set; }

        [JsonProperty("SubStatuses")]
        public List<StatusRecord> SubStatuses { get; set; }
    }
}
