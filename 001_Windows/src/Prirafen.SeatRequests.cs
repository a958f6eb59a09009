/*
 * Handles seat-client requests for the product list, product orders, profile view and edit, screen
 * lock and session end. Each receive handler reads its fields from a wPacket2 in a fixed order and
 * hands them to a service or a helper in this class. It answers with a new wPacket2 built with
 * sign that begins with the same request id and a result byte, sent back through send(id0, id1,
 * ...). For the product list, selectProducts trims the products to a count and byte budget and
 * collects shared side products, and sendProductListResponse writes parallel sections indexed by
 * product position. handleProfileAsync and loadScreenLockAccountAsync load the member account
 * behind a session and report load failures as result codes.
 */
using Concentus;
using BelvoVex.Utils;
using BelvoVex.Models;
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Threading;
using norveRio;
using static BelvoVex.Models.SystemLog;
using static System.Runtime.InteropServices.JavaScript.JSType;
using static norveRio.wLogger;

namespace BelvoVex
{
    public static partial class Prirafen
    {
        /// <summary>
        /// 상품 목록을 앞에서부터 최대 2,000개, 목록 추정 바이트 2 MiB 이하로 추립니다.
        /// </summary>
        static List<Product> selectProducts(ProductService.ProductList list, out int estimatedBytes, out List<Product> sides, out List<List<int>> sideLinks)
        {
            // The 2,097,152-byte cap is 2 MiB and bounds the sum of the per-product estimates
            // below; sendProductListResponse adds its own headroom on top when reserving the
            // packet.
            const int _maxBytes = 2097152;

            List<Product> selected = new List<Product>();
            sides = new List<Product>();
            sideLinks = new List<List<int>>();
            estimatedBytes = 0;

            // A null list or null product list returns an empty selection with every out value
            // already set to an empty list or zero, so the caller still writes a valid response
            // with zero counts.
            List<Product> products = list?.products;
            if (list == null || products == null)
            {
                return selected;
            }
            
            // Maps a side's _id to its position in sides, compared ordinally, so a side shared by
            // several products is stored and counted once and later products refer to it by index.
            Dictionary<string, int> sideIndexMap = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Product product in products)
            {
                // Reaching 2,000 products ends the loop; the product count is later written as a
                // ushort, which this limit keeps well inside.
                if (selected.Count >= 2000)
                {
                    break;
                }
                // Per-product estimate: 98 fixed bytes, the UTF-8 name and description lengths, a
                // fixed cost per category, 3 more bytes, and 4 bytes per order-block range when
                // blocking is on, counting at most 10 ranges. Example: name "Cola" (4 bytes), no
                // description, one category, blocking off gives 98 + 4 + 0 + _productCategoryBytes
                // + 3 = 105 + _productCategoryBytes.
                int bytes = 98 +
                    Encoding.UTF8.GetByteCount(product.name) +
                    Encoding.UTF8.GetByteCount(product.description ?? "") +
                    product.categories.Count * _productCategoryBytes + 2 + 1 +
                    (product.orderBlockEnabled ? (Math.Min(product.orderBlockRanges?.Count ?? 0, 10) * 4) : 0);
                // Only the first 10 sides of a product are linked, which keeps each link count
                // within the single byte written for it in the response.
                List<Product> sideGroup = list.getSidesOf(product).Take(10).ToList();
                List<Product> missingSides = sideGroup.Where(s => !sideIndexMap.ContainsKey(s._id)).ToList();
                // The link list costs 1 count byte plus 2 bytes per linked side, new or not; only
                // sides not yet in sideIndexMap add their full side record cost in the loop below.
                bytes += 1 + (sideGroup.Count * 2);
                foreach (Product side in missingSides)
                {
                    bytes += _sideFixedBytes + Encoding.UTF8.GetByteCount(side.name) + Encoding.UTF8.GetByteCount(side.description ?? "");
                }
                // Breaking instead of skipping keeps the selection a prefix of the list: once one
                // product would pass the cap, no later product is tried, even a smaller one.
                // Example: at 2,097,000 bytes used, a 200-byte product stops the loop.
                if (estimatedBytes + bytes > _maxBytes)
                {
                    break;
                }
                // Totals, sides and links change only after the cap check, so a rejected product
                // leaves nothing behind in any output.
                estimatedBytes += bytes;
                selected.Add(product);
                foreach (Product side in missingSides)
                {
                    // Each new side gets the current sides.Count as its index before it is
                    // appended, so sideIndexMap[id] always equals the side's position in sides.
                    sideIndexMap[side._id] = sides.Count;
                    sides.Add(side);
                }
                // Links are built after new sides are registered, so every side in sideGroup has
                // an index; sideLinks[i] belongs to selected[i].
                sideLinks.Add(sideGroup.Select(s => sideIndexMap[s._id]).ToList());
            }
            // Fewer selected than available means the count or byte limit cut the list; the log
            // records both numbers.
            if (selected.Count < products.Count)
            {
                wLogger.log($"[Product] Truncated the product list. (sent={selected.Count}, total={products.Count})");
            }
            return selected;
        }

        /// <summary>
        /// 상품 목록 응답을 만들어 전송합니다.
        /// </summary>
        static void sendProductListResponse(string id0, string id1, uint requestId, ClientProductListResult result, ProductService.ProductList list, Dictionary<string, long> remainMap)
        {
            // A null list gives empty categories and units, so those sections go out with a zero
            // count.
            List<ProductCategory> categories = list?.categories ?? new List<ProductCategory>();
            List<ProductUnit> units = list?.units ?? new List<ProductUnit>();
            List<Product> products = selectProducts(list, out int estimatedBytes, out List<Product> sides, out List<List<int>> sideLinks);
            // Ranges are normalized by OrderBlockTime.normalize only for products with blocking
            // on; others get an empty list so blocks stays aligned by index with products.
            List<List<OrderBlockRange>> blocks = products.Select(i => i.orderBlockEnabled ? OrderBlockTime.normalize(i.orderBlockRanges) : new List<OrderBlockRange>()).ToList();

            using wPacket2 packet = new wPacket2(sign, 1, 27);
            // The reservation is the estimate from selectProducts plus 256 bytes and room for the
            // per-product counts, quantities and block entries written in the later sections.
            packet.reserve(estimatedBytes + 256 + 2 + (products.Count * 2) + 2 + products.Count + (blocks.Sum(i => i.Count) * 4));
            packet.write(requestId);
            packet.write((byte)result);
            // Categories and units are each written as a byte count followed by that many entries,
            // so only the first 255 are sent; Take keeps the entries in step with the count.
            packet.write((byte)Math.Min(categories.Count, 255));
            foreach (ProductCategory category in categories.Take(255))
            {
                packet.writeString(category._id ?? "");
                packet.writeString(category.name);
            }
            packet.write((byte)Math.Min(units.Count, 255));
            foreach (ProductUnit unit in units.Take(255))
            {
                packet.writeString(unit._id ?? "");
                packet.writeString(unit.name);
            }
            // Product section; every later section repeats products.Count and writes its entries
            // in this same order, so the i-th entry of each belongs to the i-th product here.
            packet.write((ushort)products.Count);
            foreach (Product product in products)
            {
                packet.writeString(product._id ?? "");
                packet.writeString(product.name);
                packet.writeString(product.description ?? "");
                packet.write(product.listPrice);
                packet.write(product.discount);
                packet.write(product.getSalePrice());
                packet.writeString(product._unitId ?? "");
                packet.write(product.hasImage);
                packet.write(product.imageRevision);
                // Category references per product are capped at 255 the same way and carry only
                // the category id, to be matched against the category section above.
                packet.write((byte)Math.Min(product.categories.Count, 255));
                foreach (ProductCategoryRef category in product.categories.Take(255))
                {
                    packet.writeString(category._categoryId ?? "");
                }
            }
            // A null remainMap is replaced by an empty dictionary so getRemain always receives a
            // map.
            Dictionary<string, long> remains = remainMap ?? new Dictionary<string, long>();
            packet.write((ushort)products.Count);
            foreach (Product product in products)
            {
                // Orderable quantity per product, derived from remaining stock by toOrderableQty
                // and written as a ushort.
                packet.write((ushort)ProductService.toOrderableQty(ProductService.getRemain(remains, product._id)));
            }
            packet.write((ushort)products.Count);
            foreach (List<OrderBlockRange> range in blocks)
            {
                // The block count is one byte; each range is two ushort minute values, fromMinute
                // then toMinute.
                packet.write((byte)range.Count);
                foreach (OrderBlockRange block in range)
                {
                    packet.write((ushort)block.fromMinute);
                    packet.write((ushort)block.toMinute);
                }
            }
            // Side records are written once each, in the order selectProducts stored them; the
            // link section refers to them by this position.
            packet.write((ushort)sides.Count);
            foreach (Product product in sides)
            {
                packet.writeString(product._id ?? "");
                packet.writeString(product.name);
                packet.writeString(product.description ?? "");
                packet.write(product.listPrice);
                packet.write(product.discount);
                packet.write(product.getSalePrice());
                packet.writeString(product._unitId ?? "");
                packet.write(product.hasImage);
                packet.write(product.imageRevision);
                // Unlike product records, side records carry their own orderable quantity from
                // toSideOrderableQty and a per-order maximum from getMaxPerOrder written as a
                // byte.
                packet.write((ushort)ProductService.toSideOrderableQty(ProductService.getRemain(remains, product._id)));
                packet.write((byte)product.getMaxPerOrder());
            }
            // sideLinks holds one entry per selected product, so products.Count is its length;
            // each entry is a byte count of at most 10 followed by ushort indices into the side
            // section.
            packet.write((ushort)products.Count);
            foreach (List<int> links in sideLinks)
            {
                packet.write((byte)links.Count);
                foreach (int link in links)
                {
                    packet.write((ushort)link);
                }
            }

            send(id0, id1, packet.getSpan());
        }

        /// <summary>
        /// 클라이언트 상품 주문 요청을 수신해 주문 서비스에 위임합니다. 처리 중 예외가 나도 응답은 보냅니다.
        /// </summary>
        static async void onReceivedClientProductOrder(string id0, string id1, norveRio.wPacket2 recvPacket)
        {
            // Without a request id no reply could be matched, so the handler returns silently;
            // past this point every path tries to send a reply.
            if (!recvPacket.read(out uint requestId)) return;

            // These defaults mean an exception before the service returns yields DbError with an
            // empty order list and zero wallet amounts.
            ProductOrderResult result = ProductOrderResult.DbError;
            List<ProductOrder> list = new List<ProductOrder>();
            long walletMain = 0;
            long walletBonus = 0;

            try
            {
                // Header: mode byte, order id, session id, pay method byte and a line count byte,
                // so at most 255 lines; any missing field answers InvalidRequest.
                if (!recvPacket.read(out byte mode) ||
                    !recvPacket.readString(out string orderId, uint.MaxValue) ||
                    !recvPacket.readString(out string sessionId, uint.MaxValue) ||
                    !recvPacket.read(out byte methodCode) ||
                    !recvPacket.read(out byte lineCount))
                {
                    result = ProductOrderResult.InvalidRequest;
                }
                else
                {
                    List<ProductOrderService.SeatOrderLine> items = new List<ProductOrderService.SeatOrderLine>(lineCount);
                    bool broken = false;
                    // Each line is a product id and a ushort quantity; a short packet sets broken
                    // and stops reading.
                    for (int i = 0; i < lineCount; i++)
                    {
                        if (!recvPacket.readString(out string productId, uint.MaxValue) ||
                            !recvPacket.read(out ushort quantity))
                        {
                            broken = true;
                            break;
                        }
                        items.Add(new ProductOrderService.SeatOrderLine { productId = productId ?? "", quantity = (int)quantity });
                    }

                    // 세트 구성(사이드)은 패킷 끝에 선택적 꼬리로 덧붙습니다.
                    // 꼬리가 없는 패킷은 모든 라인의 사이드를 0건으로 봅니다.
                    if (!broken && recvPacket.read(out byte sideTailLines))
                    {
                        // The tail must have exactly one entry per line; any other count marks it
                        // broken, and the loop below then does not run.
                        if (sideTailLines != items.Count)
                        {
                            broken = true;
                        }
                        for (int i = 0; !broken && i < sideTailLines; i++)
                        {
                            if (!recvPacket.read(out byte sideCount))
                            {
                                broken = true;
                                break;
                            }
                            for (int s = 0; s < sideCount; s++)
                            {
                                if (!recvPacket.readString(out string sideId, uint.MaxValue) ||
                                    !recvPacket.read(out ushort sideQuantity))
                                {
                                    broken = true;
                                    break;
                                }
                                items[i].sides.Add((sideId ?? "", (int)sideQuantity));
                            }
                        }
                        if (broken)
                        {
                            wLogger.log($"[Order] Received a broken side tail. (seat={getClient(id1)?.number}, lines={items.Count})");
                        }
                    }

                    // Any malformed line or tail rejects the whole order before the service sees
                    // it.
                    if (broken)
                    {
                        result = ProductOrderResult.InvalidRequest;
                    }
                    else
                    {
                        // mode and methodCode are cast straight to their enums; handleAsync
                        // receives the connection's id1 and the parsed lines and supplies the
                        // result, orders and wallet amounts sent back.
                        ProductOrderService.Outcome outcome = await ProductOrderService.handleAsync((ProductOrderMode)mode, id1, orderId, sessionId, (PayMethod)methodCode, items);
                        result = outcome.result;
                        list = outcome.list;
                        walletMain = outcome.walletMain;
                        walletBonus = outcome.walletBonus;
                    }
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Order] Failed to handle a product order request.");
                result = ProductOrderResult.DbError;
            }

            // Sending sits in its own try so a failure while building or sending the reply is
            // logged instead of leaving this async void method.
            try
            {
                sendProductOrderResponse(id0, id1, requestId, result, list, walletMain, walletBonus);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Order] Failed to send the product order response.");
            }
        }

        /// <summary>
        /// 주문 서비스가 만든 주문 목록 전체를 응답에 적어 전송합니다.
        /// </summary>
        static void sendProductOrderResponse(string id0, string id1, uint requestId, ProductOrderResult result, List<ProductOrder> list, long walletMain, long walletBonus)
        {
            using wPacket2 packet = new wPacket2(sign, 1, 31);
            // Header: request id, result byte, then the main and bonus wallet amounts supplied by
            // the order service.
            packet.write(requestId);
            packet.write((byte)result);
            packet.write(walletMain);
            packet.write(walletBonus);
            // Order and line counts are bytes, so at most 255 orders and 255 lines per order are
            // sent; the two tail sections apply the same caps so their entries line up with these.
            packet.write((byte)Math.Min(list.Count, 255));
            foreach (ProductOrder order in list.Take(255))
            {
                packet.writeString(order._id ?? "");
                packet.write((byte)order.state);
                // In this section a ComboGift kind is reported as CounterGift.
                packet.write((byte)((order.getKind() == ProductOrderKind.ComboGift) ? ProductOrderKind.CounterGift : order.getKind()));
                packet.write((byte)order.method);
                packet.write(order.totalAmount);
                // Request time and the state time from getStateAt are sent as epoch milliseconds
                // through Billing.toEpochMs.
                packet.write(Billing.toEpochMs(order.requestedAt));
                packet.write(Billing.toEpochMs(order.getStateAt()));
                packet.write((byte)order.canceledBy);
                packet.write((byte)order.cancelReason);
                packet.write((byte)Math.Min(order.lines.Count, 255));
                foreach (ProductOrderLine line in order.lines.Take(255))
                {
                    packet.writeString(line.name);
                    packet.writeString(line.unitName ?? "");
                    packet.write(line.unitPrice);
                    packet.write((ushort)line.quantity);
                }
            }
            // 주문 종류와 라인별 사이드 표식을 꼬리로 덧붙입니다.
            packet.write((byte)Math.Min(list.Count, 255));
            // This tail writes the kind field directly, without the ComboGift remapping above, one
            // byte per order in the same order.
            foreach (ProductOrder order in list.Take(255))
            {
                packet.write((byte)order.kind);
            }
            // 라인이 어느 세트에 속한 사이드인지(없으면 255)
            packet.write((byte)Math.Min(list.Count, 255));
            foreach (ProductOrder order in list.Take(255))
            {
                packet.write((byte)Math.Min(order.lines.Count, 255));
                foreach (ProductOrderLine line in order.lines.Take(255))
                {
                    // sideOf is written as a byte only when set and between 0 and 254; null or any
                    // other value becomes 255. Example: 3 gives 3, null gives 255, 300 gives 255.
                    packet.write(line.sideOf != null && line.sideOf >= 0 && line.sideOf < 255 ? (byte)line.sideOf : (byte)255);
                }
            }
            send(id0, id1, packet.getSpan());
        }

        /// <summary>
        /// 클라이언트 프로필 요청을 수신해 처리를 위임합니다. 처리 중 예외가 나도 응답은 보내며, 응답 전송 실패는 기록만 합니다.
        /// </summary>
        static async void onReceivedClientProfile(string id0, string id1, norveRio.wPacket2 recvPacket)
        {
            // Same rule as the order handler: no request id, no reply.
            if (!recvPacket.read(out uint requestId)) return;

            // These defaults mean an exception leaves DbError with empty profile strings.
            ClientProfileResult result = ClientProfileResult.DbError;
            string name = "";
            string phone = "";
            string email = "";

            try
            {
                // All ten fields must be read in this order; if any is missing the reply is
                // InvalidInput and handleProfileAsync is not called.
                if (recvPacket.read(out byte mode) &&
                    recvPacket.readString(out string sessionToken, uint.MaxValue) &&
                    recvPacket.readString(out string curPwHash, uint.MaxValue) &&
                    recvPacket.readString(out string curLegacyHash, uint.MaxValue) &&
                    recvPacket.readString(out string reqName, uint.MaxValue) &&
                    recvPacket.readString(out string reqPhone, uint.MaxValue) &&
                    recvPacket.readString(out string reqEmail, uint.MaxValue) &&
                    recvPacket.readString(out string newPwHash, uint.MaxValue) &&
                    recvPacket.read(out bool withUnified) &&
                    recvPacket.readString(out string unifiedPwHash, uint.MaxValue))
                {
                    (result, name, phone, email) = await handleProfileAsync(
                        (ClientProfileMode)mode, sessionToken, curPwHash, curLegacyHash, reqName, reqPhone, reqEmail, newPwHash, withUnified, unifiedPwHash);
                }
                else
                {
                    result = ClientProfileResult.InvalidInput;
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Client] Failed to handle a profile request.");
                result = ClientProfileResult.DbError;
            }

            try
            {
                using wPacket2 packet = new wPacket2(sign, 1, 35);
                packet.write(requestId);
                packet.write((byte)result);
                // Profile strings follow only on Ok; any other result carries just the request id
                // and result byte.
                if ((byte)result == (byte)ClientProfileResult.Ok)
                {
                    packet.writeString(name);
                    packet.writeString(phone);
                    packet.writeString(email);
                }
                send(id0, id1, packet.getSpan());
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Client] Failed to send the profile response.");
            }
        }

        /// <summary>
        /// 클라이언트 자리 프로필(정보 조회/본인 편집)을 처리합니다. 편집은 현재 비밀번호를 검증한 뒤에만 저장하며,
        /// 새 비밀번호는 64자 해시로만 받습니다.
        /// 연동 계정 갱신을 요청하면 연동 계정도 같은 값으로 갱신합니다.
        /// </summary>
        static async Task<(ClientProfileResult result, string name, string phone, string email)> handleProfileAsync(ClientProfileMode mode, string sessionToken, string curPwHash, string curLegacyHash, string name, string phone, string email, string newPwHash, bool withUnified, string unifiedPwHash)
        {
            // Checks run in order: database ready, store permission, session, then account found
            // and not deleted; each failure returns its own result with empty strings.
            if (!Global.isDbReady) return (ClientProfileResult.DbError, "", "", "");

            // 매장 측 ‘본인 정보 수정’ 허용은 조회와 수정 모두에 적용됩니다.
            if (!_store.canEditMemberInfoBySelf) return (ClientProfileResult.Denied, "", "", "");

            // The session token is resolved to an account id; an empty id means the token has no
            // logged-in account.
            string accountId = ClientSession.getAccountId(sessionToken);
            if (string.IsNullOrEmpty(accountId)) return (ClientProfileResult.NotLoggedIn, "", "", "");

            ClientAccount account;
            try
            {
                account = await ClientAccount.getById(accountId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Client] Failed to load an account for a profile request.");
                return (ClientProfileResult.DbError, "", "", "");
            }
            if (account == null || string.IsNullOrEmpty(account._id)) return (ClientProfileResult.AccountNotFound, "", "", "");
            // Any deletedDate after DateTime.MinValue marks the account deleted, which is reported
            // the same as a missing account.
            if (account.deletedDate > DateTime.MinValue) return (ClientProfileResult.AccountNotFound, "", "", "");

            // Get returns the stored name, phone and email without a password check or rate limit;
            // null values become empty strings.
            if (mode == ClientProfileMode.Get)
            {
                return (ClientProfileResult.Ok, account.getName() ?? "", account.getPhone() ?? "", account.getEmail() ?? "");
            }

            // 편집은 계정별로 1초에 한 번만 받습니다.
            if (!wCommon.isTimedout("Profile:" + accountId, 1000)) return (ClientProfileResult.TooFast, "", "", "");

            // 현재 비밀번호 검증
            (bool okSha256, bool okLegacy) = account.matchPassword(curPwHash, curLegacyHash);
            // Edits require the SHA-256 match; okLegacy is only used later to decide whether to
            // upgrade the stored hash.
            if (!okSha256) return (ClientProfileResult.WrongPassword, "", "", "");

            // name, phone and email are passed by ref, so the values saved, sent to the unified
            // account and returned on Ok are those left by validateProfile.
            if (!ClientAccountService.validateProfile(ref name, ref phone, ref email))
            {
                return (ClientProfileResult.InvalidInput, "", "", "");
            }
            // An empty newPwHash keeps the current password; any length other than 64 is rejected.
            if (newPwHash.Length != 0 && newPwHash.Length != 64) return (ClientProfileResult.InvalidInput, "", "", "");

            // 연동 계정이 있으면 그 계정의 비밀번호로 함께 갱신합니다.
            if (withUnified && !string.IsNullOrEmpty(account.unifiedId))
            {
                // This runs only when withUnified is set and the account has a unifiedId;
                // otherwise only the local account is updated. The unified password hash must be
                // exactly 64 characters.
                if (unifiedPwHash.Length != 64) return (ClientProfileResult.InvalidInput, "", "", "");
                // The unified account is updated before the local one, so a unified failure
                // returns before anything local is written.
                UnifiedAccount.Result uRes = await UnifiedAccount.updateAsync(account.unifiedId, unifiedPwHash, name, phone, email, newPwHash);
                if (!uRes.isOk)
                {
                    wLogger.log($"[Client] Failed to update a unified account from a seat. (loginId={account.loginId}, central={uRes.result})");
                    // Unified results map to profile results; any code not listed is reported as
                    // UnifiedUnreachable.
                    return (uRes.result switch
                    {
                        ClientAccountResult.NotFoundOrBadPassword => ClientProfileResult.UnifiedBadPassword,
                        ClientAccountResult.CentralUnreachable => ClientProfileResult.UnifiedUnreachable,
                        ClientAccountResult.InvalidInput => ClientProfileResult.InvalidInput,
                        _ => ClientProfileResult.UnifiedUnreachable,
                    }, "", "", "");
                }
            }

            try
            {
                // updateProfile receives the validated fields and newPwHash, which is empty when
                // the password is kept.
                await ClientAccount.updateProfile(account._id, name, phone, email, newPwHash);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Client] Failed to update a profile from a seat.");
                return (ClientProfileResult.DbError, "", "", "");
            }

            // 레거시 해시로만 검증된 계정은 새 비밀번호를 넣지 않은 편집에서도 SHA-256으로 올립니다.
            if (okLegacy && newPwHash.Length == 0 && curPwHash.Length == 64) _ = upgradeLegacyPasswordAsync(account._id, account.loginId, curLegacyHash, curPwHash);

            // MemberEdit is logged for every successful edit, and MemberPasswordReset as well when
            // a new password was given.
            SystemLog.write(SystemLogAction.MemberEdit, account.loginId, _accountId: account._id);
            if (newPwHash.Length > 0) SystemLog.write(SystemLogAction.MemberPasswordReset, account.loginId, _accountId: account._id);
            wLogger.log($"[Client] Member updated the profile by self. (loginId={account.loginId}, password={newPwHash.Length > 0}, unified={withUnified})");
            // Ok returns the validated values, so the seat shows what was stored rather than what
            // it sent.
            return (ClientProfileResult.Ok, name, phone, email);
        }

        /// <summary>
        /// 화면 잠금 요청을 받아 처리한 뒤 결과를 회신합니다.
        /// 잠금이 성공하면 잠금 시각과 자동 종료 시각을 응답에 실어 돌려줍니다.
        /// </summary>
        static async void onReceivedClientScreenLock(string id0, string id1, norveRio.wPacket2 recvPacket)
        {
            // Each of these four header reads returns with no reply on failure, unlike the order
            // handler, which answers InvalidRequest.
            if (!recvPacket.read(out uint requestId)) return;
            if (!recvPacket.read(out byte modeRaw)) return;
            if (!recvPacket.readString(out string sessionToken, uint.MaxValue)) return;
            if (!recvPacket.readString(out string sessionId, uint.MaxValue)) return;

            ClientScreenLockMode mode = (ClientScreenLockMode)modeRaw;
            int autoEndMinutes = 0;
            long lockMs = 0;
            string pwHash = null;
            string legacyHash = null;
            // Mode decides the extra fields: Lock reads an int autoEndMinutes, UnlockPassword
            // reads a long lockMs and two password hashes, UnlockStaffKey reads only lockMs. Any
            // other mode value is dropped with no reply.
            switch (mode)
            {
                case ClientScreenLockMode.Lock:
                    if (!recvPacket.read(out autoEndMinutes)) return;
                    break;
                case ClientScreenLockMode.UnlockPassword:
                    if (!recvPacket.read(out lockMs)) return;
                    if (!recvPacket.readString(out pwHash, uint.MaxValue)) return;
                    if (!recvPacket.readString(out legacyHash, uint.MaxValue)) return;
                    break;
                case ClientScreenLockMode.UnlockStaffKey:
                    if (!recvPacket.read(out lockMs)) return;
                    break;
                default:
                    return;
            }

            // If lockAsync throws, the reply is DbError with no session; null hashes from modes
            // that do not read them are passed as empty strings.
            ClientScreenLockResult result = ClientScreenLockResult.DbError;
            Session session = null;
            try
            {
                (result, session) = await lockAsync(id1, sessionId, sessionToken, mode, autoEndMinutes, pwHash ?? "", legacyHash ?? "", lockMs);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[ScreenLock] Failed to handle a screen lock request. (mode={mode})");
                result = ClientScreenLockResult.DbError;
            }

            try
            {
                using wPacket2 packet = new wPacket2(sign, 1, 53);
                packet.write(requestId);
                packet.write((byte)result);
                // Lock and auto-end times are appended only for a successful Lock with a session,
                // with unset times sent as 0; unlock replies carry only the request id and result.
                if (mode == ClientScreenLockMode.Lock && (byte)result == (byte)ClientScreenLockResult.Ok && session != null)
                {
                    packet.write(session.screenLockUtc.HasValue ? Billing.toEpochMs(session.screenLockUtc.Value) : 0L);
                    packet.write(session.autoEndUtc.HasValue ? Billing.toEpochMs(session.autoEndUtc.Value) : 0L);
                }
                send(id0, id1, packet.getSpan());
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[ScreenLock] Failed to send the screen lock response.");
            }
        }

        /// <summary>
        /// 화면 잠금 요청에 쓸 세션 회원 계정을 불러옵니다.
        /// </summary>
        static async Task<(ClientAccount account, ClientScreenLockResult result)> loadScreenLockAccountAsync(Session session)
        {
            // session must not be null. A session with no account id is answered NotYourSession.
            if (string.IsNullOrEmpty(session._accountId)) return (null, ClientScreenLockResult.NotYourSession);

            ClientAccount account;
            try
            {
                account = await ClientAccount.getById(session._accountId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[ScreenLock] Failed to load an account for a screen lock request.");
                return (null, ClientScreenLockResult.DbError);
            }
            // A missing, id-less or deleted account gives NoSession, while an exception during
            // loading gives DbError.
            if (account == null || string.IsNullOrEmpty(account._id) || account.deletedDate > DateTime.MinValue) return (null, ClientScreenLockResult.NoSession);

            return (account, ClientScreenLockResult.Ok);
        }

        /// <summary>
        /// 세션 종료 요청을 처리합니다.
        /// </summary>
        static async void onReceivedClientSessionEnd(string id0, string id1, norveRio.wPacket2 recvPacket)
        {
            // Any missing header field ends the handler with no reply.
            if (!recvPacket.read(out uint requestId)) return;
            if (!recvPacket.readString(out string sessionToken, uint.MaxValue)) return;
            if (!recvPacket.readString(out string sessionId, uint.MaxValue)) return;

            (SessionEndResult result, Session session) = await endSessionAsync(id1, sessionToken, sessionId);

            using wPacket2 packet = new wPacket2(sign, 1, 17);
            packet.write(requestId);
            packet.write((byte)result);
            // Final amount, billed minutes and wallet balances follow only on Ok with a session;
            // other results send just the request id and result.
            if ((byte)result == (byte)SessionEndResult.Ok && session != null)
            {
                packet.write(session.finalAmount);
                packet.write(session.billedMinutes);
                // 회원 지갑 잔액 — 직원 세션에는 지갑이 없어 0을 응답합니다.
                long walletMain;
                long walletBonus;
                if (session.isStaff())
                {
                    walletMain = 0;
                    walletBonus = 0;
                }
                else
                {
                    (walletMain, walletBonus) = await getBalanceAsync(session._accountId);
                }
                packet.write(walletMain);
                packet.write(walletBonus);
            }
            send(id0, id1, packet.getSpan());
        }
    }
}
