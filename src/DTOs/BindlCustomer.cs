/*
 * Builds the customer block of a Bindl order from the loyalty card linked to a front order,
 * looking the client and card up through PluginInstance.ApiClient. The card number comes from the
 * order's external data under the key "Bindl card_number". A delivery order without that data is
 * matched by its client's first phone instead. When no client or card is found, the one-argument
 * constructor leaves every field null, while the two-argument one takes the customer stored on the
 * previous Bindl order.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using System;
using System.Linq;

namespace PluginInstance.DTOs
{
    public class BindlCustomer : IEquatable<BindlCustomer>
    {
        [JsonProperty(PropertyName = "id")]
        public int? Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }

        public BindlCustomer()
        { }

        public BindlCustomer(IOrder order)
        {
            // Null when the order carries no card data under this key; BindlOrder.GetIdServer
            // reads its IdServer from the same key.
            var externalData = OrderExternalData.JsonDeserializer(PluginContext.Operations.TryGetOrderExternalDataByKey(order, "Bindl card_number"));

            BindlClient client;
            BindlCardInfo cardInfo;

            if (externalData == null && order is IDeliveryOrder deliveryOrder)
            {
                var phone = deliveryOrder.Client?.Phones?.FirstOrDefault()?.Value;
                // The phone lookup yields card info, and the client is then fetched by that card's
                // Number; an empty CardId ends the chain with client null.
                cardInfo = string.IsNullOrEmpty(phone) ? null : PluginInstance.ApiClient.GetUserCards(phone);
                client = string.IsNullOrEmpty(cardInfo?.CardId) ? null : PluginInstance.ApiClient.GetClient(cardInfo.Number);
            }
            else
            {
                client = string.IsNullOrEmpty(externalData?.CardNumber) ? null : PluginInstance.ApiClient.GetClient(externalData?.CardNumber);
                cardInfo = client == null ? null : PluginInstance.ApiClient.GetCardInfoByCardNumber(externalData?.CardNumber);
            }

            // Both lookups must succeed; otherwise Id, Name and Phone all stay null, and such a
            // customer equals any other all-null one.
            if (cardInfo == null || client == null) { return; }

            Id = client.ClientId;
            Name = cardInfo.User.Fio;
            Phone = client.Phone;
        }

        public BindlCustomer(IOrder order, BindlOrder bindlOrder)
        {
            var externalData = OrderExternalData.JsonDeserializer(PluginContext.Operations.TryGetOrderExternalDataByKey(order, "Bindl card_number"));
            var client = string.IsNullOrEmpty(externalData?.CardNumber) ? null : PluginInstance.ApiClient.GetClient(externalData?.CardNumber);
            var cardInfo = client == null ? null : PluginInstance.ApiClient.GetCardInfoByCardNumber(externalData?.CardNumber);

            if (cardInfo == null || client == null)
            {
                // bindlOrder must not be null here, since it is read without a check; only its
                // Customer may be null, which gives null fields.
                Id = bindlOrder.Customer?.Id;
                Name = bindlOrder.Customer?.Name;
                Phone = bindlOrder.Customer?.Phone;
                return;
            }

            Id = client.ClientId;
            Name = cardInfo.User.Fio;
            Phone = client.Phone;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BindlCustomer);
        }

        public bool Equals(BindlCustomer other)
        {
            if (other == null)
            {
                return false;
            }

            // Id is a nullable int, so two null Ids match; names and phones are compared
            // ordinally, case included.
            if (Id.Equals(other.Id)
                && string.Equals(Name, other.Name)
                && string.Equals(Phone, other.Phone)
            )
            {
                return true;
            }

            return false;
        }
    }
}
