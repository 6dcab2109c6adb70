using PluginInstance.DTOs;
using PluginInstance.Handlers;
using PluginInstance.Observers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.Helpers
{
    internal static class DiscountHelper
    {
        internal static bool TryAddDiscount(ref BindlOrder bindlOrder, IOrder order, IEditSession editSession, bool isRounding = false)
        {
            try
            {
                // Changes are submitted here only when the caller passed no edit session. A caller
                // that passes its own session must submit it itself.
                var isOwnSession = editSession == null;
                IDiscountType discountType = PluginContext.Operations.GetDiscountTypeById(PluginSettingsHelper.FlexibleDiscountId);

                // возвращает ложь если тип скидки не нашелся или если ничего списывать не надо
                if (discountType == null || bindlOrder.DiscountSum <= 0)
                    return false;

                // если еще не создалась среда то создаем
                if (editSession == null)
                    editSession = PluginContext.Operations.CreateEditSession();

                // общая сумма для списания
                decimal resultSum = isRounding
                    ? decimal.Round(bindlOrder.DiscountSum, 0)
                    : decimal.Round(bindlOrder.DiscountSum, 2);

                // если скидка уже списана возвращаем правду
                if (order.AppliedDiscounts.Any(d => d.Discount.DiscountType.Id == discountType.Id &&
                                                   d.DiscountSum == resultSum))
                    return true;

                // ранее примененная скидка этого типа
                var appliedDiscount = order.AppliedDiscounts
                    .FirstOrDefault(d => d.Discount.DiscountType.Id == PluginSettingsHelper.FlexibleDiscountId);

                // While a bill is printed, the discount cannot be changed. The staff member is
                // warned to cancel the bill, and the call returns false without touching the
                // order.
                var isBillPrinted = order.BillTime != null;
                if (isBillPrinted)
                { PluginContext.Operations.AddWarningMessage($"Для применения скидки к заказу {order.Number} отмените пречек.", "Bindl Plugin", null);
                    return false;
                }

                // удаляем старую скидку и в конце добавляем новую, если ранее она была
                if (appliedDiscount != null)
                    editSession.DeleteDiscount(appliedDiscount.Discount, PluginContext.Operations.GetOrderById(order.Id));

                // добавляем скидку бинда
                editSession.AddFlexibleSumDiscount(resultSum, discountType, PluginContext.Operations.GetOrderById(order.Id));

                // коммитим если не было своей SubmitChanges
                if (isOwnSession && !isBillPrinted)
                    PluginContext.Operations.SubmitChanges(editSession, PluginInstance.Credentials);
                // When the caller owns the session, true means the discount is queued in that
                // session, not yet submitted.
                return true;
            }
            catch (ArgumentOutOfRangeException ex) when (ex.Message.Contains("doesn't fit for the currency settings")) //попытка создания выходящей за размеры скидки
            {
                if (PluginSettingsHelper.FullLog) PluginContext.Log.Error("Error when try add discount. Change sum for add and trying again.", ex);
                // The currency settings rejected the sum. The call is retried once with a fresh
                // order, its own session, and the sum rounded to whole units, for example 123.45
                // becomes 123. A rejected whole-unit sum returns false.
                return !isRounding && TryAddDiscount(ref bindlOrder, PluginContext.Operations.GetOrderById(order.Id), null, true);
            }
        }

        internal static bool TryUpdateDiscount(IOrder order, IOperationService os, out BindlOrder bindlOrder, bool isRounding = false)
        {
            try
            {

                // Only orders already loaded from the external service are handled. Any other
                // order returns false with a null bindlOrder.
                bindlOrder = BindlOrderHandler.BindlOrdersFromApi.FirstOrDefault(bindl => bindl.Id == order.Id.ToString());

                if (bindlOrder == null)
                    return false;

                // получаем данные о заказе 
                string orderExternalData = order.TryGetOrderExternalDataByKey("Bindl card_number");
                // The stored card data is required to recalculate the discount. Without it, or
                // when it cannot be parsed, nothing is changed.
                if (string.IsNullOrEmpty(orderExternalData))
                    return false;

                // получаем информацию по заказу
                var externalData = OrderExternalData.JsonDeserializer(orderExternalData);
                if (externalData is null)
                    return false;

                List<Item> itemsExternalData = new List<Item>(bindlOrder.Items);

                // Проверяем есть ли запись о ранее списанной скидке
                var discount = order.AppliedDiscounts.FirstOrDefault(x =>
                   x.Discount.DiscountType.Id == PluginSettingsHelper.FlexibleDiscountId);

                // The discount is only recalculated, never created here. An order without the
                // flexible discount returns false.
                if (discount == null)
                    return false;

                var discItem = discount.DiscountSumByOrderItemId
                    .FirstOrDefault(x =>
                        x.Value > 0);

                var discountItem = order.Items
                    .OfType<IOrderProductItem>()
                    .FirstOrDefault(i => !i.Deleted && i.Id == discItem.Key);

                if (discountItem != null)
                    decimal.Round(discItem.Value * 100 / (discountItem.ResultSum + discItem.Value), 0);

                if (externalData is null ||
                    externalData.DiscountPercent == 0)
                    return false;

                // The time of this change is recorded for the order, replacing any earlier entry.
                OrderObserver.LastChanges.Remove(order.Id);
                OrderObserver.LastChanges.Add(order.Id, DateTime.Now);

                var editSession = os.CreateEditSession();

                // удаляем старько скидку
                editSession.DeleteDiscount(discount.Discount, os.GetOrderById(order.Id));

                // обновляем и определяем заново
                order = os.GetOrderById(order.Id);

                // получаем круглую сумму для скидки
                var discountSum = isRounding
                    ? decimal.Round(externalData.DiscountPercent / 100 * order.FullSum)
                    : decimal.Round(externalData.DiscountPercent / 100 * order.FullSum, 2);

                // добавляем новую скидку
                editSession.AddFlexibleSumDiscount(discountSum, discount.Discount.DiscountType, os.GetOrderById(order.Id));


                os.SubmitChanges(editSession, PluginInstance.Credentials);

                // The applied sum is read back after submit, so the external order stores the
                // value the front actually applied, or zero when no discount is left.
                var resultDiscount = os.GetOrderById(order.Id)!.AppliedDiscounts
                    .FirstOrDefault(d => d.Discount.DiscountType.Id == PluginSettingsHelper.FlexibleDiscountId)?.DiscountSum ?? 0;

                // меняем данные внутри кастомного заказа
                bindlOrder.DiscountSum = resultDiscount;

                return true;

            }
            catch (ArgumentOutOfRangeException ex) when (ex.Message.Contains("doesn't fit for the currency settings")) //попытка создания выходящей за размеры скидки
            {
                if (PluginSettingsHelper.FullLog) PluginContext.Log.Error("Error update discount.", ex);
                // The rounded sum was rejected, so the whole recalculation is retried once with
                // whole-unit rounding. A rejected whole-unit sum returns false.
                bindlOrder = null;
                return !isRounding && TryUpdateDiscount(order, os, out bindlOrder, true);
            }
        }
    }
}
