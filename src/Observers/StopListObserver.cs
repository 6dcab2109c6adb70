/*
 * Watches stop-list remaining amounts and reports them to the external API. When the instance is
 * created it takes a snapshot of the amounts per product. On each change notification it re-reads
 * all amounts, splits the products into added, changed and deleted ones against the snapshot, and
 * replaces the snapshot with the new amounts. It then sends a stop list of the affected products,
 * and sends nothing when none qualify. Initialize creates the single instance and starts the
 * subscription, SendStopListWhenPluginStarted sends the whole first snapshot, and Dispose ends the
 * subscription.
 */
using PluginInstance.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.UI;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace PluginInstance.Observers
{
    internal class StopListObserver : System.IDisposable
    {
        private static StopListObserver _instance;
        private readonly System.IDisposable _subscription;
        /// <summary>
        /// Snapshot of the amounts, keyed by product. This field initializer runs before the
        /// constructor body, so the first snapshot exists before any notification is handled. Each
        /// notification replaces it with a new dictionary rather than editing it.
        /// </summary>
        private Dictionary<IProduct, decimal> _productRemainingAmount = PluginContext.Operations.GetStopListProductsRemainingAmounts()
            .ToDictionary(entry => entry.Key.Product, entry => entry.Value);

        /// <summary>
        /// Shared by the Except and Intersect calls, so that products are matched by key alone and
        /// an amount change does not make a product count as both added and deleted.
        /// </summary>
        private static readonly IEqualityComparer<KeyValuePair<IProduct, decimal>> RemainingsComparer =
            new ProductsComparer();




        /// <summary>
        /// The first call constructs the observer, which starts the subscription. Later calls
        /// return that same instance without subscribing again.
        /// </summary>
        public static StopListObserver Initialize()
        {
            return _instance ?? (_instance = new StopListObserver());
        }

        /// <summary>
        /// Отправка данных СП после старта плагина
        /// </summary>
        public void SendStopListWhenPluginStarted()
        {
            // An empty snapshot produces no request.
            if (_productRemainingAmount.Count <= 0) return;

            var productsStopList = new StopList();
            foreach (KeyValuePair<IProduct, decimal> product in _productRemainingAmount)
            {
                // Every product in the snapshot is sent whatever its amount. A product is allowed
                // for sale only while its amount is above zero, so an amount of 0 is sent as not
                // allowed.
                productsStopList.ProductsStopList.Add(new StopListProduct
                {
                    AllowedForSale = product.Value > 0,
                    ProductId = product.Key.Id,
                    Amount = product.Value
                });
            }

            PluginInstance.ApiClient.SendRemainingProducts(productsStopList);
        }

        private StopListObserver()
        {
            // The notification carries no data, so each one triggers a full re-read of the
            // remaining amounts.
            _subscription = PluginContext.Notifications.StopListProductsRemainingAmountsChanged
                .Select(delegate (VoidValue _)
                {
                    return PluginContext.Operations.GetStopListProductsRemainingAmounts()
                        .ToDictionary(entry => entry.Key.Product, entry => entry.Value);
                })
                .Select<Dictionary<IProduct, decimal>, (KeyValuePair<IProduct, decimal>[] AddedProducts,
                    IProduct[] ChangedProducts, KeyValuePair<IProduct, decimal>[] DeletedProducts, Dictionary<IProduct, decimal> RemainingAmounts)>(
                    delegate (Dictionary<IProduct, decimal> currentAmounts)
                    {
                        // Intersect yields entries from currentAmounts, so x.Value is the new
                        // amount. The old amount is read from the snapshot, which has not been
                        // replaced yet at this step. For example, going from 3 to 1 lists the
                        // product as changed, and going from 2 to 2 does not. Deleted entries come
                        // from the old snapshot and keep their old amounts.
                        return (
                            AddedProducts: currentAmounts
                                .Except(_productRemainingAmount, RemainingsComparer).ToArray(),
                            ChangedProducts: currentAmounts.Intersect(_productRemainingAmount, RemainingsComparer)
                                .Where(x => x.Value - _productRemainingAmount[x.Key] != 0).Select(x => x.Key).ToArray(),
                            DeletedProducts: _productRemainingAmount.Except(currentAmounts, RemainingsComparer).ToArray(),
                            RemainingAmounts: currentAmounts);
                    }).Do<(KeyValuePair<IProduct, decimal>[] AddedProducts, IProduct[] ChangedProducts,
                    KeyValuePair<IProduct, decimal>[] DeletedProducts, Dictionary<IProduct, decimal> RemainingAmounts)>(
                    delegate ((KeyValuePair<IProduct, decimal>[] AddedProducts, IProduct[] ChangedProducts,
                        KeyValuePair<IProduct, decimal>[] DeletedProducts, Dictionary<IProduct, decimal> RemainingAmounts) changes)
                    {
                        // The snapshot is replaced here, before the next Select builds the list,
                        // so that step reads the new amounts.
                        _productRemainingAmount = changes.RemainingAmounts;
                    })
                .Select(
                    delegate ((KeyValuePair<IProduct, decimal>[] AddedProducts, IProduct[] ChangedProducts,
                        KeyValuePair<IProduct, decimal>[] DeletedProducts, Dictionary<IProduct, decimal> RemainingAmounts) changes)
                    {
                        StopList productList = new StopList();
                        if (changes.AddedProducts.Length != 0)
                        {
                            // A newly added product is reported only at 1 or less. For example,
                            // 0.5 is sent as allowed, 0 as not allowed, and 5 is not sent at all.
                            foreach (var product in changes.AddedProducts.Where(p => p.Value <= 1))
                            {
                                productList.ProductsStopList.Add(new StopListProduct
                                {
                                    AllowedForSale = product.Value > 0,
                                    ProductId = product.Key.Id,
                                    Amount = product.Value
                                });
                            }
                        }
                        if (changes.ChangedProducts.Length != 0)
                        {
                            // For changed products the amount is already the new one. At most 1 left
                            // is reported, allowed for sale only while a unit remains.
                            foreach (var product in changes.ChangedProducts.Where(p => _productRemainingAmount[p] <= 1))
                            {
                                productList.ProductsStopList.Add(new StopListProduct
                                {
                                    AllowedForSale = _productRemainingAmount[product] > 0,
                                    ProductId = product.Id,
                                    Amount = _productRemainingAmount[product]
                                });
                            }

                            // Changed products above 1 are always sent as allowed with their new
                            // amount, for example when the amount goes from 1 up to 4.
                            foreach (var product in changes.ChangedProducts.Where(p => _productRemainingAmount[p] > 1))
                            {
                                productList.ProductsStopList.Add(new StopListProduct
                                {
                                    AllowedForSale = true,
                                    ProductId = product.Id,
                                    Amount = _productRemainingAmount[product]
                                });
                            }
                        }
                        if (changes.DeletedProducts.Length != 0)
                        {
                            // A product that left the stop list is sent as allowed for sale, with
                            // the amount it had in the old snapshot.
                            foreach (KeyValuePair<IProduct, decimal> product in changes.DeletedProducts)
                            {
                                productList.ProductsStopList.Add(new StopListProduct
                                {
                                    AllowedForSale = true,
                                    ProductId = product.Key.Id,
                                    Amount = product.Value
                                });
                            }
                        }

                        return productList;
                    }).Where(delegate (StopList remainingProductList)
                    {
                        // Filters out empty lists, such as when the only change is a new product
                        // with an amount of 5, so that no empty request is sent.
                        return remainingProductList.ProductsStopList.Any();
                    })
                .Subscribe(PluginInstance.ApiClient.SendRemainingProducts);
        }
        public void Dispose()
        {
            // Ends the notifications, after which changes are no longer reported.
            _subscription?.Dispose();
        }

        /// <summary>
        /// Equality and hash both use only the product key, so entries with different amounts for
        /// the same product are treated as equal.
        /// </summary>
        private sealed class ProductsComparer : IEqualityComparer<KeyValuePair<IProduct, decimal>>
        {
            public bool Equals(KeyValuePair<IProduct, decimal> x, KeyValuePair<IProduct, decimal> y)
            {
                // The static object.Equals is used here, so the products' own equality decides
                // whether they match.
                return Equals(x.Key, y.Key);
            }

            public int GetHashCode(KeyValuePair<IProduct, decimal> obj)
            {
                return obj.Key.GetHashCode();
            }
        }
    }
}
