/*
 * Wraps the MongoDB driver's async collection calls for one document type, taking the database and
 * collection names from an attribute on TDocument or falling back to a default database and the
 * type's name. Every call that takes a filter swaps in an empty BSON document for null, so a null
 * filter matches the whole collection. The *Bulk methods don't write at once. They queue work
 * under a caller-chosen key in lock-guarded static maps, and the first item queued for a key
 * starts a background task. That task waits the given delay, takes the batch out of the map and
 * writes it, retrying every five seconds on errors other than write errors.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using norveRio;

namespace norveRio
{
    /// <summary>
    /// All static state, including the bulk maps and their locks, exists once per closed TDocument
    /// type, so batches for different document types never mix even when they share a bulk key.
    /// TDocument needs a property named _id, because its type is looked up during type
    /// initialization; without it that lookup fails, and so does every later use of the class.
    /// </summary>
    public class wCollectionBase2<TDocument>
        where TDocument : class
    {
        /// <summary>
        /// Empty filter document
        /// </summary>
        static BsonDocument emptyBsonDocument = new BsonDocument();

        /// <summary>
        /// Attributes
        /// </summary>
        static wCollectionBase2Attribute? attribute = (wCollectionBase2Attribute?)(Attribute.GetCustomAttribute(typeof(TDocument), typeof(wCollectionBase2Attribute)) as wCollectionBase2Attribute);

        /// <summary>
        /// Database name
        /// </summary>
        public static string databaseName => attribute?.databaseName ?? wDB.defaultDatabaseName;

        /// <summary>
        /// Collection name
        /// </summary>
        public static string collectionName = attribute?.collectionName ?? typeof(TDocument).Name;

        /// <summary>
        /// Database cache
        /// </summary>
        public static IMongoDatabase database => wDB.getDatabase(databaseName);

        /// <summary>
        /// _id type
        /// </summary>
        public static Type _idType = typeof(TDocument).GetProperty("_id").PropertyType;

        /// <summary>
        /// Mongo C# Driver Collection Cache
        /// </summary>
        public static IMongoCollection<TDocument> C => database.GetCollection<TDocument>(collectionName);

        /// <summary>
        /// Builders
        /// </summary>
        public static FilterDefinitionBuilder<TDocument> F = Builders<TDocument>.Filter;
        /// <summary>
        /// Like F, these are the driver's builders for TDocument under short names, for building
        /// index keys, projections, sorts and updates to pass into the methods below.
        /// </summary>
        public static IndexKeysDefinitionBuilder<TDocument> I = Builders<TDocument>.IndexKeys;
        public static ProjectionDefinitionBuilder<TDocument> P = Builders<TDocument>.Projection;
        public static SortDefinitionBuilder<TDocument> S = Builders<TDocument>.Sort;
        public static UpdateDefinitionBuilder<TDocument> U = Builders<TDocument>.Update;

        /// <summary>
        /// Build FilterDefinition of packed Id value
        /// </summary>
        public static FilterDefinition<TDocument> Fid<TId>(TId value)
        {
            // Converts the id to the runtime type of TDocument's _id property before building the
            // equality filter, so an int 5 passed for a long _id becomes 5L. A value that
            // Convert.ChangeType cannot turn into that type throws here.
            return F.Eq("_id", Convert.ChangeType(value, _idType));
        }

        /// <summary>
        /// Sort Ascending with _id
        /// </summary>
        public static SortDefinition<TDocument> Sid = S.Ascending("_id");

        /// <summary>
        /// Run the given write models as one bulk write
        /// </summary>
        public static Task<BulkWriteResult<TDocument>> bulkWrite(IEnumerable<WriteModel<TDocument>> writeModels, bool isOrdered = true)
        {
            // Options are built only for an unordered write. Null leaves the driver default, which
            // is ordered, so isOrdered true stops at the first failing model and false attempts
            // every model.
            return C.BulkWriteAsync(writeModels, !isOrdered ? new BulkWriteOptions { IsOrdered = isOrdered } : null);
        }

        /// <summary>
        /// Create projection
        /// </summary>
        public static ProjectionDefinition<TDocument, TDocument> createProjection(IEnumerable<string> fields)
        {
            // Stays null when fields is null or holds only null or empty names, and get and
            // getList treat a null projection as returning whole documents.
            ProjectionDefinition<TDocument> projectionDefinition = null;

            if (fields is not null)
            {
                foreach (string field in fields)
                {
                    // Each non-empty name is chained onto the previous Include, so ["a", "", "b"]
                    // yields an inclusion of a and b. MongoDB still returns _id unless it is
                    // excluded.
                    if (field?.Length > 0)
                        projectionDefinition = projectionDefinition is null ? P.Include(field) : projectionDefinition.Include(field);
                }
            }

            return projectionDefinition;
        }

        /// <summary>
        /// Count the number of documents in collection, that match given query. 
        /// </summary>
        public static Task<long> count(FilterDefinition<TDocument> filter = null, int skip = 0, int limit = 0)
        {
            // Options exist only when skip or limit is set, and a limit of 0 becomes null, meaning
            // no limit. count(f, skip: 10) sends Skip 10 with no limit, while count(f, 0, 5)
            // counts at most five matches.
            return C.CountDocumentsAsync(filter ?? emptyBsonDocument, (skip == 0 && limit == 0) ? null : new CountOptions() { Skip = skip, Limit = limit == 0 ? null : limit });
        }

        /// <summary>
        /// Create a new keys index
        /// </summary>
        public static Task<string> createIndex(IndexKeysDefinition<TDocument> keys, bool isUnique = false)
        {
            // The unique option is sent only when isUnique is true, and the returned string is the
            // index name the server reports.
            return C.Indexes.CreateOneAsync(new CreateIndexModel<TDocument>(keys, isUnique ? new CreateIndexOptions { Unique = true } : null));
        }

        /// <summary>
        /// Delete the first matched document in collection, that match given query
        /// </summary>
        public static Task<DeleteResult> deleteOne(FilterDefinition<TDocument> filter = null)
        {
            // With a null filter the empty document matches everything, so this deletes whichever
            // single document the server matches first.
            return C.DeleteOneAsync(filter ?? emptyBsonDocument);
        }

        /// <summary>
        /// Queues the delete under bulkKey instead of running it. It runs together with everything
        /// else queued under that key once the key's delay passes, and this call returns before any
        /// write or error happens.
        /// </summary>
        public static void deleteOneBulk(FilterDefinition<TDocument> filter, string bulkKey, int bulkDelay)
        {
            bulkWriteAdd(bulkKey, bulkDelay, new DeleteOneModel<TDocument>(filter ?? emptyBsonDocument));
        }

        public static Task<DeleteResult> deleteOneById<TId>(TId _id)
        {
            return deleteOne(Fid(_id));
        }

        /// <summary>
        /// Delete all matched documents in collection, that match given query
        /// </summary>
        public static Task<DeleteResult> deleteMany(FilterDefinition<TDocument> filter = null)
        {
            // A null filter deletes every document in the collection.
            return C.DeleteManyAsync(filter ?? emptyBsonDocument);
        }

        public static void deleteManyBulk(FilterDefinition<TDocument> filter, string bulkKey, int bulkDelay)
        {
            bulkWriteAdd(bulkKey, bulkDelay, new DeleteManyModel<TDocument>(filter ?? emptyBsonDocument));
        }

        /// <summary>
        /// The ids go into $in as given, without the type conversion that Fid applies.
        /// </summary>
        public static Task<DeleteResult> deleteManyByIds<TId>(IEnumerable<TId> _ids)
        {
            return deleteMany(F.In("_id", _ids));
        }

        /// <summary>
        /// Drop Collection
        /// </summary>
        public static Task drop()
        {
            // Drops by name in the database that databaseName currently resolves to; MongoDB
            // creates the collection again on the next write to it.
            return database.DropCollectionAsync(collectionName);
        }

        /// <summary>
        /// Check whether any matched document exists in collection, that match given query
        /// </summary>
        public static async Task<bool> exists(FilterDefinition<TDocument> filter)
        {
            // Counts every match with no limit and then tests for a positive count.
            return await count(filter ?? emptyBsonDocument) > 0;
        }

        /// <summary>
        /// Check whether any matched document exists in collection, that matches given query
        /// </summary>
        public static Task<bool> existsById<TId>(TId _id)
        {
            return exists(Fid(_id));
        }

        /// <summary>
        /// Get the first matched document in collection, that match given query
        /// </summary>
        public static async Task<TDocument> get(FilterDefinition<TDocument> filter = null, SortDefinition<TDocument> sort = null, ProjectionDefinition<TDocument, TDocument> projection = null)
        {
            // Options are built only when a sort or projection is given. FirstOrDefaultAsync
            // yields null when nothing matches, and the using block disposes the cursor after the
            // first document is read.
            using (IAsyncCursor<TDocument> cursor = await C.FindAsync(filter ?? emptyBsonDocument, (sort is null && projection is null) ? null : new FindOptions<TDocument>() { Sort = sort, Projection = projection }))
                return await cursor.FirstOrDefaultAsync();
        }

        public static Task<TDocument> getById<TId>(TId _id)
        {
            // Matches by the converted id, with no sort or projection.
            return get(Fid(_id));
        }

        /// <summary>
        /// Get all matched documents in collection, that match given query
        /// </summary>
        public static async Task<List<TDocument>> getList(FilterDefinition<TDocument> filter = null, SortDefinition<TDocument> sort = null, ProjectionDefinition<TDocument, TDocument> projection = null, int skip = 0, int limit = 0)
        {
            // MongoDB treats a limit of 0 as no limit, so getList(limit: 0) returns every match
            // after skip.
            using (IAsyncCursor<TDocument> cursor = await C.FindAsync(filter ?? emptyBsonDocument, (sort is null && projection is null && skip == 0 && limit == 0) ? null : new FindOptions<TDocument>() { Sort = sort, Projection = projection, Skip = skip, Limit = limit }))
                return await cursor.ToListAsync();
        }

        public static Task<List<TDocument>> getListByIds<TId>(IEnumerable<TId> _ids, SortDefinition<TDocument> sort = null, ProjectionDefinition<TDocument, TDocument> projection = null, int skip = 0, int limit = 0)
        {
            return getList(F.In("_id", _ids), sort, projection, skip, limit);
        }

        /// <summary>
        /// Get all matched documents in collection, that match given query
        /// </summary>
        public static async Task<Dictionary<TId, TDocument>> getMap<TId>(FilterDefinition<TDocument> filter = null, SortDefinition<TDocument> sort = null, ProjectionDefinition<TDocument, TDocument> projection = null, int skip = 0, int limit = 0)
        {
            // Documents come from getList with the same options, and each one is then keyed by its
            // _id, read through reflection.
            List<TDocument> documents = await getList(filter, sort, projection, skip, limit);
            Dictionary<TId, TDocument> documentMap = new Dictionary<TId, TDocument>();
            PropertyInfo keyProperty = typeof(TDocument).GetProperty("_id");

            // The (TId) cast unboxes the _id value, so TId has to match the _id property type; an
            // int TId for a long _id throws InvalidCastException. The indexer overwrites a
            // repeated key instead of throwing.
            foreach (TDocument document in documents)
                documentMap[(TId)keyProperty.GetValue(document)] = document;

            return documentMap;
        }

        /// <summary>
        /// Increase fields in document.
        /// </summary>
        public static Task<UpdateResult> increase(FilterDefinition<TDocument> filter, string fieldName, long amount = 1)
        {
            // Always upserts. If nothing matches, MongoDB inserts a document built from the
            // filter's equality fields with fieldName set to amount, and a null filter increments
            // the first document of the collection.
            return updateOne(filter ?? emptyBsonDocument, true, U.Inc(fieldName, amount));
        }

        /// <summary>
        /// Bulk increase
        /// </summary>
        public static void increaseBulk(FilterDefinition<TDocument> filter, string fieldName, long amount, string bulkKey, int bulkDelay)
        {
            // Increments that share bulkKey are summed into one upserting $inc. Amounts 2 and 3
            // queued within the delay send a single $inc of 5, using the filter and field of the
            // first call for that key, because later calls under the key only add their amount.
            bulkIncreaseAdd(bulkKey, bulkDelay, new IncreaseModel(filter ?? emptyBsonDocument, fieldName, amount));
        }

        /// <summary>
        /// Update the first document that match query and increase values. Return the latest value after update.
        /// </summary>
        public static async Task<long> increaseAndGet(FilterDefinition<TDocument> filter, bool isUpsert, string fieldName, long amount = 1)
        {
            // Projects only fieldName (plus _id) into a BsonDocument and asks for the document
            // after the update, so a stored 7 with amount 3 returns 10. ToInt64 also accepts an
            // int32 or double stored value.
            return (await C.FindOneAndUpdateAsync<BsonDocument>(filter ?? emptyBsonDocument, U.Inc(fieldName, amount), new FindOneAndUpdateOptions<TDocument, BsonDocument> { IsUpsert = isUpsert, Projection = P.Include(fieldName), ReturnDocument = ReturnDocument.After })).GetValue(fieldName).ToInt64();
        }

        /// <summary>
        /// insert a new document in collection
        /// </summary>
        public static async Task<TDocument> insert(TDocument document)
        {
            await C.InsertOneAsync(document);
            // Returns the same instance that was passed in, after the driver has written it.
            return document;
        }

        public static Task insert(IEnumerable<TDocument> documents, bool isOrdered)
        {
            // Null options keep the ordered default; with isOrdered false the server attempts
            // every document even after one fails.
            return C.InsertManyAsync(documents, !isOrdered ? new InsertManyOptions { IsOrdered = isOrdered } : null);
        }

        public static void insertBulk(TDocument document, string bulkKey, int bulkDelay)
        {
            bulkWriteAdd(bulkKey, bulkDelay, new InsertOneModel<TDocument>(document));
        }

        public static void insertBulk(IEnumerable<TDocument> documents, string bulkKey, int bulkDelay)
        {
            // Select is lazy, but bulkWriteAdd copies the sequence into a list inside its lock, so
            // the documents are enumerated during this call.
            bulkWriteAdd(bulkKey, bulkDelay, documents.Select(document => new InsertOneModel<TDocument>(document)));
        }

        /// <summary>
        /// replace the first document that match query
        /// </summary>
        public static Task<ReplaceOneResult> replaceOne(FilterDefinition<TDocument> filter, bool isUpsert, TDocument document)
        {
            // Options are sent only when upserting; with upsert and no match, the document is
            // inserted.
            return C.ReplaceOneAsync(filter ?? emptyBsonDocument, document, isUpsert ? new ReplaceOptions { IsUpsert = isUpsert } : null);
        }

        public static void replaceOneBulk(FilterDefinition<TDocument> filter, bool isUpsert, TDocument document, string bulkKey, int bulkDelay)
        {
            // IsUpsert is set directly on the model, so a false value is carried as well.
            bulkWriteAdd(bulkKey, bulkDelay, new ReplaceOneModel<TDocument>(filter ?? emptyBsonDocument, document) { IsUpsert = isUpsert });
        }

        /// <summary>
        /// shard collection
        /// </summary>
        public static Task<BsonDocument> shard(BsonDocument shardKeys = null)
        {
            // Runs the shardcollection command for the namespace "database.collection"; without
            // keys, it shards on a hashed _id.
            return wDB.runCommand(new BsonDocument().Add("shardcollection", databaseName + "." + collectionName).Add("key", shardKeys ?? new BsonDocument("_id", "hashed")));
        }

        /// <summary>
        /// Update the first document that match query and return the document after update
        /// </summary>
        public static Task<TDocument> updateAndGet(FilterDefinition<TDocument> filter, bool isUpsert, bool getBefore, UpdateDefinition<TDocument> update)
        {
            // getBefore selects the pre-update document. The result is null when nothing matches
            // and isUpsert is false. It is also null when an upsert inserts while the pre-update
            // document was requested.
            return C.FindOneAndUpdateAsync(filter ?? emptyBsonDocument, update, new FindOneAndUpdateOptions<TDocument> { IsUpsert = isUpsert, ReturnDocument = getBefore ? ReturnDocument.Before : ReturnDocument.After });
        }

        /// <summary>
        /// update the first document that matches query
        /// </summary>
        public static Task<UpdateResult> updateOne(FilterDefinition<TDocument> filter, bool isUpsert, UpdateDefinition<TDocument> update)
        {
            return C.UpdateOneAsync(filter ?? emptyBsonDocument, update, isUpsert ? new UpdateOptions { IsUpsert = isUpsert } : null);
        }

        public static void updateOneBulk(FilterDefinition<TDocument> filter, bool isUpsert, UpdateDefinition<TDocument> update, string bulkKey, int bulkDelay)
        {
            // Unlike updateOne, the model always carries IsUpsert, including false.
            bulkWriteAdd(bulkKey, bulkDelay, new UpdateOneModel<TDocument>(filter ?? emptyBsonDocument, update) { IsUpsert = isUpsert });
        }

        public static Task<UpdateResult> updateOneById<TId>(TId _id, bool isUpsert, UpdateDefinition<TDocument> update)
        {
            return updateOne(Fid(_id), isUpsert, update);
        }

        /// <summary>
        /// update all documents that match query
        /// </summary>
        public static Task<UpdateResult> updateMany(FilterDefinition<TDocument> filter, bool isUpsert, UpdateDefinition<TDocument> update)
        {
            // A null filter updates every document in the collection.
            return C.UpdateManyAsync(filter ?? emptyBsonDocument, update, isUpsert ? new UpdateOptions { IsUpsert = isUpsert } : null);
        }

        public static Task<UpdateResult> updateManyByIds<TId>(IEnumerable<TId> _ids, bool isUpsert, UpdateDefinition<TDocument> update)
        {
            return updateMany(F.In("_id", _ids), isUpsert, update);
        }

        public static void updateManyBulk(FilterDefinition<TDocument> filter, UpdateDefinition<TDocument> update, string bulkKey, int bulkDelay)
        {
            // This queued many-update takes no upsert parameter, so the model keeps its default of
            // no upsert.
            bulkWriteAdd(bulkKey, bulkDelay, new UpdateManyModel<TDocument>(filter ?? emptyBsonDocument, update));
        }

        /// <summary>
        /// Pending increment for one bulk key; amount is changed in place while the entry sits in
        /// bulkIncreaseMap, and only under that map's lock.
        /// </summary>
        class IncreaseModel
        {
            public FilterDefinition<TDocument> filter;
            public string fieldName;
            public long amount;

            public IncreaseModel(FilterDefinition<TDocument> filter, string fieldName, long amount)
            {
                this.filter = filter;
                this.fieldName = fieldName;
                this.amount = amount;
            }
        }

        /// <summary>
        /// An entry lives from the first increaseBulk for its key until that key's task removes it,
        /// and the map object itself is the lock.
        /// </summary>
        static Dictionary<string, IncreaseModel> bulkIncreaseMap = new Dictionary<string, IncreaseModel>();
        
        /// <summary>
        /// Pending write batches by bulk key; the lists are only created, extended or removed while
        /// bulkWriteMap is locked.
        /// </summary>
        static Dictionary<string, List<WriteModel<TDocument>>> bulkWriteMap = new Dictionary<string, List<WriteModel<TDocument>>>();
        
        private static void bulkIncreaseAdd(string bulkKey, int bulkDelay, IncreaseModel increaseModel)
        {
            IncreaseModel _increaseModel;

            lock (bulkIncreaseMap)
            {
                // The first add for a key stores the model and starts its task, so that first
                // call's bulkDelay decides when the batch is sent. Later calls in the window only
                // add to amount.
                if (!bulkIncreaseMap.TryGetValue(bulkKey, out _increaseModel))
                {
                    bulkIncreaseMap[bulkKey] = increaseModel;
                    // The task cannot read the map before this entry is stored, since it first
                    // waits the delay and then needs the same lock.
                    bulkIncreaseTask(bulkKey, bulkDelay);
                }
                else
                    _increaseModel.amount += increaseModel.amount;
            }
        }

        /// <summary>
        /// Any exception other than a write error becomes a null result, which the batch loops read
        /// as a signal to retry later. Write errors propagate out of the background task, and the
        /// batch, already removed from its map, is not sent again.
        /// </summary>
        private static async Task<T> tryWrite<T>(Func<Task<T>> write) where T : class
        {
            try
            {
                return await write();
            }
            catch (Exception e) when (e is not MongoWriteException && e is not MongoBulkWriteException)
            {
                return null;
            }
        }

        private static void bulkIncreaseTask(string bulkKey, int bulkDelay)
        {
            Task.Run(async () =>
            {
                await Task.Delay(bulkDelay);

                IncreaseModel _increaseModel;
                lock (bulkIncreaseMap)
                {
                    // Removing the entry under the lock closes the batch, so any later
                    // increaseBulk for this key starts a new entry and a new task.
                    _increaseModel = bulkIncreaseMap[bulkKey];
                    bulkIncreaseMap.Remove(bulkKey);
                }

                if (_increaseModel is null)
                    return;

                // Retries every five seconds, with no limit, while increase fails with a non-write
                // error, resending the same summed amount each time.
                while (await tryWrite(() => increase(_increaseModel.filter, _increaseModel.fieldName, _increaseModel.amount)) is null)
                {
                    await Task.Delay(5000);
                }
            });
        }

        private static void bulkWriteAdd(string bulkKey, int bulkDelay, WriteModel<TDocument> writeModel)
        {
            lock (bulkWriteMap)
            {
                // Same pattern as bulkIncreaseAdd: the first model for a key creates the list and
                // starts the task, and later models are appended until the task takes the list.
                if (!bulkWriteMap.TryGetValue(bulkKey, out List<WriteModel<TDocument>> _writeModels))
                {
                    bulkWriteMap[bulkKey] = _writeModels = new List<WriteModel<TDocument>>() { writeModel };
                    bulkWriteTask(bulkKey, bulkDelay);
                }
                else
                    _writeModels.Add(writeModel);
            }
        }

        private static void bulkWriteAdd(string bulkKey, int bulkDelay, IEnumerable<WriteModel<TDocument>> writeModels)
        {
            lock (bulkWriteMap)
            {
                if (!bulkWriteMap.TryGetValue(bulkKey, out List<WriteModel<TDocument>> _writeModels))
                {
                    // The List constructor copies the sequence here while the lock is held.
                    bulkWriteMap[bulkKey] = _writeModels = new List<WriteModel<TDocument>>(writeModels);
                    bulkWriteTask(bulkKey, bulkDelay);
                }
                else
                    _writeModels.AddRange(writeModels);
            }
        }


        private static void bulkWriteTask(string bulkKey, int bulkDelay)
        {
            Task.Run(async () =>
            {
                await Task.Delay(bulkDelay);

                List<WriteModel<TDocument>> _writeModels;
                lock (bulkWriteMap)
                {
                    // Returns quietly if the entry for this key is already gone.
                    if (!bulkWriteMap.TryGetValue(bulkKey, out _writeModels))
                        return;

                    bulkWriteMap.Remove(bulkKey);
                }

                if (_writeModels is null)
                    return;

                // Always unordered, so one failing model does not stop the rest. A
                // MongoBulkWriteException then escapes tryWrite and the batch is not retried,
                // while other errors resend the whole batch every five seconds.
                while (await tryWrite(() => bulkWrite(_writeModels, false)) is null)
                {
                    await Task.Delay(5000);
                }
            });
        }
    }
}
