/*
 * Builds the service's view of a till payment item and compares such views by value. The
 * constructor turns the prepay flag into Prepay or AfterPay and the payment status into
 * PaidByClient or NotPaid. Equals and GetHashCode both cover all four strings, so two views that
 * are equal always share a hash.
 */
using Newtonsoft.Json;
using PluginInstance.Enums;
using PluginInstance.Extensions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using System;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Payment of an order as the service sees it; Type and Status use the wire strings of
    /// BindlPaymentType and BindlPaymentStatus.
    /// </summary>
    public class BindlPayment : IEquatable<BindlPayment>
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("paymentTypeId")]
        public string PaymentTypeId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        public BindlPayment()
        { }

        public BindlPayment(IPaymentItem item)
        {
            // Both ids come from Guid.ToString with its default format, e.g. 32 hex digits split
            // by hyphens, so they compare as text and not as Guids.
            Id = item.Id.ToString();
            PaymentTypeId = item.Type.Id.ToString();
            Type = item.IsPrepay ? BindlPaymentType.Prepay.DisplayName() : BindlPaymentType.AfterPay.DisplayName();
            // Only PaymentStatus.Closed counts as paid; an Incoming item, or any other status,
            // gives NotPaid.
            Status = item.Status == PaymentStatus.Closed ? BindlPaymentStatus.PaidByClient.DisplayName() : BindlPaymentStatus.NotPaid.DisplayName();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BindlPayment);
        }

        public bool Equals(BindlPayment other)
        {
            if (other == null)
            {
                return false;
            }

            // Comparison is ordinal, so a payment whose Status moves from NotPaid to PaidByClient
            // no longer equals its earlier view.
            return string.Equals(Id, other.Id)
                && string.Equals(PaymentTypeId, other.PaymentTypeId)
                && string.Equals(Type, other.Type)
                && string.Equals(Status, other.Status);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, PaymentTypeId, Type, Status);
        }
    }
}
