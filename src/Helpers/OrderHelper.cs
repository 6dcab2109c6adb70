/*
 * Turns an incoming Bindl order into an iiko order, either a table order in the hall or a courier
 * delivery. Both methods check the customer's name and phone, resolve an iiko client, add products
 * through ProductHelper, submit the edit session and stamp OrderObserver.LastChanges. They then
 * hand a freshly read order to DiscountHelper and PaymentHelper, which work in their own sessions.
 * Problems are shown to the operator and logged, and null is returned. A currency-precision error
 * restarts the whole creation once, in whole-unit rounding mode, on a fresh edit session.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Newtonsoft.Json;
using PluginInstance.DTOs;
using PluginInstance.Observers;

namespace PluginInstance.Helpers
{
	internal static class OrderHelper
	{
		/// <summary>
		/// Returns null when the order is rejected or creation fails; errors are shown to the
		/// operator, not thrown. When isRounding is true, sums are rounded to whole units for
		/// currencies that reject fractional amounts.
		/// </summary>
		public static IOrder CreateCommonOrder(IEditSession editSession, ref List<IProduct> products, ref BindlOrder bindlOrder, bool isRounding = false)
		{
			// Stays null on every path that rejects the order or fails, and that null is what the
			// caller receives.
			IOrder order = null;
			try
			{
				// Name is checked before phone, so an order missing both reports only the missing
				// name. A null Customer throws here and ends in the general catch.
				if (string.IsNullOrEmpty(bindlOrder.Customer.Name))
				{
					PluginContext.Operations.AddErrorMessage(string.Format("Заказ Bindl {0} не будет создан, так как не указано имя клиента.", bindlOrder.IdServer), "Bindl Plugin");
				}
				else if (string.IsNullOrEmpty(bindlOrder.Customer.Phone))
				{
					PluginContext.Operations.AddErrorMessage(string.Format("Заказ Bindl {0} не будет создан, так как не указан номер телефона клиента.", bindlOrder.IdServer), "Bindl Plugin");
				}
				else
				{
					string tableId = bindlOrder.TableId;
					// Only sections bound to this terminal's group that hold at least one table
					// are searched for the table.
					ITerminalsGroup hostTerminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
					if (PluginSettingsHelper.FullLog)
					{
						PluginContext.Log.Info("Host terminal group for table check: \"" + hostTerminalsGroup.Name + "\"");
						PluginContext.Log.Info("TableId from Bindl for search: " + tableId);
					}
					List<IRestaurantSection> sections = (from x in PluginContext.Operations.GetRestaurantSections()
					where x.Tables.Any() && x.TerminalsGroup.Id == hostTerminalsGroup.Id
					select x).ToList();
					ITable table = null;
					foreach (IRestaurantSection restaurantSection in sections)
					{
						if (PluginSettingsHelper.FullLog)
						{
							string tables = JsonConvert.SerializeObject((from t in restaurantSection.Tables
							select string.Format("Number: {0}, Name: {1}", t.Number, t.Name)), new JsonSerializerSettings
							{
								ReferenceLoopHandling = ReferenceLoopHandling.Ignore
							});
							PluginContext.Log.Info("Checking table in section \"" + restaurantSection.Name + "\"...");
							PluginContext.Log.Info("Tables in section: " + tables);
						}
						// The table number is turned into text and compared with TableId by exact
						// ordinal equality, and inactive tables are skipped. The break leaves only
						// this section's loop, so when several sections hold a match, the match in
						// the last section searched is used.
						foreach (ITable sectionTable in restaurantSection.Tables)
						{
							if (sectionTable.IsActive && sectionTable.Number.ToString().Equals(tableId))
							{
								table = sectionTable;
								break;
							}
						}
					}
					// No match, including a null TableId, falls back to the terminal group's
					// default table.
					if (table == null)
					{
						table = hostTerminalsGroup.DefaultTable;
					}
					IUser currentUser = PluginContext.Operations.GetCurrentUser();
					List<ITable> orderTables = new List<ITable>
					{
						table
					};
					// The order is created for the current front user with the single resolved
					// table. The type lookup yields the default type for the common service type,
					// or null when none is marked default.
					INewOrderStub newOrderStub = editSession.CreateOrder(orderTables, null, false, currentUser);
					editSession.SetOrderType(PluginContext.Operations.GetOrderTypes().FirstOrDefault(o => o.OrderServiceType == OrderServiceTypes.Common && o.IsDefaultForServiceType), newOrderStub);
					// The guest label is the customer name followed by the raw TableId from Bindl,
					// even when the default table was used.
					INewOrderGuestItemStub newOrderGuestItemStub = editSession.AddOrderGuest(bindlOrder.Customer.Name + " (Стол №" + tableId + ")", newOrderStub);
					// Loyalty cards are looked up by phone only when the customer has a Bindl id.
					// Without one, no card data is attached and ClientHelper receives a null card.
					BindlCardInfo bindlCardInfo = bindlOrder.Customer?.Id != null ? PluginInstance.ApiClient.GetUserCards(bindlOrder.Customer.Phone) : null;
					if (bindlCardInfo != null)
					{
						// The Bindl server id, card number and loyalty discount percent are stored
						// as JSON under the "Bindl card_number" key on the order.
						string externalData = JsonConvert.SerializeObject(new OrderExternalData(bindlOrder?.IdServer, bindlCardInfo?.Number, bindlCardInfo.Loyalty.DiscountPercent, true));
						editSession.AddOrderExternalData("Bindl card_number", externalData, false, newOrderStub);
					}
					IClient clientForBindlOrder = ClientHelper.GetClientForBindlOrder(bindlOrder, bindlCardInfo);
					// Without an iiko client nothing is submitted: the edit session is abandoned
					// and null is returned.
					if (clientForBindlOrder == null)
					{
						PluginContext.Operations.AddErrorMessage("Заказ от Bindl не будет создан. Не удалось найти\\создать клиента в iiko.", "Bindl Plugin");
					}
					else
					{
						// A false result from ProductHelper becomes an exception, so the general
						// catch logs it and informs the operator, and the order is never
						// submitted.
						if (!ProductHelper.AddProductsToOrder(ref bindlOrder, ref products, editSession, newOrderStub, newOrderGuestItemStub, isRounding))
						{
							throw new Exception("Error added products to new common order from Bindl.");
						}
						// Submitting creates the order. The stub is then resolved to the real
						// IOrder, whose Id every later call uses.
						order = PluginContext.Operations.SubmitChanges(editSession, PluginInstance.Credentials).Get(newOrderStub);
						// Removing before adding replaces any earlier timestamp recorded for this
						// order id with the creation time.
						OrderObserver.LastChanges.Remove(order.Id);
						OrderObserver.LastChanges.Add(order.Id, DateTime.Now);
						// Discount and payment each receive a freshly read order and a null edit
						// session, so each helper applies its own changes to the submitted order.
						// Discount is attempted before payment.
						bool discount = DiscountHelper.TryAddDiscount(ref bindlOrder, PluginContext.Operations.GetOrderById(order.Id), null, isRounding);
						bool payment = PaymentHelper.TryAddPayment(ref bindlOrder, PluginContext.Operations.GetOrderById(order.Id), null, isRounding);
						PluginContext.Operations.AddClientToOrder(order, clientForBindlOrder, PluginInstance.Credentials);
						// The online-payment notice depends on whether a payment was added.
						if (payment)
						{
							PluginContext.Operations.AddNotificationMessage(string.Format("{0}: Создан новый заказ на стол. Номер заказа {1}. Заказ оплачен онлайн, не забудьте закрыть его в iikoFront!", "Bindl Plugin", order.Number), "Bindl Plugin");
						}
						else
						{
							PluginContext.Operations.AddNotificationMessage(string.Format("{0}: Создан новый заказ на стол. Номер заказа {1}.", "Bindl Plugin", order.Number), "Bindl Plugin");
						}
						// The order is read again so the caller gets its state after discount,
						// payment and client were applied.
						order = PluginContext.Operations.GetOrderById(order.Id);
					}
				}
			}
			catch (ArgumentOutOfRangeException ex) when (!isRounding && ex.Message.Contains("doesn't fit for the currency settings"))
			{
				if (PluginSettingsHelper.FullLog)
				{
					PluginContext.Log.Error("Error when try add discount. Change sum for add and trying again.", ex);
				}
				order = CreateCommonOrder(PluginContext.Operations.CreateEditSession(), ref products, ref bindlOrder, true);
			}
			catch (Exception ex)
			{
				// Any other failure, including the product error above or a null customer, is
				// logged with the Bindl id and shown to the operator with the exception message.
				PluginContext.Log.Error(string.Format("Error create common order (idServer: {0}).", bindlOrder.IdServer), ex);
				PluginContext.Operations.AddErrorMessage("Не удалось создать заказ в зале от Bindl!\n" + ex.Message, "Bindl Plugin");
			}
			return order;
		}

		/// <summary>
		/// Builds a courier delivery. Unlike the table order, it requires a Bindl loyalty card for
		/// the customer's phone and checks for it before resolving the client.
		/// </summary>
		public static IOrder CreateDeliveryOrder(IEditSession editSession, ref List<IProduct> products, ref BindlOrder bindlOrder, bool isRounding = false)
		{
			IOrder order = null;
			try
			{
				if (string.IsNullOrEmpty(bindlOrder.Customer.Name))
				{
					PluginContext.Operations.AddErrorMessage(string.Format("Доставка Bindl {0} не будет создана, так как не указано имя клиента.", bindlOrder.IdServer), "Bindl Plugin");
				}
				else if (string.IsNullOrEmpty(bindlOrder.Customer.Phone))
				{
					PluginContext.Operations.AddErrorMessage(string.Format("Доставка Bindl {0} не будет создана, так как не указан номер телефона клиента.", bindlOrder.IdServer), "Bindl Plugin");
				}
				else
				{
					IUser currentUser = PluginContext.Operations.GetCurrentUser();
					// Only an active order type that is the default for courier delivery is used.
					// If none exists, null is passed on to CreateDeliveryOrder.
					IOrderType orderType = PluginContext.Operations.GetOrderTypes().FirstOrDefault(t => t.IsActive && t.IsDefaultForServiceType && t.OrderServiceType == OrderServiceTypes.DeliveryByCourier);
					DateTime now = DateTime.Now;
					// Delivery time is now plus the front's self-service delivery duration, or 15
					// minutes when the settings or the duration are missing. For example, a
					// 40-minute setting at 12:00 gives 12:40.
					double deliveryMinutes = PluginContext.Operations.GetFrontDeliverySettings()?.SelfServiceDeliveryDuration?.TotalMinutes ?? 15.0;
					DateTime deliveryDateTime = now.AddMinutes(deliveryMinutes);
					// The card lookup here is unconditional, and a null result stops the delivery
					// with an operator message and an error log.
					BindlCardInfo bindlCardInfo = PluginInstance.ApiClient.GetUserCards(bindlOrder.Customer.Phone);
					if (bindlCardInfo == null)
					{
						PluginContext.Operations.AddErrorMessage("Не найден, либо не указан гость в заказе от Bindl. Доставка не будет создана.", "Bindl Plugin");
						PluginContext.Log.Error(string.Format("Customer not set in Bindl order (id: {0}). Delivery order will not be created.", bindlOrder.IdServer));
					}
					else
					{
						IClient clientForBindlOrder = ClientHelper.GetClientForBindlOrder(bindlOrder, bindlCardInfo);
						if (clientForBindlOrder == null)
						{
							PluginContext.Operations.AddErrorMessage("Не удалось добавить гостя в заказ от Bindl. Доставка не будет создана.", "Bindl Plugin");
							PluginContext.Log.Error(string.Format("Failed added client to iiko order by Bindl order (id: {0}). Delivery order will not be created.", bindlOrder.IdServer));
						}
						else
						{
							// The free-text address goes into AdditionalInfo, which is empty when
							// there is no address. House and flat default to "1" when missing.
							string addressText = (bindlOrder.BindlAddress != null && !string.IsNullOrEmpty(bindlOrder.BindlAddress.Address)) ? bindlOrder.BindlAddress.Address : null;
							// The street is the first one whose name contains this fixed search
							// text. First throws when nothing matches, and the general catch
							// reports that failure.
							IStreet street = PluginContext.Operations.SearchStreets("----------", SearchType.Contains, StreetFields.Name, null).First();
							AddressDto address = new AddressDto
							{
								StreetId = street.Id,
								House = (string.IsNullOrEmpty(bindlOrder.BindlAddress?.House) ? "1" : bindlOrder.BindlAddress.House),
								Building = null,
								Doorphone = null,
								Entrance = null,
								Flat = (string.IsNullOrEmpty(bindlOrder.BindlAddress?.Flat) ? "1" : bindlOrder.BindlAddress.Flat),
								Floor = null,
								AdditionalInfo = (!string.IsNullOrEmpty(addressText) ? addressText : string.Empty)
							};
							// The customer phone, address, delivery time, order type, client and
							// current user are all passed into the stub in one call.
							INewDeliveryOrderStub newDeliveryOrderStub = editSession.CreateDeliveryOrder(null, now, bindlOrder.Customer.Phone, address, deliveryDateTime, orderType, clientForBindlOrder, currentUser, null, false);
							// The guest is named after the customer alone, with no table suffix.
							INewOrderGuestItemStub newOrderGuestItemStub = editSession.AddOrderGuest(bindlOrder.Customer?.Name ?? "Гость Bindl", newDeliveryOrderStub);
							// Products are added before the card data here, the reverse of the
							// table order. A failure throws before anything is submitted.
							if (!ProductHelper.AddProductsToOrder(ref bindlOrder, ref products, editSession, newDeliveryOrderStub, newOrderGuestItemStub, isRounding))
							{
								throw new Exception("Error added products to new delivery order from Bindl.");
							}
							string externalData = JsonConvert.SerializeObject(new OrderExternalData(bindlOrder?.IdServer, bindlCardInfo?.Number, bindlCardInfo.Loyalty.DiscountPercent, true));
							editSession.AddOrderExternalData("Bindl card_number", externalData, false, newDeliveryOrderStub);
							// After submit the flow matches the table order: stamp LastChanges,
							// then try discount and payment on a fresh read, each in its own
							// session.
							order = PluginContext.Operations.SubmitChanges(editSession, PluginInstance.Credentials).Get(newDeliveryOrderStub);
							OrderObserver.LastChanges.Remove(order.Id);
							OrderObserver.LastChanges.Add(order.Id, DateTime.Now);
							DiscountHelper.TryAddDiscount(ref bindlOrder, PluginContext.Operations.GetOrderById(order.Id), null, isRounding);
							PaymentHelper.TryAddPayment(ref bindlOrder, PluginContext.Operations.GetOrderById(order.Id), null, isRounding);
							// The notice does not depend on whether payment was added. The order
							// returned is the one read at submit, not re-read after discount and
							// payment.
							PluginContext.Operations.AddNotificationMessage(string.Format("Создан новый заказ доставки от Bindl. Номер заказа {0}", order.Number), "Bindl Plugin");
						}
					}
				}
			}
			catch (ArgumentOutOfRangeException ex) when (!isRounding && ex.Message.Contains("doesn't fit for the currency settings"))
			{
				if (PluginSettingsHelper.FullLog)
				{
					PluginContext.Log.Error("Error when try add discount. Change sum for add and trying again.", ex);
				}
				order = CreateDeliveryOrder(PluginContext.Operations.CreateEditSession(), ref products, ref bindlOrder, true);
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(string.Format("Error create delivery order (idServer: {0}).", bindlOrder.IdServer), ex);
				PluginContext.Operations.AddErrorMessage("Не удалось создать доставку от Bindl!\n" + ex.Message, "Bindl Plugin");
			}
			return order;
		}
	}
}
