/*
 * Builds POS order items from BindlOrder lines and keeps existing orders in step with them,
 * through Resto Front API edit sessions. AddProductsToOrder stages every line of a new order and
 * does not submit. RemoveOldItems, UpdateActualItems and AddNewItems work on an existing order:
 * they remove POS items that no line names, rebuild changed ones, add lines without an Id, and
 * submit their own session when something changed. The link between a line and a POS item is the
 * line's Id, which holds the POS item's Guid as a string and is rewritten after re-adding. Plain
 * products get modifiers through FillOrderItemModifiers, and compound products go through
 * AddedCompoundItem or UpdateCompoundItem, which add a primary component and then stage modifiers
 * on it or on the compound item.
 */
using PluginInstance.DTOs;
using PluginInstance.DTOs.Modifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace PluginInstance.Helpers
{
    /// <summary>
    /// Holds no state of its own. Every read and write goes through PluginContext.Operations and
    /// the edit session that is passed in or created.
    /// </summary>
    internal static class ProductHelper
    {
        /// <summary>
        /// Returns true when every line whose ProductId parses as a Guid has been staged. Lines
        /// with any other ProductId are skipped silently. On any exception it logs the error, shows
        /// an error message and returns false, and the lines staged before the failure stay in
        /// editSession. The ref parameters are never reassigned here.
        /// </summary>
        public static bool AddProductsToOrder(ref BindlOrder bindlOrder, ref List<IProduct> products, IEditSession editSession, INewOrderStub newOrderStub, INewOrderGuestItemStub orderGuestItemStub, bool isRounding = false)
        {
            try
            {
                // These are the sections of the host terminal group. A product is rejected further
                // down unless it is included in at least one of them.
                var sections = PluginContext.Operations.GetTerminalsGroupRestaurantSections(PluginContext.Operations.GetHostTerminalsGroup()).ToList();

                foreach (var item in bindlOrder.Items.Where(p => Guid.TryParse(p.ProductId, out _)))
                {
                    if (!Guid.TryParse(item.ProductId, out Guid bindlItemId))
                        throw new Exception(string.Format("Incorect product id in Bindl order. Product id: {0}. Order in Bindl: {1} (id: {2})", item.Id, bindlOrder.IdServer, bindlOrder.Id));

                    // The host group's price category is read again for each line. It decides
                    // which modifier lists FillOrderItemModifiers and AddedCompoundItem see.
                    var priceCategory = PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;
                    // Only the passed products list is searched. A product that is not in the list
                    // throws, which ends the whole loop.
                    var product = products.FirstOrDefault(p => p.Id == bindlItemId)
                        ?? throw new Exception(string.Format("Product with id {0} not found to list active products. Order not created", bindlItemId));

                    // The first entry of the product's disabled sizes is used as the item size. It
                    // is null when the product has none.
                    var size = product.TryGetDisabledSizes()?.FirstOrDefault();
                    var compoundItemTemplate = product?.Template;

                    // The check passes when any of the product's included menu sections has the
                    // same Id as one of the terminal group's sections. A product with no such
                    // section throws.
                    if (sections.FirstOrDefault(i => product.TryGetIncludedInMenuSections().FirstOrDefault(s => s.Id == i.Id) != null) == null)
                        throw new Exception($"Product “{product.Name}” ({product.Id}) is excluded from menu");

                    // Math.Round on a decimal rounds a midpoint to the even digit. With
                    // isRounding, 12.5 becomes 12 and 13.5 becomes 14. Without it, 12.345 becomes
                    // 12.34. A missing price counts as 0.
                    decimal? priceItem = isRounding ? Math.Round(item?.Price ?? 0) : Math.Round(item?.Price ?? 0, 2);
                    // A price of zero or below is turned into null, so the item is added with no
                    // explicit price.
                    priceItem = priceItem > 0 ? priceItem : null;

                    if (compoundItemTemplate == null)
                    {
                        // A product without a compound template is added as a plain item with the
                        // line's amount, the chosen size and the rounded price.
                        var productItemStub = editSession.AddOrderProductItem(item.Amount, product, newOrderStub, orderGuestItemStub, size: size, price: priceItem);

                        // A fresh ProductItem with null modifier lists is passed in, so
                        // FillOrderItemModifiers picks modifiers only from the product's defaults
                        // and minimums. This ProductItem carries the line's unrounded price.
                        FillOrderItemModifiers(new ProductItem(product.Id, product.TryGetDisabledSizes()?.FirstOrDefault()?.Id, item.Amount, null, null, null, item?.Price), editSession, newOrderStub, productItemStub, priceCategory);
                    }
                    else
                    {
                        // A product with a compound template goes down the compound path, which
                        // applies the same rounding flag.
                        AddedCompoundItem(product, compoundItemTemplate, orderGuestItemStub, newOrderStub, priceCategory, editSession, item, isRounding);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Every failure ends here, including a missing product, an excluded menu section
                // and API exceptions. Callers see only the false result.
                PluginContext.Log.Error("Error added products to order.", ex);
                PluginContext.Operations.AddErrorMessage("Не удалось добавить продукты в новый заказ от Bindl!", "Bindl Plugin");
                return false;
            }
        }

        /// <summary>
        /// Update actual quantity of items in the order
        /// </summary>
        /// <param name="bindlOrder"></param>
        internal static void UpdateActualItems(BindlOrder bindlOrder)
        {
            // The session is submitted only when needSaveContext ends up true. Nothing here
            // retries, so API exceptions go to the caller.
            var editSession = PluginContext.Operations.CreateEditSession();
            var priceCategory = PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;
            var order = PluginContext.Operations.GetOrderById(Guid.Parse(bindlOrder.Id));
            // Rebuilt compound items go to the order's first guest. First throws when the order
            // has no guests.
            var orderGuestItem = order.Guests.First();
            // Only non-deleted product items are looked at. The list is copied before any
            // deletions are staged.
            var orderActualItems = new List<IOrderProductItem>(order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted));
            // Only lines whose Id parses as a Guid can be matched to POS items. Lines that are new
            // or malformed are left to AddNewItems.
            var bindlOrderAllItems = bindlOrder.Items.Where(i => Guid.TryParse(i?.Id, out _)).ToList();

            var needSaveContext = false;
            var readdedItems = new List<Item>();

            // Only items that are not printed yet, or are still in Added status, are changed. Sent
            // or printed items keep their amount and price.
            foreach (var item in orderActualItems.Where(i => i.PrintTime == null || i.Status == OrderItemStatus.Added))
            {
                // Guid.Parse cannot throw here, because bindlOrderAllItems holds only lines whose
                // Id parsed.
                var bindlItem = bindlOrderAllItems.FirstOrDefault(i => Guid.Parse(i.Id) == item.Id);
                if (bindlItem == null)
                    continue;

                // A compound item is deleted and rebuilt on every pass, even when its amount and
                // price did not change.
                if (item is IOrderCompoundItem compoundItem)
                {
                    editSession.DeleteOrderItem(
                        PluginContext.Operations.GetOrderById(order.Id),
                        item
                    );
                    // UpdateCompoundItem sits before the OR, so it runs for every compound item
                    // even when needSaveContext is already true.
                    needSaveContext = UpdateCompoundItem(order, priceCategory, orderGuestItem, compoundItem, editSession, bindlItem) || needSaveContext;
                }
                //Обновляем информацию по позиции
                else if (!(bindlItem.Amount == item.Amount && bindlItem.Price == item.Price))
                {
                    // A plain item is replaced, not edited, when its amount or price differs. For
                    // example, a POS amount of 1 against a line amount of 2 deletes the old item
                    // and adds a new one with amount 2.
                    editSession.DeleteOrderItem(
                        PluginContext.Operations.GetOrderById(order.Id),
                        item
                    );

                    var product = item.Product;

                    //Попросили запретить менять размер #85
                    var newItem = editSession.AddOrderProductItem(bindlItem.Amount, product, PluginContext.Operations.GetOrderById(order.Id), item.Guest, item.Size, price: bindlItem?.Price);

                    // The old item's modifiers are copied onto the new item. Their amounts are
                    // cast to int, so a fraction such as 1.5 becomes 1.
                    if (item.AssignedModifiers.Any())
                    {
                        foreach (var modifier in item.AssignedModifiers)
                        {
                            editSession.AddOrderModifierItem((int)modifier.Amount, modifier.Product, modifier.ProductGroup, order, newItem);
                        }
                    }

                    // The line is recorded so its Id can point at the new POS item once the
                    // session is submitted.
                    readdedItems.Add(bindlItem);
                    needSaveContext = true;
                }
            }

            if (needSaveContext)
            {
                // Submitting before the ids are read back is required, because the new items exist
                // in the order only after submission.
                PluginContext.Operations.SubmitChanges(editSession, PluginInstance.Credentials);
                // A re-added line takes the id of the new POS item, so the next sync still matches it.
                var actualItems = PluginContext.Operations.GetOrderById(order.Id).Items.OfType<IOrderProductItem>().Where(i => !i.Deleted).ToList();
                // Each re-added line takes the first live product item with its product whose id
                // no line holds yet. If there is none, the line keeps its old Id.
                // bindlOrderAllItems holds the same Item objects, so an id given to one line is
                // skipped for the next line of the same product.
                readdedItems.ForEach(b => b.Id = actualItems.FirstOrDefault(i => i.Product.Id.ToString() == b.ProductId && bindlOrderAllItems.All(x => x.Id != i.Id.ToString()))?.Id.ToString() ?? b.Id);
            }
        }

        /// <summary>
        /// Remove items
        /// </summary>
        internal static void RemoveOldItems(ref BindlOrder bindlOrder, bool isRetry = false)
        {
            // Only EntityAlreadyInUseException and EntityModifiedException are caught, and only on
            // the first attempt. Every other exception goes to the caller.
            try
            {
                var editSession = PluginContext.Operations.CreateEditSession();
                var order = PluginContext.Operations.GetOrderById(Guid.Parse(bindlOrder.Id));
                // All non-deleted root items are checked, so compound items and other root items
                // are removed as well as plain ones.
                var orderActualItems = new List<IOrderRootItem>(order.Items.Where(i => !i.Deleted));
                // Lines whose Id is null or is not a Guid match no POS item. They are also dropped
                // from the order's lines at the end.
                var bindlOrderAllItems = bindlOrder.Items.Where(i => Guid.TryParse(i?.Id, out _)).ToList();
                // The flag stays true while nothing has been removed. False means deletions were
                // staged and the session must be submitted.
                var removeNotPrinted = true;

                foreach (var item in orderActualItems)
                {
                    // Any live POS item whose id no line holds is removed.
                    var receivedItem = bindlOrderAllItems.FirstOrDefault(i => Guid.Parse(i.Id) == item.Id);
                    if (receivedItem != null)
                        continue;

                    // Items that have left Added status are removed as printed items, using the
                    // active removal type with no write-off and the fixed name. A staff reason
                    // text is attached.
                    if (item.Status != OrderItemStatus.Added)
                    {
                        editSession.DeletePrintedOrderItems(
                            "Позиция была удалена из заказа Bindl.",
                            WriteoffOptions.WithoutWriteoff(
                                PluginContext.Operations.GetActiveRemovalTypes().FirstOrDefault(i => i.WriteoffType == WriteoffType.None && i.Name == "Без списания")
                            ),
                            PluginContext.Operations.GetOrderById(order.Id),
                            new List<IOrderRootItem> { item }
                        );
                    }
                    else
                    {
                        // Items still in Added status are deleted directly, with no removal type.
                        editSession.DeleteOrderItem(PluginContext.Operations.GetOrderById(order.Id), item);
                    }

                    removeNotPrinted = false;
                }
                // Submitting only after deletions were staged avoids submitting an empty session.
                if (!removeNotPrinted)
                {
                    PluginContext.Operations.SubmitChanges(editSession, PluginInstance.Credentials);
                }
                //Удалили старые позиции в заказе
                bindlOrder.Items = bindlOrderAllItems;
            }
            catch (EntityAlreadyInUseException) when (!isRetry)
            {
                // The retry runs with a new edit session and reads the order again, because the
                // call starts over from the top.
                PluginContext.Log.Error($"EntityAlreadyInUseException. Error Remove items from order. Try again...");
                // Waits 1 second and retries once while the order is locked or changed elsewhere.
                // A second failure goes to the caller.
                System.Threading.Thread.Sleep(1000);
                // The same ref argument is passed on, so the retry's filtering of the lines
                // reaches the original caller.
                RemoveOldItems(ref bindlOrder, true);
                return;
            }
            catch (EntityModifiedException) when (!isRetry)
            {
                // A modified order is handled like a locked one: the error is logged, the call
                // waits one second and retries once.
                PluginContext.Log.Error($"EntityModifiedException. Error Remove items from order. Try again...");
                System.Threading.Thread.Sleep(1000);
                RemoveOldItems(ref bindlOrder, true);
                return;
            }
        }

        /// <summary>
        /// Add item to order
        /// </summary>
        /// <param name="bindlOrder"></param>
        internal static void AddNewItems(ref BindlOrder bindlOrder, bool isRetry = false)
        {
            // Only EntityAlreadyInUseException is retried. A bad ProductId, an unmatched item or
            // any other exception goes to the caller.
            try
            {
                var editSession = PluginContext.Operations.CreateEditSession();
                var order = PluginContext.Operations.GetOrderById(Guid.Parse(bindlOrder.Id));
                var orderActualItems = new List<IOrderProductItem>(order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted));
                // Products are looked up among all active products. No menu-section check is made
                // here, unlike AddProductsToOrder.
                var activeProducts = PluginContext.Operations.GetActiveProducts();

                var needSaveContext = false;
                // Lines with a null Id are treated as new. The product lookup throws if ProductId
                // is not a Guid. A line whose product is missing from the active list is dropped.
                foreach (var item in bindlOrder.Items.Where(i => i.Id == null).ToList())
                {
                    // The host group's price category is read again for each new line.
                    var priceCategory = PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;

                    var product = activeProducts.FirstOrDefault(i => i.Id == Guid.Parse(item.ProductId));
                    if (product == null)
                    {
                        // Removing from bindlOrder.Items inside the loop works because the loop
                        // walks a ToList copy. Enumerating the live list would throw once it
                        // changed.
                        bindlOrder.Items.Remove(item);
                        continue;
                    }
                    var size = product.TryGetDisabledSizes()?.FirstOrDefault();
                    var compoundItemTemplate = product?.Template;
                    // New lines always go to the order's first guest.
                    var guest = order.Guests.First();

                    if (compoundItemTemplate == null)
                    {
                        // The line's price is passed without rounding. Unlike AddProductsToOrder,
                        // a zero price is not turned into null.
                        var productItemStub = editSession.AddOrderProductItem(item.Amount, product, PluginContext.Operations.GetOrderById(Guid.Parse(bindlOrder.Id)), guest, size, price: item?.Price);

                        // A fresh ProductItem with null modifier lists is passed, so modifiers
                        // come only from defaults and minimums.
                        FillOrderItemModifiers(new ProductItem(product.Id, product.TryGetDisabledSizes()?.FirstOrDefault()?.Id, item.Amount, null, null, null, item?.Price), editSession, order, productItemStub, priceCategory);
                    }
                    else
                    {
                        // The rounding flag is left at its default of false, so the compound price
                        // is rounded to two decimals.
                        AddedCompoundItem(product, compoundItemTemplate, guest, order, priceCategory, editSession, item);
                    }

                    needSaveContext = true;
                }

                // When every new line was dropped or there were none, the method returns without
                // submitting. The lines' Ids stay unchanged.
                if (!needSaveContext)
                {
                    return;
                }

                PluginContext.Operations.SubmitChanges(editSession, PluginInstance.Credentials);
                // The order is read again after submission, because the new POS items and their
                // ids exist only from then on.
                order = PluginContext.Operations.GetOrderById(order.Id);

                // The copy holds the same Item objects as bindlOrder.Items. An Id assigned to one
                // line is therefore seen by the All checks for later lines, so two lines never
                // take the same POS item.
                var currentItemsCopy = new List<Item>(bindlOrder.Items);
                var matchedItems = new List<Item>();
                foreach (var item in currentItemsCopy)
                {
                    // Lines that have no Id are matched to the first live POS item with the same
                    // product that no line holds yet.
                    var itemProduct = order.Items.OfType<IOrderProductItem>().FirstOrDefault(i => i.Id.ToString() == item.Id || (string.IsNullOrEmpty(item.Id) && !i.Deleted && i.Product.Id.ToString() == item.ProductId && currentItemsCopy.All(x => x.Id != i.Id.ToString())));
                    // Compound items are matched by the product of their primary component,
                    // because a compound item is added with a primary component rather than as a
                    // plain product item.
                    var compoundItem = order.Items.OfType<IOrderCompoundItem>().FirstOrDefault(i => i.Id.ToString() == item.Id || (string.IsNullOrEmpty(item.Id) && !i.Deleted && i.PrimaryComponent.Product.Id.ToString() == item.ProductId && currentItemsCopy.All(x => x.Id != i.Id.ToString())));
                    if (itemProduct == null && compoundItem == null)
                    {
                        // The session has already been submitted at this point. An unmatched line
                        // therefore leaves the new POS items in the order but its Ids unwritten.
                        throw new Exception($"Failed added product to order {order.Number}.");
                    }

                    // A plain product item match is preferred. The compound item's id is used only
                    // when no product item matched.
                    item.Id = itemProduct?.Id.ToString() ?? compoundItem.Id.ToString();
                    matchedItems.Add(item);
                }

                // Every line reaches this list, since an unmatched line throws before it.
                bindlOrder.Items = new List<Item>(matchedItems);
            }
            catch (EntityAlreadyInUseException) when (!isRetry)
            {
                PluginContext.Log.Error($"EntityAlreadyInUseException. Error add new item to order. Try again...");
                // Only one retry is made. It starts over with a new session, so the staged
                // additions of the failed attempt are not submitted.
                System.Threading.Thread.Sleep(1000);
                AddNewItems(ref bindlOrder, true);
                return;
            }
        }

        /// <summary>
        /// Works in two stages. It first records chosen modifier amounts on item.GroupModifiers and
        /// item.SimpleModifiers. It then stages each chosen modifier under productStub. Only
        /// modifiers with a positive maximum are considered when choosing.
        /// </summary>
        internal static void FillOrderItemModifiers(ProductItem item, IEditSession session, IOrderStub orderStub, IOrderProductItemStub productStub, IPriceCategory priceCategory)
        {
            // When the product is not found, both modifier lists are empty, and only modifiers
            // already on item are staged.
            var product = PluginContext.Operations.TryGetProductById(item.ProductId);
            var simpleModifiers = product?.GetSimpleModifiers(priceCategory)?.Where(m => m.MaximumAmount > 0)?.ToList()
                ?? new List<ISimpleModifier>();
            var groupModifiers = product?.GetGroupModifiers(priceCategory)?.Where(m => m.MaximumAmount > 0)?.ToList()
                ?? new List<IGroupModifier>();

            // Existing lists on item are kept and appended to. Only null lists are replaced with
            // empty ones.
            item.SimpleModifiers ??= new List<ProductSimpleModifier>();
            item.GroupModifiers ??= new List<DTOs.ProductGroupModifier>();

            foreach (var group in groupModifiers)
            {
                foreach (var modifier in group.Items)
                {
                    // A modifier's default amount is used if positive, or else its minimum. A
                    // modifier with both at zero is not chosen in this pass.
                    if (modifier.DefaultAmount > 0)
                        item.GroupModifiers.Add(new DTOs.ProductGroupModifier(modifier.Product.Id, group.ProductGroup.Id, modifier.DefaultAmount));
                    else if (modifier.MinimumAmount > 0)
                        item.GroupModifiers.Add(new DTOs.ProductGroupModifier(modifier.Product.Id, group.ProductGroup.Id, modifier.MinimumAmount));
                }

                foreach (var modifier in group.Items)
                {
                    // Top up only while the sum of chosen amounts in this group is below the group
                    // minimum. The modifier is raised to the minimum less what the group's other
                    // modifiers hold. Example: minimum 2, one default of 1 chosen, so it becomes 2.
                    if (item.GroupModifiers.Where(x => x.GroupId == group.ProductGroup.Id).Select(x => x.Amount).Sum() < group.MinimumAmount && (group.MinimumAmount - item.GroupModifiers.Where(x => x.GroupId == group.ProductGroup.Id).Select(x => x.Amount).Sum() > 0))
                    {
                        var requiredAmount = group.MinimumAmount - item.GroupModifiers.Where(x => x.GroupId == group.ProductGroup.Id && x.ProductId != modifier.Product.Id).Select(x => x.Amount).Sum();
                        // The amount is capped at this modifier's own maximum, so it may stay
                        // below the group minimum when every modifier has a small maximum. The
                        // loop then goes on to the next modifier.
                        requiredAmount = requiredAmount > modifier.MaximumAmount ? modifier.MaximumAmount : requiredAmount;
                        // Example with capping: the group minimum is 3, modifier A has a maximum
                        // of 1, B has a maximum of 5, and nothing is chosen. A gets 3 capped to 1.
                        // B then sees a sum of 1, below 3, and gets 3 − 1 = 2.
                        if (requiredAmount > 0)
                        {
                            //Удаляем повтор модификаторов при последовательных запросах на добавление
                            item.GroupModifiers.RemoveAll(x => x.ProductId == modifier.Product.Id);
                            // The replacement entry keeps this group's id, so the group sums above
                            // stay correct for the next modifier.
                            item.GroupModifiers.Add(new DTOs.ProductGroupModifier(modifier.Product.Id, group.ProductGroup.Id, requiredAmount));
                        }
                    }
                }
            }

            foreach (var modifier in simpleModifiers)
            {
                // A simple modifier uses its default amount if positive, or else its minimum.
                if (modifier.DefaultAmount > 0)
                    item.SimpleModifiers.Add(new ProductSimpleModifier(modifier.Product.Id, modifier.DefaultAmount));
                else if (modifier.MinimumAmount > 0)
                    item.SimpleModifiers.Add(new ProductSimpleModifier(modifier.Product.Id, modifier.MinimumAmount));

                // The target is this modifier's own minimum. Example: minimum 2 with a default of 1
                // gives 2, capped by this modifier's maximum.
                if (item.SimpleModifiers.Where(x => x.ProductId == modifier.Product.Id).Select(x => x.Amount).Sum() < modifier.MinimumAmount)
                {
                    var requiredAmount = modifier.MinimumAmount;
                    requiredAmount = requiredAmount > modifier.MaximumAmount ? modifier.MaximumAmount : requiredAmount;
                    // requiredAmount is positive whenever the minimum is positive, because every
                    // modifier here has a positive maximum.
                    if (requiredAmount > 0)
                    {
                        //Удаляем повтор модификаторов при последовательных запросах на добавление
                        item.SimpleModifiers.RemoveAll(x => x.ProductId == modifier.Product.Id);
                        item.SimpleModifiers.Add(new ProductSimpleModifier(modifier.Product.Id, requiredAmount));
                    }
                }
            }

            // GetProductSimpleModifiers also adds any simple modifier with a positive minimum that
            // the list lacks, including ones left out above for a zero maximum.
            foreach (var modifier in GetProductSimpleModifiers(item.SimpleModifiers, product, priceCategory))
            {
                // A modifier whose product is not found is logged and skipped. The boolean result
                // is not used.
                FillOrderItemsSimpleModifier(modifier, session, orderStub, productStub);
            }

            foreach (var group in GetProductGroupModifiers(item.GroupModifiers, product, priceCategory))
            {
                // A group modifier is skipped with a log entry when either its product or its
                // group is not found.
                FillOrderItemsGroupModifier(group, session, orderStub, productStub);
            }

            //Отметка что случайные модификаторы добавлены в блюдо
            var productStubCooking = productStub as IOrderCookingItemStub;
            // The fixed comment is staged whenever the product has any simple modifier with a
            // positive maximum, or has such group modifiers and the stub is a cooking item. This
            // happens whether or not those modifiers were added by default.
            if (simpleModifiers.Count > 0 || (groupModifiers.Count > 0 && productStubCooking != null))
            {
                session.ChangeOrderItemComment("УТОЧНИТЬ У КЛИЕНТА, КАКОЙ МОДИФИКАТОР ДОЛЖЕН БЫТЬ. В заказ добавлено блюдо со случайными модификаторами.", orderStub, productStubCooking);
            }
        }

        /// <summary>
        /// Returns the passed list with the product's required simple modifiers appended, or a new
        /// list when null is passed. The caller's list object is changed in place.
        /// </summary>
        private static List<ProductSimpleModifier> GetProductSimpleModifiers(List<ProductSimpleModifier> modifiers, IProduct product, IPriceCategory priceCategory)
        {
            modifiers = modifiers ?? new List<ProductSimpleModifier>();

            // A simple modifier counts as required when its minimum is positive and no entry in
            // the list has the same product id.
            var requiredSimpleModifiersList = product?.GetSimpleModifiers(priceCategory)?.Where(x => x.MinimumAmount > 0 && modifiers.All(y => y.ProductId != x.Product.Id))?.ToList()
                ?? new List<ISimpleModifier>();

            if (requiredSimpleModifiersList != null && requiredSimpleModifiersList.Count > 0)
            {
                // A required modifier is added at its default amount if positive, or else at its
                // minimum. For example, default 0 and minimum 2 gives 2.
                modifiers.AddRange(requiredSimpleModifiersList.Select(x => new ProductSimpleModifier(x.Product.Id, x.DefaultAmount > 0 ? x.DefaultAmount : x.MinimumAmount)).ToList());
            }

            return modifiers;
        }

        /// <summary>
        /// Returns the passed list, or a new one, with one entry added for each required group that
        /// has no chosen modifier.
        /// </summary>
        private static List<DTOs.ProductGroupModifier> GetProductGroupModifiers(List<DTOs.ProductGroupModifier> modifiers, IProduct product, IPriceCategory priceCategory)
        {
            modifiers = modifiers ?? new List<DTOs.ProductGroupModifier>();

            // A group is required when its minimum is positive and none of its items appears in
            // the list. One chosen item is enough to skip the whole group.
            var requiredGroupModifiersList = product?.GetGroupModifiers(priceCategory)?.Where(x => x.MinimumAmount > 0 && modifiers.All(y => x.Items.All(z => y.ProductId != z.Product.Id)))?.ToList()
                ?? new List<IGroupModifier>();

            if (requiredGroupModifiersList != null && requiredGroupModifiersList.Count > 0)
            {
                foreach (var requiredGroupModifier in requiredGroupModifiersList)
                {
                    // The first item with the lowest default amount is picked. With defaults 0 and
                    // 1, the item at 0 is picked and is added at the group's minimum. If every
                    // default is positive, the smallest default is used.
                    var firstChildModifier = requiredGroupModifier.Items.First(x => x.DefaultAmount == requiredGroupModifier.Items.Min(z => z.DefaultAmount));
                    modifiers.Add(new DTOs.ProductGroupModifier(firstChildModifier.Product.Id, requiredGroupModifier.ProductGroup.Id, firstChildModifier.DefaultAmount > 0 ? firstChildModifier.DefaultAmount : requiredGroupModifier.MinimumAmount));
                }
            }

            return modifiers;
        }

        /// <summary>
        /// Stages a simple modifier on a plain product item. Returns false, after logging, when the
        /// modifier's product is not found.
        /// </summary>
        private static bool FillOrderItemsSimpleModifier(ProductSimpleModifier modifier, IEditSession session, IOrderStub orderStub, IOrderProductItemStub productStub)
        {
            var modifierProduct = PluginContext.Operations.TryGetProductById(modifier.ProductId);

            if (modifierProduct == null)
            {
                string message = $"Modifier with ID {modifier.ProductId} not found.";
                PluginContext.Log.Error(message);
                return false;
            }

            session.AddOrderModifierItem(modifier.Amount, modifierProduct, null, orderStub, productStub);
            return true;
        }
        /// <summary>
        /// Stages a group modifier on a plain product item under its product group. Returns false,
        /// after logging, when either the product or the group is not found.
        /// </summary>
        private static bool FillOrderItemsGroupModifier(DTOs.ProductGroupModifier modifier, IEditSession session, IOrderStub orderStub, IOrderProductItemStub productStub)
        {
            var modifierProduct = PluginContext.Operations.TryGetProductById(modifier.ProductId);

            if (modifierProduct == null)
            {
                string message = $"Modifier with ID {modifier.ProductId} not found.";
                PluginContext.Log.Error(message);
                return false;
            }

            var modifierGroup = PluginContext.Operations.TryGetProductGroupById(modifier.GroupId);
            if (modifierGroup == null)
            {
                string message = $"Modifier group with ID {modifier.GroupId} not found.";

                PluginContext.Log.Error(message);
                return false;
            }

            session.AddOrderModifierItem(modifier.Amount, modifierProduct, modifierGroup, orderStub, productStub);
            return true;
        }
        /// <summary>
        /// Stages one simple modifier for a compound item. Modifiers in the product's list or in
        /// the template's common list go on the compound item itself. Modifiers only in the
        /// template's splittable list go on the primary component. Any other modifier is not added,
        /// and the method returns false.
        /// </summary>
        private static bool FillOrderItemsSimpleModifier(ISimpleModifier modifier, IProduct product, IEditSession session, IOrderCompoundItemComponentStub primaryComponent, IOrderStub orderStub, IOrderCompoundItemStub cookingItemCompound, IPriceCategory priceCategory,
            int amount = 0, decimal price = 0)
        {
            var modifierProduct = PluginContext.Operations.TryGetProductById(modifier.Product.Id);
            var commonList = product.GetSimpleModifiers(priceCategory).ToList();
            var requiredList = new List<ISimpleModifier>();

            //Модификаторы обязательные для модификаторов, если состоит из Template
            if (product.Template != null)
            {
                //Выгружаем список необходимых для заполнения сложных блюд
                var common = PluginContext.Operations.GetCommonSimpleModifiers(product.Template, priceCategory);
                // The template's common modifiers are appended to the product's own, so both lists
                // send the modifier to the compound item.
                commonList.AddRange(common);

                //Выгружаем список только необходимый для заполнения сложного блюда
                var required = PluginContext.Operations.GetSplittableSimpleModifiers(product.Template, priceCategory);
                requiredList.AddRange(required);
            }

            // Zero means no amount was given, so the modifier's minimum is used. A caller passing
            // an amount of 0 also gets the minimum.
            amount =
                amount != default ? amount
                : modifier.MinimumAmount;
            // Likewise, a price of 0 falls back to the modifier product's own price.
            price =
                price != default ? price
                : modifier.Product.Price;


            if (product == null || primaryComponent == null || modifierProduct == null)
            {
                return false;
            }

            // The common list is checked first, so a modifier found in both lists goes on the
            // compound item and not on the primary component.
            if (commonList.Any(m => m.Product.Id == modifierProduct.Id))
            {
                session.AddOrderModifierItem(amount, modifierProduct, null, orderStub, cookingItemCompound, price: price);
            }
            else if (requiredList.Any(m => m.Product.Id == modifierProduct.Id))
            {
                // Splittable modifiers are attached to the primary component rather than to the
                // whole compound item.
                session.AddOrderModifierItem(amount, modifierProduct, null, orderStub, primaryComponent, price: price);
            }
            else
            {
                return false;
            }

            return true;
        }

        private static bool FillOrderItemsGroupModifier(IChildModifier modifier, IProduct product, IEditSession session, IOrderCompoundItemComponentStub primaryComponent, IOrderStub orderStub, IOrderCompoundItemStub cookingItemCompound, IPriceCategory priceCategory,
            int amount = 0, decimal price = 0)
        {
            // Works like the simple-modifier overload, but a modifier's product is looked for
            // among the items of each group, and the group passed to the API is the product's
            // parent.
            var modifierProduct = PluginContext.Operations.TryGetProductById(modifier.Product.Id);
            var commonList = product.GetGroupModifiers(priceCategory).ToList();
            var requiredList = new List<IGroupModifier>();

            //Модификаторы обязательные для модификаторов, если состоит из Template
            if (product.Template != null)
            {
                //Выгружаем список необходимых для заполнения сложных блюд
                var common = PluginContext.Operations.GetCommonGroupModifiers(product.Template, priceCategory);
                // The template's common group modifiers are appended, so they too go on the
                // compound item.
                commonList.AddRange(common);

                //Выгружаем список только необходимый для заполнения сложного блюда
                var required = PluginContext.Operations.GetSplittableGroupModifiers(product.Template, priceCategory);
                requiredList.AddRange(required);
            }

            // An amount of 0 falls back to the child modifier's own minimum, not to the group's
            // minimum.
            amount =
                amount != default ? amount
                : modifier.MinimumAmount;
            price =
                price != default ? price
                : modifier.Product.Price;

            // The group given to the API is the parent group of the modifier's product, not the
            // group the modifier was listed under.
            var productGroup = modifierProduct.TryGetParent();

            if (product == null || primaryComponent == null || modifierProduct == null)
            {
                return false;
            }

            // A common or product group that contains the modifier sends it to the compound item.
            if (commonList.Any(m => m.Items.Any(cm => cm.Product.Id == modifierProduct.Id)))
            {
                session.AddOrderModifierItem(amount, modifierProduct, productGroup, orderStub, cookingItemCompound, price: price);
            }
            else if (requiredList.Any(m => m.Items.Any(cm => cm.Product.Id == modifierProduct.Id)))
            {
                // Only the template's splittable groups send the modifier to the primary
                // component.
                session.AddOrderModifierItem(amount, modifierProduct, productGroup, orderStub, primaryComponent, price: price);
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds a compound item, sets its primary component, price and amount, then stages required
        /// modifiers at their minimums and catalog prices. Nothing is submitted here.
        /// </summary>
        private static void AddedCompoundItem(IProduct product, ICompoundItemTemplate compoundItemTemplate,
            IOrderGuestItemStub guest, IOrderStub order, IPriceCategory priceCategory,
            IEditSession editSession,
            Item item, bool isRounding = false)
        {
            // These lists decide only whether the comment is added below. The modifiers staged
            // come from GetProductSimpleModifiers and GetProductGroupModifiers.
            var commonGroupModifiers = compoundItemTemplate?.GetCommonGroupModifiers(priceCategory)?.Where(i => i.MaximumAmount > 0).ToList() ?? new List<IGroupModifier>();
            var commonSimpleModifiers = compoundItemTemplate?.GetCommonSimpleModifiers(priceCategory)?.Where(i => i.MaximumAmount > 0 && i.MinimumAmount >= 1).ToList() ?? new List<ISimpleModifier>();
            // The size is the template scale's default size when the product has a template, or
            // else the product scale's default.
            var size = product.Template != null ? product.Template.Scale.DefaultSize : product?.Scale.DefaultSize;
            var compoundItemCooking = editSession.AddOrderCompoundItem(product, order, guest, size);
            {
                // Rounding works as in AddProductsToOrder, but a zero result is passed on as 0 and
                // not turned into null.
                var priceItem = isRounding ? Math.Round(item?.Price ?? 0) : Math.Round(item?.Price ?? 0, 2);

                // The line's price is set on the primary component, not on the compound item.
                var compoundItemPrimaryComponent = editSession.AddPrimaryComponent(product, order, compoundItemCooking, priceItem);

                // The amount is set after the primary component is added, on the compound item
                // viewed as a cooking item stub.
                editSession.ChangeOrderCookingItemAmount(item.Amount, compoundItemCooking as IOrderCookingItemStub, order);

                foreach (var modifier in GetProductSimpleModifiers(product, priceCategory))
                {
                    // Each required simple modifier is staged with amount 0 and price 0, so it
                    // takes its own minimum and its product's catalog price.
                    FillOrderItemsSimpleModifier(modifier, product, editSession, compoundItemPrimaryComponent, order, compoundItemCooking, priceCategory);
                }

                foreach (var modifier in GetProductGroupModifiers(product, priceCategory))
                {
                    // Every item of each qualifying required group is staged, each at its own
                    // minimum. An item whose minimum is 0 is passed an amount of 0.
                    FillOrderItemsGroupModifier(modifier, product, editSession, compoundItemPrimaryComponent, order, compoundItemCooking, priceCategory);
                }

                //Отметка что случайные модификаторы добавлены в блюдо
                if (commonSimpleModifiers.Count > 0 || commonGroupModifiers.Count > 0)
                {
                    editSession.ChangeOrderItemComment("УТОЧНИТЬ У КЛИЕНТА, КАКОЙ МОДИФИКАТОР ДОЛЖЕН БЫТЬ. В заказ добавлено блюдо со случайными модификаторами.", order, compoundItemCooking as IOrderCookingItemStub);
                }
            }
        }

        /// <summary>
        /// Returns true only when at least one modifier was staged on the rebuilt item.
        /// UpdateActualItems submits the session only then.
        /// </summary>
        private static bool UpdateCompoundItem(IOrder order, IPriceCategory priceCategory, IOrderGuestItem guest, IOrderCompoundItem compoundItem, IEditSession editSession, Item bindlItem)
        {
            bool result = false;
            var product = compoundItem.PrimaryComponent.Product;

            // Rebuilds the compound item with the old size and the incoming component price and
            // amount.
            var compoundItemCooking = editSession.AddOrderCompoundItem(product, PluginContext.Operations.GetOrderById(order.Id), guest, compoundItem.Size);
            // The primary component takes the line's price without rounding.
            var compoundItemPrimaryComponent = editSession.AddPrimaryComponent(product, PluginContext.Operations.GetOrderById(order.Id), compoundItemCooking, bindlItem.Price);
            // The compound item's amount is set from the line.
            editSession.ChangeOrderCookingItemAmount(bindlItem.Amount, compoundItemCooking as IOrderCookingItemStub, order);

            foreach (var modifier in GetProductSimpleModifiers(product, priceCategory))
            {
                // Only required modifiers that are still live on the old primary component are
                // carried over. Optional modifiers on the old item are not copied.
                var item = compoundItem.PrimaryComponent.Modifiers.FirstOrDefault(x => !x.Deleted && x.Product.Id == modifier.Product.Id);

                // The old amount is cast to int, and ResultSum is passed as the price. An old
                // amount of 0.5 becomes 0, which the callee replaces with the modifier's minimum.
                // A ResultSum of 0 falls back to the catalog price.
                if (item != null)
                    if (FillOrderItemsSimpleModifier(modifier, product, editSession, compoundItemPrimaryComponent, order, compoundItemCooking, priceCategory, (int)item.Amount, item.ResultSum))
                        result = true;
            }

            foreach (var modifier in GetProductGroupModifiers(product, priceCategory))
            {
                var item = compoundItem.PrimaryComponent.Modifiers.FirstOrDefault(x => !x.Deleted && x.Product.Id == modifier.Product.Id);

                // Group modifiers are carried over the same way. Each item is placed by whether
                // its group is common or splittable.
                if (item != null)
                    if (FillOrderItemsGroupModifier(modifier, product, editSession, compoundItemPrimaryComponent, order, compoundItemCooking, priceCategory, (int)item.Amount, item.ResultSum))
                        result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns the product's simple modifiers with a positive minimum. The list is empty when
        /// the product or its modifier list is null.
        /// </summary>
        private static List<ISimpleModifier> GetProductSimpleModifiers(IProduct product, IPriceCategory priceCategory)
        {
            var modifiers = new List<ISimpleModifier>();
            var requiredSimpleModifiersList = product?.GetSimpleModifiers(priceCategory)?.Where(x => x.MinimumAmount > 0 && modifiers.All(y => y.Product.Id != x.Product.Id))?.ToList();

            if (requiredSimpleModifiersList != null && requiredSimpleModifiersList.Count > 0)
            {
                modifiers.AddRange(requiredSimpleModifiersList);
            }

            return modifiers;
        }

        /// <summary>
        /// Flattens every item of each group that has a positive minimum and at least one item with
        /// a positive default. Groups where all defaults are 0 add nothing.
        /// </summary>
        private static List<IChildModifier> GetProductGroupModifiers(IProduct product, IPriceCategory priceCategory)
        {
            var modifiers = new List<IChildModifier>();
            var requiredGroupModifiersList = product?.GetGroupModifiers(priceCategory)?.Where(x => x.MinimumAmount > 0)?.ToList();

            // Only groups with some positive default are kept. This is how AddedCompoundItem and
            // UpdateCompoundItem decide which groups to fill.
            var requiredGroupModifiers = requiredGroupModifiersList.Where(x => x.Items.Any(t => t.DefaultAmount > 0)).ToList();
            if (requiredGroupModifiers != null && requiredGroupModifiers.Count > 0)
            {
                foreach (var requiredGroupModifier in requiredGroupModifiers)
                {
                    foreach (var item in requiredGroupModifier.Items)
                    {
                        modifiers.Add(item);
                    }
                }
            }

            return modifiers;
        }
    }
}
