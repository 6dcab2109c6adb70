using PluginInstance.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;

namespace PluginInstance.Helpers
{
    public class ClientHelper
    {
        /// <summary>
        /// Возвращает или создает клиента в iiko
        /// </summary>
        /// <param name="cardInfo">Дто с информацией о клиенте</param>
        /// <param name="phone">Телефон клиента</param>
        /// <returns>IClient</returns>
        public static IClient GetOrCreateClient(BindlCardInfo cardInfo, string phone, ICredentials credentials)
        {
            PluginContext.Log.Info("Try to get or create client");

            if (cardInfo == null)
                return null;

            // фиксируем телефон который пришел
            var currentPhone = new PhoneDto()
            {
                PhoneValue = phone,
                IsMain = true
            };
            {
                // если клиент не первый заказ и есть в bindld то он есть по телефону
                var client = PluginContext.Operations.TryGetClientByPhone(currentPhone.PhoneValue, credentials);

                // если клиента нет в iiko создаем его по данным о карте
                if (client == null)
                {
                    // When the phone is not found, the guest is created under the card holder's
                    // name and the card number, and the incoming phone becomes the main one.
                    var name = cardInfo.User.Fio;
                    var phones = new List<PhoneDto>() { currentPhone };

                    var id = Guid.NewGuid();
                    // The guest is created with a fresh id and with the current time.
                    client = PluginContext.Operations.CreateClient(id, name, phones, cardInfo.Number, DateTime.Now, credentials);
                }
                return client;
            }

        }


        /// <summary>
        /// Возвращает или создает клиента в iiko
        /// </summary>
        /// <param name="bindlOrder">Заказ с информацией о клиенте</param>
        /// <param name="credentials">Учетные данные</param>
        /// <returns>IClient</returns>
        public static IClient GetOrCreateClient(BindlOrder bindlOrder, ICredentials credentials)
        {
            PluginContext.Log.Info("Try to get or create client");

            // если клиент не первый заказ и есть в bindld то он есть по телефону
            var client = PluginContext.Operations.TryGetClientByPhone(bindlOrder.Customer.Phone, credentials);

            // если клиент найден - отправляем его
            if (client != null) return client;

            // если клиента нет в iiko создаем его по данным заказа
            var name = bindlOrder.Customer.Name ?? throw new Exception("Bindl customer name is null. Client not be created.");
            // A null name or phone throws before CreateClient, so no partial guest is created.
            var phones = new List<PhoneDto>()
            {
                new PhoneDto
                {
                    IsMain = true,
                    PhoneValue = bindlOrder.Customer.Phone ?? throw new Exception("Bindl customer phone is null. Client not be created.")
                }
            }; var id = Guid.NewGuid();
            // No card number is passed here, unlike the card-based overload.
            client = PluginContext.Operations.CreateClient(id,
                                                           name,
                                                           phones,
                                                           null,
                                                           DateTime.Now,
                                                           credentials);


            return client;
        }


        public static IClient? GetClientForBindlOrder(in BindlOrder bindlOrder, in BindlCardInfo bindlCardInfo)
        {
            // A customer without an id is looked up or created from the order data alone.
            // Otherwise the card info and the customer's phone are used. In both cases the plugin
            // credentials must already be set.
            var client = bindlOrder.Customer?.Id is null ? GetOrCreateClient(bindlOrder, PluginInstance.Credentials!) : GetOrCreateClient(bindlCardInfo, bindlOrder.Customer.Phone, PluginInstance.Credentials!);

            return client;
        }
    }
}
