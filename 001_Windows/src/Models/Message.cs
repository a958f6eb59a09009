/*
 * Stores chat messages between a member account and the counter in the Message collection, each
 * carrying snapshots of seat and login taken when it was sent. Queries page one account's
 * conversation backwards in time, count unread messages, and build admin search filters from a
 * date range, read state and keyword. Aggregations group unread messages by account and sender, or
 * collect the ids of accounts whose text matches a keyword. A message counts as unread while
 * readAtUtc is absent.
 */
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Models
{
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "Message")]
    public class Message : wCollectionBase2<Message>
    {
        //Primary Key
        [BsonId, BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }

        //Foreign Key
        [BsonRepresentation(BsonType.ObjectId)]
        public string _storeId { get; set; }

        //Foreign Key (MessageThread)
        [BsonRepresentation(BsonType.ObjectId)]
        public string _accountId { get; set; }

        //client which it was sent
        [BsonIgnoreIfNull]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _clientId { get; set; }

        public string text { get; set; } = "";

        //who sent MessageSender
        public int sender { get; set; }

        public DateTime sentAtUtc { get; set; }

        //null means it is unread
        [BsonIgnoreIfNull]
        public DateTime? readAtUtc { get; set; }

        //main account at sending time snapshot
        [BsonIgnoreIfNull]
        public string _counterAccountId { get; set; }

        //Snapshots at sending time
        [BsonIgnoreIfDefault]
        public int seatNumber { get; set; }

        [BsonIgnoreIfNull]
        public string seatName { get; set; }

        [BsonIgnoreIfNull]
        public string loginId { get; set; }

        public MessageSender getSender()
        {
            return (MessageSender)(byte)sender;
        }

        public bool isFromMember()
        {
            return sender == (int)MessageSender.Member;
        }

        public bool isRead()
        {
            return readAtUtc != null;
        }

        public string getSeatLabel()
        {
            // A seat label is built when the message came from a client or recorded a positive
            // seat number; otherwise the label is empty.
            bool hasSeat = !string.IsNullOrEmpty(_clientId) || seatNumber > 0;

            return hasSeat ? Session.buildSeatLabel(seatNumber, seatName) : "";
        }//getSeatLabel

        public static string summarize(string text, int maxLength = 40)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            string keyword = text.Replace("\r", " ").Replace("\n", " ").Trim();

            // One pass of replacing double spaces leaves longer runs only partly collapsed, so the
            // loop repeats until none remain: "a    b" ends as "a b".
            while (keyword.Contains("  "))
            {
                keyword = keyword.Replace("  ", " ");
            }

            // The "..." is added after the cut, so with the default maxLength of 40 a 50-character
            // text yields 43 characters.
            if (keyword.Length > maxLength)
            {
                return keyword.Substring(0, maxLength) + "...";
            }

            return keyword;
        }//summarize

        public static async Task<(List<Message> list, bool hasMore)> getPage(string _accountId, DateTime? beforeUtc, int limit = 50)
        {
            FilterDefinition<Message> filter = F.Eq(i => i._accountId, _accountId);

            // beforeUtc acts as a paging cursor that excludes messages at or after that instant,
            // so passing the oldest sentAtUtc of the previous page continues further back.
            if (beforeUtc != null)
            {
                filter &= F.Lt(i => i.sentAtUtc, beforeUtc.Value);
            }

            // One extra row is fetched only to learn whether older messages exist: with limit 50,
            // receiving 51 sets hasMore and the 51st row is dropped.
            List<Message> fetched = await getList(
                filter,
                S.Descending(i => i.sentAtUtc),
                null,
                0,
                limit + 1);

            bool hasMore = fetched.Count > limit;

            if (hasMore)
            {
                fetched.RemoveRange(limit, fetched.Count - limit);
            }

            // Rows were read newest first; reversing returns the page oldest first.
            fetched.Reverse();

            return (fetched, hasMore);
        }//getPage

        public static Task<long> countUnread(string _accountId, MessageSender from)
        {
            // Comparing readAtUtc with null also matches documents where the field is absent,
            // which is how unread messages are stored.
            return count(F.Eq(i => i._accountId, _accountId) &
                         F.Eq(i => i.sender, (int)from) &
                         F.Eq(i => i.readAtUtc, null));
        }//countUnread

        public static FilterDefinition<Message> buildFilter(DateTime? fromDate, DateTime? toDate, string keyword, IEnumerable<string> accountIds, bool includeUnread, bool? isUnread = null)
        {
            List<FilterDefinition<Message>> dateParts = new List<FilterDefinition<Message>>();

            if (fromDate != null)
            {
                // Each date is cut to midnight and converted to UTC, with an unspecified kind
                // treated as local time, so the lower bound takes in fromDate's whole day.
                dateParts.Add(F.Gte(i => i.sentAtUtc, fromDate.Value.Date.ToUniversalTime()));
            }

            if (toDate != null)
            {
                // Adding a day and using Lt makes toDate inclusive, so the range ends just before
                // the midnight that follows toDate.
                dateParts.Add(F.Lt(i => i.sentAtUtc, toDate.Value.Date.AddDays(1).ToUniversalTime()));
            }

            FilterDefinition<Message> part = dateParts.Count == 0 ? F.Empty : F.And(dateParts);

            // With a date range set, includeUnread widens it so that unread member messages also
            // appear when they were sent outside the range. Without dates the part already matches
            // everything.
            if (includeUnread && dateParts.Count > 0)
            {
                part = F.Or(
                    part,
                    F.Eq(i => i.sender, (int)MessageSender.Member) & F.Eq(i => i.readAtUtc, null));
            }

            if (isUnread == true)
            {
                part &= F.Eq(i => i.sender, (int)MessageSender.Member) & F.Eq(i => i.readAtUtc, null);
            }
            else if (isUnread == false)
            {
                // This is the complement of the unread condition: a message from any sender other
                // than Member, or one with readAtUtc set.
                part &= F.Or(
                    F.Ne(i => i.sender, (int)MessageSender.Member),
                    F.Ne(i => i.readAtUtc, null));
            }

            //no keyword => date part only
            if (string.IsNullOrEmpty(keyword))
            {
                return part;
            }

            //search term = ¥≥▒∙▒‚+ seat/login snapshot +_accountIds for sender code match
            BsonRegularExpression search = new BsonRegularExpression(Regex.Escape(keyword), "i");
            List<FilterDefinition<Message>> parts = new List<FilterDefinition<Message>>();
            parts.Add(F.Regex(i => i.text, search));
            parts.Add(F.Regex(i => i.loginId, search));
            parts.Add(F.Regex(i => i.seatName, search));

            // Messages of the accounts passed in match even when their text does not contain the
            // keyword; an empty list adds no condition.
            if (accountIds != null)
            {
                List<string> idList = new List<string>(accountIds);
                if (idList.Count > 0)
                {
                    parts.Add(F.In(i => i._accountId, idList));
                }
            }

            int seatNo;

            // A positive integer keyword also matches seat numbers, so "7" finds seat 7 as well as
            // texts that contain 7.
            if (int.TryParse(keyword, out seatNo) && seatNo > 0)//is not 0
            {
                parts.Add(F.Eq(i => i.seatNumber, seatNo));
            }

            // The keyword conditions are joined with OR, and that result must also satisfy the
            // date and read-state part.
            return part & F.Or(parts);
        }//buildFilter

        public static Task<List<Message>> getPageByFilter(FilterDefinition<Message> filter, int skip, int limit)
        {
            // Unlike getPage, results stay newest first and are paged with skip.
            return getList(filter, S.Descending(i => i.sentAtUtc), null, skip, limit);
        }

        public static async Task<Dictionary<(string accountId, int sender), int>> getUnreadCounts()
        {
            Dictionary<(string, int), int> result = new Dictionary<(string, int), int>();

            // Counts the unread messages of every account in the collection, grouped by the pair
            // of account id and sender.
            List<BsonDocument> pipeline = await C.Aggregate()
                .Match(F.Eq(i => i.readAtUtc, null))
                .Group(new BsonDocument
                {
                    { "_id", new BsonDocument
                        {
                            { "a", "$_accountId" },
                            { "s", "$sender" }
                        }
                    },
                    { "count", new BsonDocument("$sum", 1) }
                })
                .ToListAsync();

            foreach (BsonDocument doc in pipeline)
            {
                BsonValue id = doc.GetValue("_id", BsonNull.Value);

                if (!id.IsBsonDocument)
                {
                    continue;
                }

                BsonValue a = id.AsBsonDocument.GetValue("a", BsonNull.Value);

                string accountId = null;

                // The grouped account id may come back as an ObjectId or a string, and both become
                // a string; any other type, or a missing value, skips the row.
                if (a.IsObjectId)
                {
                    accountId = a.AsObjectId.ToString();
                }
                else if (a.IsString)
                {
                    accountId = a.AsString;
                }

                if (string.IsNullOrEmpty(accountId))
                {
                    continue;
                }

                // A missing sender reads as 0.
                int sender = id.AsBsonDocument.GetValue("s", 0).ToInt32();

                result[(accountId, sender)] = doc["count"].ToInt32();
            }

            return result;
        }//getUnreadCounts

        public static Task<Message> getLast(string _accountId)
        {
            // Sorting by sentAtUtc descending picks the account's most recent message.
            return get(F.Eq(i => i._accountId, _accountId), S.Descending(i => i.sentAtUtc));
        }//getLast

        public static async Task<HashSet<string>> getAccountIdsByText(string keyword, int limit = 500)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);

            // An empty keyword returns an empty set without running a query.
            if (string.IsNullOrEmpty(keyword))
            {
                return result;
            }

            BsonRegularExpression search = new BsonRegularExpression(Regex.Escape(keyword), "i");

            // Grouping by _accountId yields one row per account, so limit caps the number of
            // accounts, not the number of messages.
            List<BsonDocument> pipeline = await C.Aggregate()
                .Match(F.Regex(i => i.text, search))
                .Group(new BsonDocument { { "_id", "$_accountId" } })
                .Limit(limit)
                .ToListAsync();

            foreach (BsonDocument doc in pipeline)
            {
                BsonValue id = doc.GetValue("_id", BsonNull.Value);

                if (id.IsObjectId)
                {
                    result.Add(id.AsObjectId.ToString());
                }
                else if (id.IsString)
                {
                    result.Add(id.AsString);
                }
            }

            return result;
        }//getAccountIdsByText

#region Àú³»°≥
#endregion Àú³»°≥
    }//Message
}//BelvoVex.Models
