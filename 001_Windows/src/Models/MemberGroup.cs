/*
 * Stores a store's member groups in the MemberGroup collection and manages their names and order.
 * A new group gets the sortOrder after the current highest, and a reorder rewrites the sortOrder
 * of each listed group in one bulk write. ensureDefault creates the flagged default group when
 * none exists and then assigns it to accounts that have no group yet, so it depends on
 * ClientAccount.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using norveRio;

namespace BelvoVex.Models
{
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "MemberGroup")]
    public class MemberGroup : wCollectionBase2<MemberGroup>
    {
        public const string defaultName = "Normal";
        public const int maxNameLength = 32;

        //methods for managing member groups
        //getListSorted, getDefault, existsName, getNextSortOrder, insert, updateName, updateSortOrders, ensureDefault

        //Primary Key
        [BsonId, BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }

        //Foreign Key
        [BsonRepresentation(BsonType.ObjectId)]
        public string _storeId { get; set; }

        /// <summary>
        /// The empty default keeps a new instance from carrying a null name.
        /// </summary>
        public string name { get; set; } = "";

        /// <summary>
        /// A false flag is left out of the stored document, so only the default group holds this
        /// field.
        /// </summary>
        [BsonIgnoreIfDefault]
        public bool isDefault { get; set; }

        public int sortOrder { get; set; }

        public DateTime registerDate { get; set; }

        public static Task<List<MemberGroup>> getListSorted()
        {
            // Groups with equal sortOrder fall back to creation time, oldest first.
            return getList(null, S.Combine(S.Ascending(i => i.sortOrder), S.Ascending(i => i.registerDate)));
        }//getListSorted

        public static Task<MemberGroup> getDefault()
        {
            return get(F.Eq(i => i.isDefault, true));
        }//getDefault

        /// <summary>
        /// Passing exceptId leaves that group out of the check, so a rename does not report a
        /// duplicate when the group keeps its own current name.
        /// </summary>
        public static Task<bool> existsName(string name, string exceptId = null)
        {
            FilterDefinition<MemberGroup> filter = F.Eq(i => i.name, name);

            if (!string.IsNullOrEmpty(exceptId))
            {
                filter &= F.Ne(i => i._id, exceptId);
            }

            return exists(filter);
        }//existsName

        public static async Task<int> getNextSortOrder()
        {
            // The descending sort brings the highest sortOrder first: with groups at 0 to 4 the
            // next value is 5, and an empty collection gives 0.
            MemberGroup last = await get(null, S.Descending(i => i.sortOrder));

            return last == null ? 0 : last.sortOrder + 1;
        }//getNextSortOrder

        public static async Task<MemberGroup> insert(string _storeId, string name)
        {
            // isDefault stays false here, so the inserted group is an ordinary one and the flag is
            // not stored.
            return await insert(new MemberGroup
            {
                _storeId = _storeId,
                name = name,
                sortOrder = await getNextSortOrder(),
                registerDate = DateTime.UtcNow
            });
        }//insert

        public static Task<UpdateResult> updateName(string _id, string name)
        {
            return updateOneById(_id, false, U.Set(i => i.name, name));
        }//updateName

        public static Task updateSortOrders(IEnumerable<string> orderedIds)
        {
            //order = position in orderedIds
            List<WriteModel<MemberGroup>> writes = new List<WriteModel<MemberGroup>>();
            // Only ids that are actually written use up a position, so an empty or null id is
            // skipped: ["a", "", "b"] gives a 0 and b 1.
            int order = 0;

            foreach (string id in orderedIds)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    writes.Add(new UpdateOneModel<MemberGroup>(
                        Fid(id),
                        U.Set(i => i.sortOrder, order)));

                    order++;
                }
            }

            // An empty or all-blank list returns without touching the database.
            if (writes.Count == 0)
            {
                return Task.CompletedTask;
            }

            return bulkWrite(writes, false);
        }//updateSortOrders

        public static async Task<MemberGroup> ensureDefault(string _storeId)
        {
            MemberGroup group = await getDefault();

            // A group named defaultName at sortOrder 0 is created only when no group carries
            // isDefault. The account backfill that follows runs in either case.
            if (group == null)
            {
                group = await insert(new MemberGroup
                {
                    _storeId = _storeId,
                    name = defaultName,
                    isDefault = true,
                    sortOrder = 0,
                    registerDate = DateTime.UtcNow
                });
            }

            //fill _groupId of every account with no group yet
            await ClientAccount.fillMissingGroup(group._id);

            return group;
        }//ensureDefault

#region Àú³»°³
#endregion Àú³»°³
    }//MemberGroup
}//BelvoVex.Models
