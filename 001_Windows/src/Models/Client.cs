/*
 * Models a seat record stored in MongoDB together with the reservation embedded in it. The static
 * helpers first write a change to the database and then copy it onto the in-memory ClientLocal
 * passed in. Seat state combines seatBlock, an optional SeatReservation and a separate
 * needsCleaning flag, and layout, seat group and identity live on the same document. The
 * conditional reservation and arrival helpers match on the stored reservation's atUtc or arrived
 * account, so they write only if that reservation is still the one the caller read, and they
 * return false when nothing matched.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norveRio;

using _BsonId = MongoDB.Bson.Serialization.Attributes.BsonIdAttribute;
using _BsonRepresentation = MongoDB.Bson.Serialization.Attributes.BsonRepresentationAttribute;
using _CollectionBase2 = norveRio.wCollectionBase2Attribute;
using _BsonIgnoreExtraElements = MongoDB.Bson.Serialization.Attributes.BsonIgnoreExtraElementsAttribute;
using _BsonIgnoreIfDefault = MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfDefaultAttribute;
using _BsonIgnoreIfNull = MongoDB.Bson.Serialization.Attributes.BsonIgnoreIfNullAttribute;
using _BsonIgnore = MongoDB.Bson.Serialization.Attributes.BsonIgnoreAttribute;
namespace BelvoVex.Models
{
    /// <summary>
    /// Elements in stored documents that have no matching property are ignored on read, so extra
    /// fields in the database do not break deserialization.
    /// </summary>
    [_BsonIgnoreExtraElements]
    [_CollectionBase2(collectionName = "Client")]
    public class ClientLocal : wCollectionBase2<ClientLocal>
    {
        [_BsonId, _BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }

        [_BsonRepresentation(BsonType.ObjectId)]
        public string _storeId { get; set; }
        /// <summary>
        /// ip is numeric, so ordering is numeric; it is the default sort key and the value matched
        /// against a counter's bindIpSet in getByCounterId.
        /// </summary>
        public long ip { get; set; }
        public int number { get; set; }
        public string name { get; set; }

        /// <summary>
        /// MACアドレス（省略可）
        /// </summary>
        [_BsonIgnoreIfDefault] public string mac { get; set; }

        public DateTime registerDate { get; set; }

        /// <summary>
        /// 所属座席グループの _id（未所属なら null）。
        /// 座席=Client の座席グループ編成を、Client ドキュメントに直接埋め込む。
        /// </summary>
        [_BsonIgnoreIfDefault, _BsonRepresentation(BsonType.ObjectId)]
        public string _seatGroupId { get; set; }

        /// <summary>座席レイアウト上の X 座標（未配置なら null）。</summary>
        [_BsonIgnoreIfNull] public int? layoutX { get; set; }

        /// <summary>座席レイアウト上の Y 座標（未配置なら null）。</summary>
        [_BsonIgnoreIfNull] public int? layoutY { get; set; }

        /// <summary>座席レイアウトでの描画大きさ（%）。未設定は 100。</summary>
        [_BsonIgnoreIfNull] public int? layoutScale { get; set; }
        /// <summary>
        /// Falls back to 100 when no scale is stored, so null gives 100 and a stored 80 gives 80.
        /// </summary>
        public int getLayoutScale() => layoutScale ?? 100;

        /// <summary>座席レイアウトでの重なり順（未設定は 0）。</summary>
        [_BsonIgnoreIfNull] public int? layoutZ { get; set; }
        /// <summary>
        /// Falls back to 0 when no z-order is stored, so unordered seats share the bottom layer.
        /// </summary>
        public int getLayoutZ() => layoutZ ?? 0;

        /// <summary>座席レイアウト上に配置済みか。</summary>
        public bool hasLayout() => layoutX != null && layoutY != null;

        /// <summary>
        /// 現在の利用ブロック（既定は<see cref="Lanrenor.SeatBlock.None"/>＝空席）。
        /// </summary>
        [_BsonIgnoreIfDefault] public int seatBlock { get; set; }
        /// <summary>
        /// The stored int is narrowed to a byte before becoming the enum, so only its low eight
        /// bits count; a missing field reads as the int default 0.
        /// </summary>
        public Lanrenor.SeatBlock getSeatBlock() => (Lanrenor.SeatBlock)(byte)seatBlock;

        /// <summary>
        /// 現在の予約（なければ null）。
        /// </summary>
        [_BsonIgnoreIfNull] public SeatReservation reservation { get; set; }

        /// <summary>有効中（<see cref="Lanrenor.SeatBlock.Reserved"/>＋期限内）の予約を返す。それ以外は null。</summary>
        public SeatReservation getActiveReservation(DateTime nowUtc)
        {
            // Reads the property once so the null check and the returned object are the same
            // reference.
            var v_reservation = reservation;
            // A reservation counts only while the block is Reserved and nowUtc is strictly before
            // untilUtc; with untilUtc at 12:00, a call at 11:59 returns it and one at exactly
            // 12:00 returns null.
            if (getSeatBlock() != Lanrenor.SeatBlock.Reserved || v_reservation == null || nowUtc >= v_reservation.untilUtc)
            {
                return null;
            }
            return v_reservation;
        }

        /// <summary>
        /// 清掃中（true＝「片付け待ち」マークを表示中。<see cref="getSeatBlock"/>は更新しない。）
        /// </summary>
        [_BsonIgnoreIfDefault] public bool needsCleaning { get; set; }

        /// <summary>
        /// <see cref="seatBlock"/> を上書きする（<see cref="Lanrenor.SeatBlock.None"/> なら空席として未設定に戻す）。予約は解除する。
        /// </summary>
        public static async Task setSeatBlock(ClientLocal client, Lanrenor.SeatBlock block)
        {
            // Any explicit block change also drops the reservation in the same update; for None,
            // seatBlock is unset instead of written, leaving the field absent like a seat that was
            // never set.
            await updateOneById(client._id,
                false,
                block == Lanrenor.SeatBlock.None
                    ? U.Unset(i => i.seatBlock).Unset(i => i.reservation)
                    : U.Set(i => i.seatBlock, (int)block).Unset(i => i.reservation));
            // The local object is changed only after the awaited write returns, so if the write
            // throws it keeps its old state.
            client.seatBlock = (byte)block;
            client.reservation = null;
        }

        /// <summary>
        /// 予約する（座席を「予約」ブロックにして予約を保存する）。
        /// </summary>
        public static async Task setReservation(ClientLocal client, SeatReservation reservation)
        {
            // Block and reservation go in a single update, so both change together in the stored
            // document.
            await updateOneById(client._id, false,
                U.Set(i => i.seatBlock, (int)Lanrenor.SeatBlock.Reserved).Set(i => i.reservation, reservation));
            client.seatBlock = (int)Lanrenor.SeatBlock.Reserved;
            client.reservation = reservation;
        }

        /// <summary>
        /// 指定した時刻の予約が残っている場合だけ、予約を置き換える。置き換えたら true を返す。
        /// </summary>
        public static async Task<bool> replaceReservationIf(ClientLocal client, DateTime atUtc, SeatReservation reservation)
        {
            // Matching on both _id and reservation.atUtc makes this a compare-and-set: if the
            // stored reservation was since replaced or cleared, its atUtc differs or is missing
            // and nothing is written.
            var v_result = await updateOne(
                F.Eq(i => i._id, client._id) & F.Eq(i => i.reservation.atUtc, atUtc),
                false,
                U.Set(i => i.seatBlock, (int)Lanrenor.SeatBlock.Reserved).Set(i => i.reservation, reservation));
            // Success is decided by MatchedCount, not ModifiedCount, so a match whose new values
            // equal the old ones still returns true.
            if (v_result.MatchedCount == 0)
            {
                return false;
            }
            client.seatBlock = (int)Lanrenor.SeatBlock.Reserved;
            client.reservation = reservation;
            return true;
        }

        /// <summary>
        /// 指定した時刻の予約が残っている場合だけ、予約を解除して空席に戻す。解除したら true を返す。
        /// </summary>
        public static async Task<bool> clearReservationIf(ClientLocal client, DateTime atUtc)
        {
            // Uses the same atUtc guard as replaceReservationIf, so a reservation saved by someone
            // else after the caller's read is not cleared.
            var v_result = await updateOne(
                F.Eq(i => i._id, client._id) & F.Eq(i => i.reservation.atUtc, atUtc),
                false,
                U.Unset(i => i.seatBlock).Unset(i => i.reservation));
            if (v_result.MatchedCount == 0)
            {
                return false;
            }
            // The database matched, but the in-memory object may hold a different reservation; it
            // is reset only when its atUtc is the one that was cleared.
            if (client.reservation != null && client.reservation.atUtc == atUtc)
            {
                client.seatBlock = (int)Lanrenor.SeatBlock.None;
                client.reservation = null;
            }
            return true;
        }

        /// <summary>
        /// 入店済みとして保存する（指定時刻の予約がなければ何もしない）。accountId が null/空なら入店前に戻して保存する。
        /// </summary>
        public static async Task<bool> setArrival(ClientLocal client, DateTime atUtc, string accountId, DateTime nowUtc)
        {
            var v_filter = F.Eq(i => i._id, client._id) & F.Eq(i => i.reservation.atUtc, atUtc);
            // A null or empty accountId undoes the arrival by unsetting both arrival fields;
            // otherwise the account and nowUtc are stored as the arrival.
            var v_update = string.IsNullOrEmpty(accountId)
                ? U.Unset(i => i.reservation._arrivedAccountId).Unset(i => i.reservation.arrivedAtUtc)
                : U.Set(i => i.reservation._arrivedAccountId, accountId).Set(i => i.reservation.arrivedAtUtc, (DateTime?)nowUtc);
            // If no stored reservation has this atUtc, nothing is written and the local object is
            // left untouched.
            if ((await updateOne(v_filter, false, v_update)).MatchedCount == 0)
            {
                return false;
            }
            // The local copy is updated only when it holds the same reservation that the database
            // matched.
            var v_reservation = client.reservation;
            if (v_reservation != null && v_reservation.atUtc == atUtc)
            {
                v_reservation._arrivedAccountId = string.IsNullOrEmpty(accountId) ? null : accountId;
                v_reservation.arrivedAtUtc = string.IsNullOrEmpty(accountId) ? (DateTime?)null : nowUtc;
                // On undo, the display-only arrived login and name are emptied as well, so they
                // stop showing a former arrival.
                if (string.IsNullOrEmpty(accountId))
                {
                    v_reservation.clearArrived();
                }
            }
            return true;
        }

        /// <summary>
        /// 指定したアカウントで入店済みの場合だけ、入店前に戻す。戻したら true を返す。
        /// </summary>
        public static async Task<bool> clearArrivalIf(ClientLocal client, string accountId)
        {
            // Filters on the arrived account instead of atUtc, so only an arrival recorded for
            // this account is undone.
            var v_result = await updateOne(
                F.Eq(i => i._id, client._id) & F.Eq(i => i.reservation._arrivedAccountId, accountId),
                false,
                U.Unset(i => i.reservation._arrivedAccountId).Unset(i => i.reservation.arrivedAtUtc));
            if (v_result.MatchedCount == 0)
            {
                return false;
            }
            var v_reservation = client.reservation;
            // Mirrors the undo locally only when the object still shows this account as the
            // arrived one.
            if (v_reservation != null && string.Equals(v_reservation._arrivedAccountId, accountId, StringComparison.OrdinalIgnoreCase))
            {
                v_reservation._arrivedAccountId = null;
                v_reservation.arrivedAtUtc = null;
                v_reservation.clearArrived();
            }
            return true;
        }

        /// <summary>
        /// 片付け待ちの状態を保存する。
        /// </summary>
        public static async Task setNeedsCleaning(ClientLocal client, bool value)
        {
            // false unsets the flag instead of storing false, so the field stays absent in its
            // default state.
            await updateOneById(client._id, false,
                value ? U.Set(i => i.needsCleaning, true) : U.Unset(i => i.needsCleaning));
            client.needsCleaning = value;
        }

        /// <summary>
        /// IP順に並んだ全席を返す。
        /// </summary>
        public static Task<List<ClientLocal>> getListSortedByIp()
        {
            // All seats, ordered ascending by the numeric ip.
            return getList(null, S.Ascending(i => i.ip));
        }

        /// <summary>
        /// カウンターに紐付いた席（bindIpSet の IP）を IP 順で返す。紐付けがなければ全席。
        /// </summary>
        public static async Task<List<ClientLocal>> getByCounterId(string counterId)
        {
            // An empty counterId skips the lookup; an unknown counter, a counter without
            // bindIpSet, or an empty set all fall back to every seat.
            CounterLocal counter = string.IsNullOrEmpty(counterId) ? null : await wCollectionBase2<CounterLocal>.getById(counterId);
            if (counter?.bindIpSet == null || counter.bindIpSet.Count == 0)
            {
                return await getListSortedByIp();
            }
            // Only seats whose ip appears in bindIpSet are returned, still ordered by ip.
            return await getList(F.In(i => i.ip, counter.bindIpSet), S.Ascending(i => i.ip));
        }

        /// <summary>
        /// 名称、番号の順で比較する。
        /// </summary>
        public static int compareByLabel(ClientLocal a, ClientLocal b)
        {
            // Null names compare as empty strings under the current culture, and ties fall to
            // number; two seats named "A" with numbers 3 and 5 order 3 before 5.
            var v_cmp = string.Compare(a.name ?? "", b.name ?? "", StringComparison.CurrentCulture);
            return v_cmp != 0 ? v_cmp : a.number.CompareTo(b.number);
        }

        /// <summary>
        /// <see cref="SeatSort"/> で並び替える（既定は IP 昇順）。
        /// </summary>
        public static List<ClientLocal> sortForLayout(IEnumerable<ClientLocal> clients, SeatSort sort)
        {
            var co = StringComparer.CurrentCulture;
            // Name and number orderings break ties by ascending ip, while LabelAsc and LabelDesc
            // break ties by number in the same direction; LabelDesc on ("B",1), ("B",2), ("A",9)
            // yields B2, B1, A9. Any unlisted value sorts by ascending ip.
            return sort switch
            {
                SeatSort.IpDesc => clients.OrderByDescending(i => i.ip).ToList(),
                SeatSort.NameAsc => clients.OrderBy(i => i.name ?? "", co).ThenBy(i => i.ip).ToList(),
                SeatSort.NameDesc => clients.OrderByDescending(i => i.name ?? "", co).ThenBy(i => i.ip).ToList(),
                SeatSort.NumberAsc => clients.OrderBy(i => i.number).ThenBy(i => i.ip).ToList(),
                SeatSort.NumberDesc => clients.OrderByDescending(i => i.number).ThenBy(i => i.ip).ToList(),
                SeatSort.LabelAsc => clients.OrderBy(i => i.name ?? "", co).ThenBy(i => i.number).ToList(),
                SeatSort.LabelDesc => clients.OrderByDescending(i => i.name ?? "", co).ThenByDescending(i => i.number).ToList(),
                _ => clients.OrderBy(i => i.ip).ToList()
            };
        }

        /// <summary>
        /// 座席グループごとの所属数を返す。
        /// </summary>
        public static Task<Dictionary<string, int>> getSeatGroupCountMap()
        {
            return Global.countByObjectIdField(C, F.Empty, "_seatGroupId");
        }

        /// <summary>
        /// 指定した座席の所属を座席グループ _id に変更する（座席の編成画面で、複数選択した座席を同じ座席グループにする時に使用する）。
        /// _seatGroupId が空文字なら未所属＝フィールドを unset する。
        /// </summary>
        public static Task<UpdateResult> updateSeatGroupByIds(IEnumerable<string> _ids, string _seatGroupId)
        {
            return updateMany(
                   F.In(i => i._id, _ids),
                   false,
                   wCollectionBase2Static.SetOrUnset(U, i => i._seatGroupId, _seatGroupId));
        }

        /// <summary>
        /// 座席グループから外す（座席グループを削除する時に使用する。所属している座席は未所属＝フィールドを unset する）。
        /// </summary>
        public static Task<UpdateResult> clearSeatGroup(string _seatGroupId)
        {
            // Matches every seat whose _seatGroupId equals the given id, so all of its members
            // leave the group in one call.
            return updateMany(F.Eq(i => i._seatGroupId, _seatGroupId), false, U.Unset(i => i._seatGroupId));
        }

        /// <summary>
        /// 座席の配置を一括保存する。
        /// </summary>
        public static Task updateLayouts(IEnumerable<(string _id, int x, int y, int scale, int z)> items)
        {
            var writes = new List<WriteModel<ClientLocal>>();
            foreach (var (_id, x, y, scale, z) in items)
            {
                // Entries with a null or empty _id are skipped instead of written.
                if (string.IsNullOrEmpty(_id))
                {
                    continue;
                }
                // Each entry becomes its own update keyed by _id and sets all four layout values
                // together, which makes hasLayout true for that seat.
                writes.Add(new UpdateOneModel<ClientLocal>(Fid(_id),
                    U.Set(i => i.layoutX, x).Set(i => i.layoutY, y).Set(i => i.layoutScale, scale).Set(i => i.layoutZ, z)));
            }
            // With nothing to write, no bulk write is issued and an already completed task is
            // returned.
            return writes.Count == 0
                    ? Task.CompletedTask
                    : bulkWrite(writes);
        }
    }


    /// <summary>
    /// Stored inside ClientLocal.reservation; the conditional helpers identify it by atUtc and its
    /// arrival by _arrivedAccountId.
    /// </summary>
    [_BsonIgnoreExtraElements]
    public class SeatReservation
    {
        [_BsonIgnoreIfNull, _BsonRepresentation(BsonType.ObjectId)]
        public string _accountId { get; set; }
        [_BsonIgnoreIfNull, _BsonRepresentation(BsonType.ObjectId)]
        public string _teamId { get; set; }

        [_BsonIgnoreIfNull] public string teamName { get; set; }
        [_BsonIgnoreIfNull, _BsonRepresentation(BsonType.ObjectId)]
        public string _arrivedAccountId { get; set; }
        [_BsonIgnoreIfNull] public DateTime? arrivedAtUtc { get; set; }

        /// <summary>
        /// Not stored; derived from whether a team id or an arrived account id is present.
        /// </summary>
        [_BsonIgnore] public bool isTeam => !string.IsNullOrEmpty(_teamId);
        [_BsonIgnore] public bool isArrived => !string.IsNullOrEmpty(_arrivedAccountId);

        /// <summary>
        /// End of the reservation; getActiveReservation treats it as exclusive.
        /// </summary>
        public DateTime untilUtc { get; set; }

        /// <summary>予約時間（分）。</summary>
        public int minutes { get; set; }

        /// <summary>予約した時刻（UTC）。</summary>
        public DateTime atUtc { get; set; }

        /// <summary>予約した店員。</summary>
        [_BsonIgnoreIfNull]
        public string _staffId { get; set; }

        /// <summary>
        /// 利用者情報。
        /// </summary>
        [_BsonIgnore]
        public string loginId { get; set; } = "";
        /// <summary>
        /// These fields are not stored; apply, applyArrived and clearArrived fill or reset them,
        /// and they start as empty strings rather than null.
        /// </summary>
        [_BsonIgnore]
        public string displayName { get; set; } = "";
        [_BsonIgnore]
        public string arrivedLoginId { get; set; } = "";
        [_BsonIgnore]
        public string arrivedDisplayName { get; set; } = "";

        /// <summary>
        /// 利用者情報。
        /// </summary>
        public void apply(ClientAccount account)
        {
            // account must be non-null, since both lines dereference it.
            loginId = toLoginId(account);
            displayName = account.getDisplayName();
        }
        public void applyArrived(ClientAccount account)
        {
            arrivedLoginId = toLoginId(account);
            arrivedDisplayName = account.getDisplayName();
        }
        public void clearArrived()
        {
            arrivedLoginId = "";
            arrivedDisplayName = "";
        }
        /// <summary>
        /// 予約者のログインIDを文字列で返す。
        /// </summary>
        public static string toLoginId(ClientAccount account)
        {
            // Prefers unifiedLoginId when it is non-empty and otherwise uses loginId, with null
            // becoming ""; unifiedLoginId "" and loginId null yield "".
            return string.IsNullOrEmpty(account.unifiedLoginId) ? account.loginId ?? "" : account.unifiedLoginId;
        }
    }

}
