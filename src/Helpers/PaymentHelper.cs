/*
 * Adds Bindl online payments to an iiko order that is still new: a prepayment for the result sum
 * when Bindl reports the order paid, and a bonus payment for the bonus sum. Each payment is also
 * recorded in bindlOrder.Payments under the same GUID as its iiko payment item, and an existing
 * record of a type blocks adding that type again. A session supplied by the caller is left for the
 * caller to submit; without one, the method opens and submits its own. A currency-precision error
 * triggers one retry with amounts rounded to whole units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using PluginInstance.DTOs;
using PluginInstance.Enums;
using PluginInstance.Extensions;

namespace PluginInstance.Helpers
{
    internal static class PaymentHelper
    {
        internal static bool TryAddPayment(ref BindlOrder bindlOrder, IOrder order, IEditSession editSession, bool isRounding = false)
        {
            bool result;
            try
            {
                // An order that already holds a payment of the Bindl payment type gets nothing,
                // not even a bonus payment.
                if (order.Payments.FirstOrDefault(p => p.Type.Id == PluginInstance.BindlPayment.Id) != null)
                {
                    result = false;
                }
                else
                {
                    // isOwnSession records that the session was opened here, and only then are
                    // changes submitted inside this method.
                    bool isOwnSession = editSession == null;
                    bool paymentAdded = false;
                    bool prepaymentAdded = false;
                    if (editSession == null)
                    {
                        editSession = PluginContext.Operations.CreateEditSession();
                    }
                    INewPaymentItemStub newPaymentItemStub = null;
                    // Work is done on a copy, so a throw from an add leaves the stored records as
                    // they were.
                    List<BindlPayment> payments = (bindlOrder.Payments == null) ? new List<BindlPayment>() : new List<BindlPayment>(bindlOrder.Payments);
                    // isPaid requires PayStatus to equal the display name of PaidByClient or
                    // PaidByAdmin, compared as strings.
                    bool isPaid = (bindlOrder.PayStatus == BindlPaymentStatus.PaidByClient.DisplayName() || bindlOrder.PayStatus == BindlPaymentStatus.PaidByAdmin.DisplayName()) && (bindlOrder.PaymentType == BindlPaymentType.Prepay.DisplayName() || bindlOrder.PayStatus != BindlPaymentStatus.NotPaid.DisplayName());
                    // Orders in any status other than New are left untouched, and false is
                    // returned.
                    if (order.Status != OrderStatus.New)
                    {
                        result = false;
                    }
                    else
                    {
                        // A prepayment is added only when the list has no record of the Bindl
                        // payment type and the order is paid.
                        if ((from p in payments
                             where p.PaymentTypeId == PluginInstance.BindlPayment.Id.ToString()
                             select p).FirstOrDefault() == null && isPaid)
                        {
                            BindlPayment prepayment = new BindlPayment
                            {
                                Id = Guid.NewGuid().ToString(),
                                PaymentTypeId = PluginInstance.BindlPayment.Id.ToString(),
                                Type = bindlOrder.PaymentType,
                                Status = bindlOrder.PayStatus
                            };
                            PluginContext.Log.Warn(string.Format("Discount for order {0} ({1}) - {2}", order.Number, order.Id, bindlOrder.DiscountSum));
                            PluginContext.Log.Warn(string.Format("Payment for order {0} ({1}) - {2}", order.Number, order.Id, bindlOrder.ResultSum));
                            // Rounding mode: 123.456 becomes 123.46, or 123 when rounding to whole
                            // units. The bonus sum below is rounded only in the whole-unit mode.
                            decimal sum = isRounding ? decimal.Round(bindlOrder.ResultSum) : decimal.Round(bindlOrder.ResultSum, 2);
                            // The record's GUID is reused as the payment item id, which ties the
                            // stored record to the iiko payment.
                            newPaymentItemStub = editSession.AddExternalPaymentItem(Guid.Parse(prepayment.Id), sum, true, null, null, PluginInstance.BindlPayment, order, null);
                            if (newPaymentItemStub == null)
                            {
                                // This exception is not caught here, so it reaches the caller.
                                throw new Exception("Error add payment to order.");
                            }
                            payments.Add(prepayment);
                            paymentAdded = true;
                            prepaymentAdded = true;
                        }
                        // The bonus does not depend on isPaid: any positive BonusSum without an
                        // existing bonus record is added. For example, a BonusSum of 50 adds a
                        // payment of 50 of the external bonus type.
                        if ((from p in payments
                             where p.PaymentTypeId == PluginInstance.BindlExternalBonusPayment.Id.ToString()
                             select p).FirstOrDefault() == null && bindlOrder.BonusSum > decimal.Zero)
                        {
                            BindlPayment bonusPayment = new BindlPayment
                            {
                                Id = Guid.NewGuid().ToString(),
                                PaymentTypeId = PluginInstance.BindlExternalBonusPayment.Id.ToString(),
                                Type = bindlOrder.PaymentType,
                                Status = bindlOrder.PayStatus
                            };
                            PluginContext.Log.Warn(string.Format("Bonus to spent for order {0} ({1}) - {2}", order.Number, order.Id, bindlOrder.BonusSum));
                            newPaymentItemStub = (editSession.AddExternalPaymentItem(Guid.Parse(bonusPayment.Id), isRounding ? decimal.Round(bindlOrder.BonusSum) : bindlOrder.BonusSum, true, null, null, PluginInstance.BindlExternalBonusPayment, order, null) ?? throw new Exception("Error add bonus to order."));
                            payments.Add(bonusPayment);
                            paymentAdded = true;
                        }
                        // Reached only after every add succeeded, and the new records are written
                        // back to the BindlOrder.
                        bindlOrder.Payments = new List<BindlPayment>(payments);
                        // A session supplied by the caller is not submitted here. The notice to
                        // close the order at the register appears only for a prepayment submitted
                        // in this method's own session.
                        if (isOwnSession && paymentAdded)
                        {
                            PluginContext.Operations.SubmitChanges(editSession, PluginInstance.Credentials);
                            if (prepaymentAdded)
                            {
                                PluginContext.Operations.AddNotificationMessage(string.Format("Bindl: В заказ №{0} был добавлен тип оплаты, так как он был оплачен онлайн. Закройте заказ на кассе.", order.Number), "Bindl Plugin");
                            }
                        }
                        // newPaymentItemStub holds the last item added, so it is non-null whenever
                        // the prepayment or the bonus was added.
                        result = (newPaymentItemStub != null);
                    }
                }
            }
            catch (ArgumentOutOfRangeException ex) when (ex.Message.Contains("doesn't fit for the currency settings"))
            {
                if (PluginSettingsHelper.FullLog)
                {
                    PluginContext.Log.Error("Error when try add payment. Change sum for add and trying again.", ex);
                }
                result = !isRounding && TryAddPayment(ref bindlOrder, PluginContext.Operations.GetOrderById(order.Id), null, true);
            }
            return result;
        }
    }
}
