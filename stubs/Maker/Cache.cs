// Stand-in of the maker's local store library (Get.Common.Cache), handing on to LiteDB: records of
// any type under Guid keys in a file that survives restarts.
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace Get.Common.Cache
{
    public class DataBase : IDisposable
    {
        private readonly LiteDatabase _db;

        public DataBase(string path, string? password, bool shared)
        {
            var connection = new ConnectionString(path) { Password = password, Connection = shared ? ConnectionType.Shared : ConnectionType.Direct };
            _db = new LiteDatabase(connection);
        }

        /// <summary>Opens the named collection, creating it on first use; stored records are kept.</summary>
        public LiteDatabaseCollection<T> CreateNewCollection<T>(string name) => new(_db.GetCollection<Record<T>>(name));

        public void Dispose() => _db.Dispose();
    }

    public class Record<T>
    {
        [BsonId]
        public Guid Id { get; set; }
        public T Value { get; set; } = default!;
    }

    public class LiteDatabaseCollection<T>
    {
        private readonly ILiteCollection<Record<T>> _collection;

        internal LiteDatabaseCollection(ILiteCollection<Record<T>> collection) => _collection = collection;

        public Dictionary<Guid, T> GetAll() => _collection.FindAll().ToDictionary(r => r.Id, r => r.Value);

        public List<T> GetAllEntities() => _collection.FindAll().Select(r => r.Value).ToList();

        /// <summary>Inserts the value under a new key.</summary>
        public void AddOrUpdate(T value) => _collection.Insert(new Record<T> { Id = Guid.NewGuid(), Value = value });

        public void Remove(Guid key) => _collection.Delete(key);
    }
}
