/*
 * Wraps a single HttpClient for calling the Bindl HTTP API. Each public method picks a relative
 * path and has the private Request helper POST or GET a JSON body, then returns the reply as raw
 * JSON or as a deserialized DTO. Request is the one place that logs, shows on-screen errors and
 * swallows failures, so a failed call reaches callers as null, or as an empty list for orders. The
 * base address, token and timeout come from PluginSettingsHelper when the client is built, and
 * UpdateHttpClient swaps in a fresh client after settings change. Public methods block on the
 * async helper, so they run synchronously on the caller's thread.
 */
using PluginInstance.DTOs;
using Newtonsoft.Json;
using PluginInstance.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Resto.Front.Api;
using PluginInstance.Enums;
using PluginInstance.Exceptions;

namespace PluginInstance.Api
{
    public class BindlApiClient : IDisposable
    {
        private const string _source = "BindlApiClient";

        /// <summary>
        /// These are the only two method selectors Request accepts, and any other string makes it
        /// throw.
        /// </summary>
        private const string _post = "POST";
        private const string _get = "GET";

        private TimeSpan _timeOut;
        private HttpClient _httpClient;

        /// <summary>
        /// The token is read from settings on each use, so the order request bodies carry the
        /// current token, while the Authorization header is fixed when a client is built.
        /// </summary>
        private string _token => PluginSettingsHelper.ApiToken;
        /// <summary>
        /// The endpoint is captured once when the instance is created, so a later endpoint change
        /// reaches the client only through UpdateHttpClient.
        /// </summary>
        private readonly string _endpoint = PluginSettingsHelper.Endpoint;

        public BindlApiClient()
        {
            // Only a configured timeout of exactly 0 falls back to a default, e.g. 0 gives 30 s
            // and 45 gives 45 s.
            var timeOut = (PluginSettingsHelper.RequestsTimeoutFromSec == 0) ? 30 : PluginSettingsHelper.RequestsTimeoutFromSec;

            var baseAddress = _endpoint.EndsWith("/") ? _endpoint : _endpoint + "/";

            _timeOut = TimeSpan.FromSeconds(timeOut);
            _httpClient = new HttpClient(new HttpClientHandler())
            {
                BaseAddress = new Uri(baseAddress),
                Timeout = _timeOut
            };

            // The token is sent as the Authorization header value exactly as stored, with no
            // scheme prefix added here.
            _httpClient.DefaultRequestHeaders.Add("Authorization", _token);
        }

        /// <summary>
        /// Rebuilds the client from the current settings and returns true after the swap. It
        /// returns false, leaving the existing client untouched, when the endpoint or token is
        /// empty or the timeout is not positive.
        /// </summary>
        public bool UpdateHttpClient()
        {
            try
            {
                if (string.IsNullOrEmpty(PluginSettingsHelper.Endpoint) || string.IsNullOrEmpty(PluginSettingsHelper.ApiToken) ||
                    PluginSettingsHelper.RequestsTimeoutFromSec <= 0)
                {
                    return false;
                }

                var endpoint = PluginSettingsHelper.Endpoint;
                var baseAddress = endpoint.EndsWith("/") ? endpoint : endpoint + "/";

                _timeOut = TimeSpan.FromSeconds(PluginSettingsHelper.RequestsTimeoutFromSec);
                // The new client is fully built before the old one is disposed, so an invalid URI
                // throws into the catch below and the working client stays in place.
                var httpClient = new HttpClient
                {
                    BaseAddress = new Uri(baseAddress),
                    Timeout = _timeOut
                };

                httpClient.DefaultRequestHeaders.Add("Authorization", PluginSettingsHelper.ApiToken);

                _httpClient.Dispose();
                _httpClient = httpClient;


                PluginContext.Log.Info($"HttpClient settings updated. Uri {baseAddress}. TimeOut {_timeOut}.");
                return true;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("[ConfigService] - " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Sends one request and returns the response body on success. Every failure path ends in
        /// null, either directly or through the catch blocks, so callers only need to check for
        /// null or empty.
        /// </summary>
        private async Task<string> Request(string uri, string method, object data = null)
        {
            try
            {
                var url = _httpClient.BaseAddress.AbsoluteUri + uri;
                // Null data serializes to the JSON literal null, and the content is sent only for
                // POST, since the GET branch ignores it.
                var json = JsonConvert.SerializeObject(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                if (PluginSettingsHelper.FullLog)
                {
                    PluginContext.Log.Info("[BindlApiClient] - Request [" + method + "]: " + url);
                    PluginContext.Log.Info("[BindlApiClient] - Request body: " + json?.ToString());
                }

                HttpResponseMessage response;
                if (method == _post)
                {
                    response = await _httpClient.PostAsync(url, content);
                }
                else if (method == _get)
                {
                    response = await _httpClient.GetAsync(url);
                }
                else
                {
                    throw new Exception($"[{_source}] - API method not found. Uri: " + uri + ", method: " + method);
                }

                // Blocks until the body is read, so it can be logged and inspected before the
                // status checks below.
                var responseContentJson = response.Content.ReadAsStringAsync().Result;

                if (PluginSettingsHelper.FullLog && !string.IsNullOrEmpty(responseContentJson))
                {
                    PluginContext.Log.Info("[BindlApiClient] - Response: " + responseContentJson);
                }

                // A 404 that returns an HTML page is treated as a wrong base URL: it shows a hint
                // and throws into the generic catch, which still returns null, while any other 404
                // body simply yields null.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    if (responseContentJson.Contains("<!DOCTYPE html>"))
                    {
                        PluginContext.Operations.AddErrorMessage("Проверьте корректность url в конфигурационном файле", "Bindl Plugin", TimeSpan.FromSeconds(15));
                        throw new Exception($"[{_source}] - StatusCode: {response.StatusCode}: {response.Content}");
                    }

                    return null;
                }
                // A 401 shows a message and yields null, like a 404, so its body is never read as data.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    PluginContext.Operations.AddErrorMessage("Проверьте корректность токена в конфигурационном файле", "Bindl Plugin", TimeSpan.FromSeconds(15));
                    return null;
                }
                else if (!response.IsSuccessStatusCode)
                {
                    // Any other non-success code throws into the generic catch, so it also ends as
                    // null.
                    throw new Exception($"{response.StatusCode} {response.Content}");
                }
                else PluginContext.Log.Info($"[{_source}] - Response status code: {response.StatusCode}");

                return responseContentJson;
            }
            catch (HttpRequestException ex)
            {
                // Network-level failures show a connectivity message instead of going through
                // ExceptionHandler.
                PluginContext.Log.Error("Got error in BindlApiClient.", ex);
                PluginContext.Operations.AddErrorMessage("Ошибка, при поптыке отправить запрос. Проверьте подключение к интернету.", "Bindl Plugin");
                return null;

            }
            catch (Exception ex)
            {
                // Everything else, including HttpClient timeouts and the exceptions thrown above,
                // goes to ExceptionHandler.ApiErrorHandle and is logged.
                ExceptionHandler.ApiErrorHandle(ex);
                PluginContext.Log.Error("Got error in BindlApiClient.", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the raw response JSON, or null on any failure.
        /// </summary>
        public string SendProductsInfo(List<ProductInfo> products)
        {
            var result = Request("v2/integrations/iiko/add/products", _post, products);
            return result?.Result;
        }

        /// <summary>
        /// The response is discarded, so failures are only logged and shown by Request.
        /// </summary>
        public void SendRemainingProducts(StopList stopList)
        {
            var result = Request("v2/integrations/iiko/allowed/product", _post, stopList)?.Result;
        }

        /// <summary>
        /// payType selects the endpoint, and a value other than BONUS, BONUS_DISCOUNT or DISCOUNT
        /// sends nothing and returns null.
        /// </summary>
        public string SendPaymentInfo(PaymentInfo paymentInfo, string payType)
        {
            string responseContentJson = null;
            switch (payType)
            {
                case "BONUS":
                    responseContentJson = Request("v1/bonus/pay", _post, paymentInfo)?.Result;
                    break;
                case "BONUS_DISCOUNT":
                    responseContentJson = Request("v1/bonus_discount/pay", _post, paymentInfo)?.Result;
                    break;
                case "DISCOUNT":
                    responseContentJson = Request("v1/discount/pay", _post, paymentInfo)?.Result;
                    break;
            }
            return responseContentJson;
        }

        public PaymentResponse GetPaymentByCard(PaymentDiscount paymentDiscount, string payType)
        {
            // This starts empty so that an unknown payType skips the request and falls into the
            // null return below, e.g. "CASH" returns null.
            var responseContentJson = "";
            switch (payType)
            {
                case "BONUS":
                    responseContentJson = Request("v1/bonus/calc", _post, paymentDiscount)?.Result;
                    break;
                case "BONUS_DISCOUNT":
                    responseContentJson = Request("v1/bonus_discount/calc", _post, paymentDiscount)?.Result;
                    break;
                case "DISCOUNT":
                    responseContentJson = Request("v1/discount/calc", _post, paymentDiscount)?.Result;
                    break;
            }
            
            if (string.IsNullOrEmpty(responseContentJson))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<PaymentResponse>(responseContentJson);
        }

        public BindlClient GetClient(string cardNumber)
        {
            // The card number travels both in the query string and in the POST body.
            var result = Request("v1/client_phone?card_num=" + cardNumber, _post, new CardRequest(cardNumber))?.Result;
            if (string.IsNullOrEmpty(result))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<BindlClient>(result);
        }

        public BindlCardInfo GetUserCards(string phoneNumber)
        {
            // If the number contains '+' anywhere, the first character is dropped, e.g.
            // "+79001234567" becomes "79001234567".
            phoneNumber = phoneNumber.Contains("+") ? phoneNumber.Substring(1) : phoneNumber;
            var result = Request("v1/client", _post, new PhoneRequest(phoneNumber))?.Result;
            if (string.IsNullOrEmpty(result))
            {
                return null;
            }

            var cards = JsonConvert.DeserializeObject<List<BindlCardInfo>>(result);

            // The server returns a list and only its first card is used, so an empty list gives
            // null.
            return cards?.FirstOrDefault();
        }

        public BindlCardInfo GetCardInfoByCardNumber(string cardNumber)
        {
            var result = Request("v1/card", _post, new CardRequest(cardNumber))?.Result;
            if (string.IsNullOrEmpty(result))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<BindlCardInfo>(result);
        }

        /// <summary>
        /// cardId takes precedence when both are given, and with neither given the query ends in an
        /// empty card_number.
        /// </summary>
        public BindlCardData GetCardDataByNumberOrId(string cardId = null, string cardNumber = null)
        {
            var url = "";
            if (cardId != null)
                url = "v1/bonus?card_id=" + cardId;
            else
                url = "v1/bonus?card_number=" + cardNumber;

            // This is the only GET call, so no request body is sent.
            var result = Request(url, _get)?.Result;
            if (string.IsNullOrEmpty(result))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<BindlCardData>(result);
        }

        public List<BindlOrder> GetBindlOrders()
        {
            var url = "v2/orders/list";

            // These order endpoints also send the current token in the request body.
            var result = Request(url, _post, new BindlTokenRequest(_token)).Result;
            if (string.IsNullOrEmpty(result))
            {
                // Returns an empty list rather than null, so callers can iterate without a null
                // check.
                return new List<BindlOrder>();
            }

            return JsonConvert.DeserializeObject<List<BindlOrder>>(result);
        }

        public BindlOrder SendUpdateByOrder(BindlOrder bindlOrder)
        {
            var url = "v2/orders";

            // Sends the order together with the current token and returns the server's version of
            // that order, or null on failure.
            var result = Request(url, _post, new BindlOrderRequest(bindlOrder, _token)).Result;
            if (string.IsNullOrEmpty(result))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<BindlOrder>(result);
        }

        public BindlOrder GetUpdate()
        {
            var url = "v2/orders/update";

            // Returns null when Request fails or the body is empty.
            var result = Request(url, _post,  new BindlTokenRequest(_token)).Result;
            if (string.IsNullOrEmpty(result))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<BindlOrder>(result);
        }

        /// <summary>
        /// Disposes the current client, which after UpdateHttpClient is the replacement, because
        /// the earlier client was already disposed there.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
