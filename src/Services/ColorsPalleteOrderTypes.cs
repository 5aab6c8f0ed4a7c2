using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using LormeDor.Front.Plugins.SousChef.iiko;
using LormeDor.Front.Plugins.SousChef.Transport;
using Newtonsoft.Json;
using System.Threading;

namespace LormeDor.Front.Plugins.SousChef.Services
{
	/// <summary>
	/// Палитра цветов для залов по типам заказа
	/// </summary>
	public class ColorsPalleteOrderTypes
    {
        /// <summary>
        /// Replaced as a whole on each reload, never modified in place, so readers see either the
        /// old list or the new one.
        /// </summary>
        private static List<ColorRecord> _colorsRecord = new List<ColorRecord>();

        /// <summary>
        /// Held in a static field so the timer stays referenced and keeps firing.
        /// </summary>
        private static Timer _syncTimer; //каждый час.

        public static void StartTimer()
        {
            try
            {
                // The first load runs synchronously so lookups have data right after StartTimer
                // returns; its failure is logged and rethrown.
                _colorsRecord = SousChefSettingsForApp.LoadExternalSettings<List<ColorRecord>>(GeneralSettings.DesignSettingsName);
                // A reload that throws is logged and keeps the previous list, so it can't end the
                // host process; otherwise the list is replaced with whatever the load returns.
                _syncTimer = new Timer(state =>
                {
                    try
                    {
                        _colorsRecord = SousChefSettingsForApp.LoadExternalSettings<List<ColorRecord>>(GeneralSettings.DesignSettingsName);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error($"Ошибка, при получении настроек дизайна.\n{e}");
                    }
                });
                // First reload after one hour, then every hour (3,600,000 ms).
                _syncTimer.Change(3600000, 3600000);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Ошибка, при получении настроек дизайна.\n{e}");
                throw;
            }
        }

		/// <summary>
		/// Возвращает цвета по идентификатору типа заказа или цвета по умолчанию(первый)
		/// </summary>
		/// <param name="orderTypeId">идентификатор типа заказа</param>
		/// <returns></returns>
		public static ColorRecord GetColorsByOrderTypeIdOrDefault(Guid? orderTypeId)
        {
            // With an id this returns null when no record matches; the first record is used only
            // when no id is given.
            if (orderTypeId != null)
            {
                return _colorsRecord.FirstOrDefault(c => c.OrderTypeId == (Guid)orderTypeId);
            }
            return FirstColor();
        }

		/// <summary>
		/// Возвращает цвета по типу заказа или цвета по умолчанию(первый)
		/// </summary>
		/// <param name="orderInfo">Типа заказа</param>
		/// <returns></returns>
		public static ColorRecord GetColorsByOrderInfoOrDefault(OrderInfo orderInfo = null)
        {
            // Unlike the Guid overload, an unknown order type falls back to the first record.
            if (orderInfo != null && _colorsRecord.FirstOrDefault(c => c.OrderTypeId == orderInfo.Id) != null)
            {
                return _colorsRecord.FirstOrDefault(c => c.OrderTypeId == orderInfo.Id);
            }
            return FirstColor();
        }

        /// <summary>
        /// Возвращает первый цвет из списка или null
        /// </summary>
        /// <returns></returns>
        public static ColorRecord FirstColor()
        {
            // Null when the list is empty.
            return _colorsRecord.FirstOrDefault();
        }

        /// <summary>
        /// Возвращает весь список цветов
        /// </summary>
        /// <returns></returns>
        public static List<ColorRecord> GetAll()
        {
            // Returns the live list itself, not a copy.
            return _colorsRecord;
        }
    }

    /// <summary>
    /// Описание цветов для залов по типам заказа
    /// </summary>
    public class ColorRecord
    {
        [JsonProperty("OrderTypeId")]
        public Guid OrderTypeId { get; set; }
     
        [JsonProperty("BackgroundColor")]
        public string BackgroundColor { get; set; }

        [JsonProperty("FontColor")]
        public string FontColor { get; set; }

        [JsonProperty("CommentBackgroundColor")]
        public string CommentBackgroundColor { get; set; }

        [JsonProperty("CommentFontColor")]
        public string CommentFontColor { get; set; }

        [JsonProperty("DefaultProductBackgroundColor")]
        public string DefaultProductBackgroundColor { get; set; }

        [JsonProperty("DefaultProductFontColor")]
        public string DefaultProductFontColor { get; set; }

        [JsonProperty("ProductCommentBackgroundColor")]
        public string ProductCommentBackgroundColor { get; set; }

        [JsonProperty("ProductCommentFontColor")]
        public string ProductCommentFontColor { get; set; }
    }

}
