/*
 * Runs a WebSocket server that shares the point-of-sale system's open orders with connected
 * clients and lets those clients mark items as served. The constructor loads JSON-backed caches
 * and starts the server. It then seeds a static order list that OrdersApi reads when answering
 * "get" requests. AddOrUpdate, Delete and NotifyUpdate broadcast changes to every client. A
 * client's "serve" request either edits the order right away or, for the order held in
 * CurrentOrder, is queued in a ready cache that ProcessReadyCache applies later. Product ids
 * recorded as served are turned into "served" broadcasts the next time AddOrUpdate sees those
 * products in Served status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.Plugins.SousChef.Services;
using WebSocketSharp;
using WebSocketSharp.Server;
using Resto.Front.Api.V4;
using Resto.Front.Api.V4.Data.Orders;
using Resto.Front.Api.V4.Editors;
using LormeDor.Front.Plugins.SousChef.iiko;

namespace LormeDor.Front.Plugins.SousChef.WebSocket
{

	/// <summary>
	/// Keeps its state in static fields, so every instance and OrdersApi share one order list, one
	/// set of caches and one server.
	/// </summary>
	internal class WServer
	{
		static JsonRpcSerializer JSRS = new JsonRpcSerializer();

		public static WebSocketServer Server;

		
		public WServer()
		{
			CurrentOrder = null;
			_processingReadyCache = false;
			_categoriesToUse = new CategoriesToUse("categories.json");
			_productsToServe = new OrderCache<List<Guid>>("ToServe.json");
			_readyCache = new OrderCache<List<Guid>>("Ready.json");

			// KeepClean is set to false, so the server does not sweep away inactive sessions.
			Server = new WebSocketServer(string.Format("ws://{0}:{1}", Properties.Settings.Default.ip, Properties.Settings.Default.port)) { KeepClean = false };

			Server.AddWebSocketService<OrdersApi>("/");

			_ordersList = new List<OrderInfo>();
			
			Server.Start();
			
			// The server is started before existing orders are loaded. Closed, deleted and
			// delivery orders are skipped, and initial is true so these orders produce no "new"
			// broadcasts.
			foreach (var order in PluginContext.Operations.GetOrders().Where(p=> (p.Status != OrderStatus.Closed) && (((p.Status != OrderStatus.Deleted))) && !(p is IDeliveryOrder)))
				AddOrUpdate(order, true);

			PluginContext.Log.Info(string.Format("Server initiated on adress ws://{0}:{1}", Server.Address, Server.Port));
		}

		static List<OrderInfo> _ordersList;

		static IOrderCache<List<Guid>> _readyCache;
		static IOrderCache<List<Guid>> _productsToServe;
		static CategoriesToUse _categoriesToUse;
		public static IOrder CurrentOrder;

		/// <summary>
		/// Appends ids to any list already stored for the order and writes the whole list back;
		/// calling it twice with the same id stores that id twice.
		/// </summary>
		static public void AddProductsToServe(Guid orderId, List<Guid> products)
		{
			List<Guid> _tempProds;
			_productsToServe.TryGetById(orderId, out _tempProds);
			if (_tempProds == null)
				_tempProds = new List<Guid>();
			_tempProds.AddRange(products);
			
			_productsToServe.AddOrUpdate(orderId, _tempProds);
		}

		static public void AddProductsToReadyCache(Guid orderId, List<Guid> products)
		{
			List<Guid> _tempProds;
			_readyCache.TryGetById(orderId, out _tempProds);

			if (_tempProds == null)
				_tempProds = new List<Guid>();
			_tempProds.AddRange(products);
			_readyCache.AddOrUpdate(orderId, _tempProds);
		}

		static bool _processingReadyCache = false;
		/// <summary>
		/// The flag makes a call that arrives while processing is still under way return at once
		/// instead of processing the cache twice.
		/// </summary>
		static public void ProcessReadyCache()
		{
			if (_processingReadyCache) return;

			_processingReadyCache = true;
			var keysList = new List<Guid>();
			foreach (var item in _readyCache)
			{
				try
				{
					// Each order is edited in two sessions: the first serves its products and is
					// submitted, then the order is fetched again and the second session unserves
					// them.
					var editS = PluginContext.Operations.CreateEditSession();
					
					var orderX = PluginContext.Operations.GetOrderById(item.Key);
					var orderStub = orderX.ToEntityStub();

					foreach (var product in item.Value)
					{
						var productStub = orderX.GetProduct(PluginContext.Operations, product).ToEntityStub();
						editS.ServeOrderItemProduct(productStub, orderStub);
					}

					PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), editS);

					IEditSession editS2 = PluginContext.Operations.CreateEditSession();
					orderX = PluginContext.Operations.GetOrderById(item.Key);
					orderStub = orderX.ToEntityStub();
					foreach (var product in item.Value)
					{
						var productStub = orderX.GetProduct(PluginContext.Operations, product).ToEntityStub();
						editS2.UnserveOrderItemProduct(productStub, orderStub);
					}

					// The ids are recorded as pending so that AddOrUpdate broadcasts "served" once
					// the order shows them as Served.
					AddProductsToServe(item.Key, item.Value);

					PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), editS2);

					// A key is collected only after both submits succeed; an entry that throws
					// stays in the cache and is tried again on the next call.
					keysList.Add(item.Key);
				}
				catch (Exception e)
				{
					PluginContext.Log.Error("Failed to process ready product from cache. Fix logic", e);
				}
			}

			// Entries are deleted after the loop, so the cache is not changed while it is being
			// enumerated.
			foreach (var key in keysList)
			{
				_readyCache.Delete(key);
			}
			
			
			_processingReadyCache = false;
		}

		
		public void Delete(IOrder order)
		{
			_ordersList.RemoveAll(p => p.Id == order.Id);
			var res = JSRS.Serialize(order.Id, "delete");
			PluginContext.Log.Info(string.Format("notify {0}", res));
			Server.WebSocketServices.Broadcast(res);
		}

		/// <summary>
		/// Broadcasts the order carried by the event argument and leaves _ordersList unchanged.
		/// </summary>
		public static void NotifyUpdate(object sender, OrderInfoChangedEventArgs e)
		{
			var res = JSRS.Serialize(e.Order, "update");
			PluginContext.Log.Info(string.Format("notify {0}", res));
			Server.WebSocketServices.Broadcast(res);
		}

		/// <summary>
		/// Returns the live shared list itself rather than a copy.
		/// </summary>
		public static List<OrderInfo> ConstructGetResponse()
		{
			return _ordersList;
		}
		
		/// <summary>
		/// For every Served product still pending in _productsToServe, sends a one-product "served"
		/// notice and removes that id from the stored list.
		/// </summary>
		public void AddOrUpdate(IOrder order, bool initial)
		{
			List<Guid> _tempProds;
			_productsToServe.TryGetById(order.Id, out _tempProds);

			foreach (var product in order.GetProducts(PluginContext.Operations).Where(p => p.Status == OrderItemStatus.Served))
			{
				if (_tempProds != null)
				{
					if (_tempProds.Contains(product.Id))
					{
						var serveForNotify = new ServeResponse
						{
							Id = order.Id,
							Products = new List<Guid>{product.Id}
						};
						var res = JSRS.Serialize(serveForNotify, "served");
						PluginContext.Log.Info(string.Format("notify {0}", res));
						Server.WebSocketServices.Broadcast(res);

						_tempProds.Remove(product.Id);
						_productsToServe.AddOrUpdate(order.Id, _tempProds);
					}
				}
			}
			

			// An order with no product in CookingStarted, CookingCompleted or Served status is
			// neither added nor broadcast, and an existing entry for it is not updated.
			if (!order.GetProducts(PluginContext.Operations).Any(p=>(p.Status == OrderItemStatus.CookingStarted) || (p.Status == OrderItemStatus.CookingCompleted)||(p.Status == OrderItemStatus.Served)))
				return;

			var orderInfo = ConstructOrderInfo(order);

			var sch = _ordersList.FirstOrDefault(p => p.Id == order.Id);
			// An existing entry is updated field by field, so the same object stays in the list
			// returned by ConstructGetResponse. Updates send no broadcast.
			if (sch != null)
			{
				sch.Id = orderInfo.Id;
				sch.Waiter = orderInfo.Waiter;
				sch.OpenTime = orderInfo.OpenTime;
				sch.Products = orderInfo.Products;
				sch.Tables = orderInfo.Tables;
			}
			else
			{
				_ordersList.Add(orderInfo);
				if (initial)
					return;
				var res = JSRS.Serialize(orderInfo, "new");
				PluginContext.Log.Info(string.Format("notify {0}", res));
				Server.WebSocketServices.Broadcast(res);
			}
		}

		private OrderInfo ConstructOrderInfo(IOrder order)
		{
			var res = new OrderInfo(order, _categoriesToUse);
			return res;
		}
	}

	public class OrdersApi : WebSocketBehavior
	{
		
		private JsonRpcSerializer JSRS = new JsonRpcSerializer();

		protected override void OnMessage(MessageEventArgs e)
		{
			try
			{
				PluginContext.Log.Info(string.Format("got message {0}", e.Data));
				Dictionary<string, object> dict = JSRS.Deserialize(e.Data);
				// A message with a "result" key is a client's reply to an earlier broadcast, so it
				// gets no response.
				if (dict.ContainsKey("result")) return;

				switch (dict["method"].ToString())
				{
					case "get":
						var res = WServer.ConstructGetResponse();
						var result = JSRS.Serialize(res, dict["id"]);
						
						PluginContext.Log.Info(string.Format("response {0}", result));
						Send(result);
						break;
					case "serve":
						serveItems(constructListToDelete(dict["params"]));
						var respose = JSRS.Serialize("ok", dict["id"]);
						
						PluginContext.Log.Info(string.Format("response {0}", respose));
						Send(respose);
						break;
					default:
						// -32601 is the JSON-RPC code for an unknown method.
						var err = JSRS.ConstructError("-32601");
						
						PluginContext.Log.Info(string.Format("response {0}", err));
						Send(err);
						break;
				}
			}
			catch (Exception)
			{
				// Any failure returns the JSON-RPC invalid-request error, for example a message
				// with no "method" or "id" key or a serve that throws.
				var err = JSRS.ConstructError("-32600");
				
				PluginContext.Log.Info(string.Format("response {0}", err));
				Send(err);
			}
		}

		protected override void OnOpen()
		{
		}

		private void serveItems(ServeResponse[] data)
		{
			
			// When CurrentOrder is null, no id matches it, so every item is edited right away and
			// none is queued.
			var NotCurrentOrders = data.Where(p => p.Id != WServer.CurrentOrder?.Id).ToArray();
			var CurrentOrders = data.Except(NotCurrentOrders).ToArray();


			foreach (var order in NotCurrentOrders)
			{
				var editSS = PluginContext.Operations.CreateEditSession();
				var orderX = PluginContext.Operations.GetOrderById(order.Id);
				var orderStub = orderX.ToEntityStub();
				foreach (var product in order.Products)
				{
					var productStub = orderX.GetProduct(PluginContext.Operations, product).ToEntityStub();

					editSS.ServeOrderItemProduct(productStub, orderStub);
				}

				PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), editSS);

				IEditSession editSS2 = PluginContext.Operations.CreateEditSession();
				orderX = PluginContext.Operations.GetOrderById(order.Id);
				orderStub = orderX.ToEntityStub();
				foreach (var product in order.Products)
				{
					var productStub = orderX.GetProduct(PluginContext.Operations, product).ToEntityStub();

					editSS2.UnserveOrderItemProduct(productStub, orderStub);
				}

				PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), editSS2);

				// Unlike the ready cache, these ids are recorded only after both submits.
				WServer.AddProductsToServe(order.Id, order.Products);
			}

			foreach (var _item in CurrentOrders)
			{
				WServer.AddProductsToReadyCache(_item.Id, _item.Products);
			}
		}

		/// <summary>
		/// Serializes the loosely typed params back to JSON and parses that JSON again as
		/// ServeResponse[]. For example, [{"Id":"…","Products":["…"]}] becomes one ServeResponse
		/// with one product id.
		/// </summary>
		private ServeResponse[] constructListToDelete(Object data)
		{
			var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
			var res = ser.Serialize(data);
			var result = ser.Deserialize<ServeResponse[]>(res);
			return result;
		}
	}
}
