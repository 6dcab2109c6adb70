/*
 * Carries a delivery address to the service as JSON and compares addresses by value. The
 * constructor fills the three fields from the till order's address, and a missing address leaves
 * all of them null. Equals and GetHashCode use the same three strings, so equal addresses always
 * hash alike.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using System;

namespace PluginInstance.DTOs
{
    /// <summary>
    /// Delivery address; the street is a placeholder at the till, so the address text travels in
    /// the additional info of the delivery address.
    /// </summary>
    public class BindlAddress : IEquatable<BindlAddress>
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("house")]
        public string House { get; set; }

        [JsonProperty("flat")]
        public string Flat { get; set; }

        public BindlAddress()
        { }

        public BindlAddress(IDeliveryOrder deliveryOrder)
        {
            // deliveryOrder itself must not be null; only a null Address is tolerated by the
            // null-conditional reads.
            Address = deliveryOrder.Address?.AdditionalInfo;
            House = deliveryOrder.Address?.House;
            Flat = deliveryOrder.Address?.Flat;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BindlAddress);
        }

        public bool Equals(BindlAddress other)
        {
            if (other == null)
            {
                return false;
            }

            // string.Equals is ordinal and case-sensitive, and two null fields count as equal.
            return string.Equals(Address, other.Address)
                && string.Equals(House, other.House)
                && string.Equals(Flat, other.Flat);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Address, House, Flat);
        }
    }
}
