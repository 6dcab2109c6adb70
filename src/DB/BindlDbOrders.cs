/*
 * Stores the plugin's order records as strings in a local database file in the front's data
 * storage directory. It keeps four collections: current orders and orders waiting for an update,
 * both as JSON; failed phone numbers; and closed order ids. Every method is static and works on
 * static collections that only the constructor fills. Until an instance exists, the
 * null-conditional calls make lookups return false or an empty list and make writes do nothing.
 * Entries are found by scanning every stored string, and an update is done by removing the old
 * entry and then adding a new one.
 */
using Get.Common.Cache;
using Newtonsoft.Json;
using PluginInstance.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace PluginInstance.DB
{
    public class BindlDbOrders : IDisposable
    {
        /// <summary>
        /// The path is resolved once, when the type is first used, so PluginContext.Integration
        /// must be ready by then.
        /// </summary>
        private static readonly string _fullPath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Bindl.db");
        private static readonly string _ordersCollName = "BindlOrders";
        private static readonly string _waitingUpdateCollName = "WaitingUpdate";
        private static readonly string _failedGuestName = "FailedOrder";
        private static readonly string _closedOrdersName = "ClosedOrders";

        private static DataBase _db;
        private static LiteDatabaseCollection<string> _bindlOrders;
        private static LiteDatabaseCollection<string> _waitingUpdate;
        private static LiteDatabaseCollection<string> _failedGuest;
        private static LiteDatabaseCollection<string> _closedOrders;

        /// <summary>
        /// Each new instance reopens the file and overwrites the shared static fields, so all
        /// static methods use the collections of the most recently created instance.
        /// </summary>
        public BindlDbOrders()
        {
            _db = new DataBase(_fullPath, null, false);
            _bindlOrders = _db.CreateNewCollection<string>(_ordersCollName);
            _waitingUpdate = _db.CreateNewCollection<string>(_waitingUpdateCollName);
            _failedGuest = _db.CreateNewCollection<string>(_failedGuestName);
            _closedOrders = _db.CreateNewCollection<string>(_closedOrdersName);
        }

        public static void AddOrUpdateClosedOrder(Guid id)
        {
            // The stored value is the id's text, and it is matched by substring.
            var guid = _closedOrders?.GetAll()?.FirstOrDefault(i => i.Value != null && i.Value.Contains(id.ToString())).Key;

            if (guid != null && guid != Guid.Empty)
                _closedOrders?.Remove((Guid)guid);

            // Removing any earlier entry first leaves one entry per closed id.
            _closedOrders?.AddOrUpdate(id.ToString());
        }

        public static bool ContainsClosedOrder(Guid id)
        {
            if (_closedOrders?.GetAllEntities() != null)
            {
                var closedOrder = _closedOrders.GetAllEntities()?.FirstOrDefault(i => !string.IsNullOrEmpty(i) && i.Contains(id.ToString()));
                return closedOrder != null;
            }

            return false;
        }

        public static void AddOrUpdateFailedPhone(string phone)
        {
            // Phone numbers are matched by exact equality, not by substring like the order ids.
            var id = _failedGuest?.GetAll()?.FirstOrDefault(i => i.Value == phone).Key;

            if (id != null && id != Guid.Empty)
                _failedGuest?.Remove((Guid)id);

            _failedGuest?.AddOrUpdate(phone);
        }

        public static bool ContainsFailedPhone(string phone)
        {
            var id = _failedGuest.GetAll()?.FirstOrDefault(i => i.Value == phone).Key;

            return id != Guid.Empty;
        }

        public static void RemoveFailedPhone(string phone)
        {
            var id = _failedGuest?.GetAll()?.FirstOrDefault(i => i.Value == phone).Key;

            if (id != null && id != Guid.Empty)
                _failedGuest?.Remove((Guid)id);
        }

        public static void AddOrUpdate(BindlOrder bindlOrder)
        {
            // An entry matches if the Id text appears anywhere in its JSON, and the first such
            // entry is replaced by the newly serialized order.
            var guid = _bindlOrders?.GetAll()?.FirstOrDefault(i  => i.Value != null && i.Value.Contains(bindlOrder.Id.ToString())).Key;

            if (guid != null && guid != Guid.Empty)
                _bindlOrders?.Remove((Guid)guid);

            _bindlOrders?.AddOrUpdate(JsonConvert.SerializeObject(bindlOrder));
        }

        public static void Remove(BindlOrder bindlOrder)
        {
            var guid = _bindlOrders?.GetAll()?.FirstOrDefault(i => i.Value != null && i.Value.Contains(bindlOrder.Id.ToString())).Key;

            if (guid != null && guid != Guid.Empty)
                _bindlOrders?.Remove((Guid)guid);
        }

        /// <summary>
        /// This works like Remove but searches by a bare Guid, which RemoveOldOrders uses for the
        /// front's order ids.
        /// </summary>
        public static void RemoveById(Guid id)
        {
            var guid = _bindlOrders?.GetAll()?.FirstOrDefault(i => i.Value != null && i.Value.Contains(id.ToString())).Key;

            if (guid != null && guid != Guid.Empty)
                _bindlOrders?.Remove((Guid)guid);
        }

        /// <summary>
        /// Only bindlOrder.Id is used as the search key. The result is a new object deserialized
        /// from the stored JSON, so changes to it are not stored until AddOrUpdate is called.
        /// </summary>
        public static BindlOrder Get(BindlOrder bindlOrder)
        {
            // If nothing matches, null is returned.
            if (_bindlOrders?.GetAllEntities() != null)
                return _bindlOrders.GetAllEntities().FirstOrDefault(i => !string.IsNullOrEmpty(i) && i.Contains(bindlOrder.Id)) is string json ? JsonConvert.DeserializeObject<BindlOrder>(json) : null;

            return null;
        }

        public static List<BindlOrder> GetAll()
        {
            if (_bindlOrders?.GetAllEntities() == null || _bindlOrders?.GetAllEntities().Count == 0)
                return new List<BindlOrder>();

            // Each stored string is deserialized in stored order into a new list.
            var list = new List<string>(_bindlOrders.GetAllEntities());
            List<BindlOrder> bindlOrders = new List<BindlOrder>();
            list.ForEach(i => bindlOrders.Add(JsonConvert.DeserializeObject<BindlOrder>(i)));

            return bindlOrders;
        }

        public static bool Contains(BindlOrder bindlOrder)
        {
            return _bindlOrders?.GetAllEntities() != null && _bindlOrders.GetAllEntities().FirstOrDefault(i => i.Contains(bindlOrder.Id)) != null;
        }

        public static bool Contains(Guid id)
        {
            if (_bindlOrders?.GetAllEntities() != null && _bindlOrders?.GetAllEntities().Count != 0)
                return _bindlOrders?.GetAllEntities().FirstOrDefault(i => i.Contains(id.ToString())) != null;

            return false;
        }

        public static void RemoveOldOrders()
        {
            var front = PluginContext.Operations.GetOrders(false, false);

            if (front == null)
                return;

            // A stored order whose front status is anything other than New or Bill is selected for
            // removal. Stored orders that GetOrders does not return are left alone.
            var oldOrders = front.Where(order => Contains(order.Id) && order.Status != OrderStatus.New && order.Status != OrderStatus.Bill);
            
            if (oldOrders == null)
                return;

            // ToList runs the lazy Where query before any removal starts, because the filter's
            // Contains reads the same collection that RemoveById changes.
            oldOrders.ToList()?.ForEach(order => RemoveById(order.Id));
        }

        public static void AddOrUpdateWaitingUpdateOrder(BindlOrder bindlOrder)
        {
            // An entry matches on either the local id or the server id, so an order that gains a
            // server id later still replaces its earlier waiting copy. The server id is compared as
            // a value, since its digits can appear anywhere in another entry's text.
            var id = _waitingUpdate?.GetAll()?.FirstOrDefault(i => !string.IsNullOrEmpty(i.Value) && 
            ((!string.IsNullOrEmpty(bindlOrder?.Id) && i.Value.Contains(bindlOrder.Id)) ||
            (!string.IsNullOrEmpty(bindlOrder?.IdServer?.ToString()) && JsonConvert.DeserializeObject<BindlOrder>(i.Value).IdServer == bindlOrder.IdServer))).Key;

            if (id != null && id != Guid.Empty)
                _waitingUpdate?.Remove((Guid)id);

            _waitingUpdate?.AddOrUpdate(JsonConvert.SerializeObject(bindlOrder));
        }

        public static void RemoveWaitingUpdateOrder(BindlOrder bindlOrder)
        {
            // This uses the same local-id or server-id match as AddOrUpdateWaitingUpdateOrder, but
            // it tests for null instead of empty and skips entries with an empty key. Nothing is
            // added afterwards.
            var id = _waitingUpdate?.GetAll()?.FirstOrDefault(i => i.Key != Guid.Empty && !string.IsNullOrEmpty(i.Value) &&
            ((bindlOrder?.Id != null && i.Value.Contains(bindlOrder?.Id)) ||
            (bindlOrder?.IdServer != null && JsonConvert.DeserializeObject<BindlOrder>(i.Value).IdServer == bindlOrder.IdServer))).Key;

            if (id != null && id != Guid.Empty)
                _waitingUpdate?.Remove((Guid)id);
        }

        public static List<BindlOrder> GetWaitingUpdateOrders()
        {
            // An empty or missing collection returns a new empty list, never null.
            if (_waitingUpdate?.GetAllEntities() == null || _waitingUpdate?.GetAllEntities().Count == 0)
                return new List<BindlOrder>();

            var list = new List<string>(_waitingUpdate.GetAllEntities());
            List<BindlOrder> bindlOrders = new List<BindlOrder>();
            list.ForEach(i => bindlOrders.Add(JsonConvert.DeserializeObject<BindlOrder>(i)));

            return bindlOrders;
        }

        /// <summary>
        /// Only the shared database is disposed. The static collection fields keep their references
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            _db?.Dispose();
        }
    }
}
