/*
 * Keeps one summary row per member conversation, keyed by the member account id, holding snapshots
 * of the latest message and an unread counter for each side. The list queries order threads by
 * latest activity, and one of them returns only threads whose counterUnread is above zero.
 */
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Models
{
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "MessageThread")]
    public class MessageThread : wCollectionBase2<MessageThread>
    {
        //PrimaryKey => equal to MemberAccount _id
        [BsonId, BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }

        //Foreign Key>>Store
        [BsonRepresentation(BsonType.ObjectId)]
        public string _storeId { get; set; }

        //Snapshots of last Messages
        [BsonIgnoreIfNull]
        public string loginId { get; set; }

        [BsonIgnoreIfNull]
        public string seatName { get; set; }

        [BsonIgnoreIfNull]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _clientId { get; set; }

        [BsonIgnoreIfDefault]
        public int seatNumber { get; set; }

        /// <summary>
        /// The empty default keeps lastText non-null on new instances.
        /// </summary>
        public string lastText { get; set; } = "";

        public DateTime lastAtUtc { get; set; }

        /// <summary>
        /// Stored as an int like Message.sender, and getLastSender converts it to MessageSender.
        /// </summary>
        public int lastSender { get; set; }

        //admin unanswered count(left)
        public int counterUnread { get; set; }

        //unread count client(right)
        public int clientUnread { get; set; }

        public MessageSender getLastSender()
        {
            return (MessageSender)(byte)lastSender;
        }

        public bool hasCounterUnread()
        {
            return counterUnread > 0;
        }

        public string getSeatLabel()
        {
            // Follows the same rule as Message.getSeatLabel: a label appears only with a client id
            // or a positive seat number.
            bool hasSeat = !string.IsNullOrEmpty(_clientId) || seatNumber > 0;

            return hasSeat ? Session.buildSeatLabel(seatNumber, seatName) : "";
        }//getSeatLabel

        public static Task<List<MessageThread>> getAll()
        {
            // The most recently active thread comes first.
            return getList(null, S.Descending(i => i.lastAtUtc));
        }//getAll

        public static Task<List<MessageThread>> getCounterUnreadList()
        {
            // Only threads with a positive counterUnread are returned, in the same newest-first
            // order.
            return getList(F.Gt(i => i.counterUnread, 0),
                           S.Descending(i => i.lastAtUtc));
        }//getCounterUnreadList

#region Àú³»°≥
#endregion Àú³»°≥
    }//MessageThread
}//BelvoVex.Models
