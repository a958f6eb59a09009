/*
 * Declares the native library entry points for the peer network, Wake-on-LAN, the HTTP share and
 * token-tracked sends, and implements the handlers for several seat requests: charge requests,
 * login id checks, combo lists, hardware reports and the heartbeat. The request handlers read
 * their fields in a fixed order from a wPacket2, stop without replying when the leading request id
 * is missing, work out a result enum and answer with a packet that echoes that request id through
 * send. The heartbeat handler updates the seat's shared ClientLive record and reconciles its
 * cached session through SessionService. It can then flag a boot update and answers through
 * sendClientLiveResponse. State shared across calls lives in _clientMap, the ClientLive records
 * and the static fields at the top.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

using Lanrenor;
using norveRio;

namespace BelvoVex;

public static partial class Prirafen
{
  /// <summary>
  /// Used in three places: the per-seat hardware report throttle, how long a seat may go without
  /// holding a charge-waiting session, and the log throttles in the heartbeat.
  /// </summary>
  private const int _hardwareSeatCooldownMs = 10000;
  /// <summary>
  /// A session must have been on its seat this long, measured from seatSinceTimer, before a
  /// heartbeat without a session can mark it pending or withhold it.
  /// </summary>
  private const int _seatSettleMs = 5000;
  /// <summary>
  /// A seat whose reported uptime is at most 600 seconds counts as just booted for
  /// pushUpdateOnBoot.
  /// </summary>
  private const long _bootUpdateWindowSec = 600;
  /// <summary>
  /// Two boot times estimated from different heartbeats that differ by less than 60,000 ms are
  /// treated as the same boot.
  /// </summary>
  private const long _bootSameToleranceMs = 1000 * 60;
  private const int _passwordSetSeatCooldownMs = 3000;
  private const int _passwordSetCooldownMs = 1000;
  private static long _productImageBytes = 0;
  private const long _productImageBudget = 16777216;
  private const int _maxProductImageBytes = 2097152;
  private const int _productVSizeOverhead = 4;
  private const int _productFixedBytes = 90;
  private const int _productCategoryBytes = 28;
  private const int _sideFixedBytes = 100;
  private const int _profileCooldownMs = 1000;
  private const int _screenLockCooldownMs = 1000;
  private const int _screenUnlockKeyCooldownMs = 3000;
  private const int _unlockOpenSeatCooldownMs = 3000;
  private const int _counterLogRejectLogMs = 60000;
  private const int _counterLogGateMs = 5000;
  private static int _counterLogRejects = 0;
  private const int _counterUpdateRejectLogMs = 60000;
  private static int _counterUpdateRejects = 0;
  private static bool _started = false;
  private const int _remoteSupportRejectLogMs = 60000;
  private static int _remoteSupportRejects = 0;
  private const int _relayRejectLogMs = 60000;
  private static int _relayRejects = 0;

  // Out-queue slot caps by NIC speed tier.
  private const int _slotsGigabit = 32;
  private const int _slotsFast    = 16;
  private const int _slotsSlow    = 8;
  private const long _gigabitBps = 1000 * 1000 * 1000;
  private const long _fastBps    = 100  * 1000 * 1000;
  private const int _productSlotNumerator = 3;
  private const int _productSlotDenominator = 4;
  private const int _inFlightTimeoutMs = 30000;
  private const int _maxWallpaperBytes = 2 * 1024 * 1024; // cap a shared wallpaper's bytes
  /// <summary>
  /// 1 &lt;&lt; 18 is 262,144 bytes. It is the cap passed to inflateGZipCapped for a compressed
  /// heartbeat.
  /// </summary>
  private const int _maxLivePayloadBytes = 1 << 18; // cap an inflated heartbeat payload
  private static int _nextToken = 0;

  /// <summary>
  /// The LPStr strings are marshalled as null-terminated ANSI char pointers.
  /// </summary>
  [DllImport("LanrenorPrirafenLib")]
  private static extern void start([MarshalAs(UnmanagedType.LPStr)] string id0, [MarshalAs(UnmanagedType.LPStr)] string id1, [MarshalAs(UnmanagedType.LPStr)] string domains, ushort port, bool isRouter, bool connectToMain, [MarshalAs(UnmanagedType.LPStr)] string bindIps);
  [DllImport("LanrenorPrirafenLib")]
  private static extern void stop();

  [DllImport("LanrenorPrirafenLib")]
  private static extern void sendData([MarshalAs(UnmanagedType.LPStr)] string id0, [MarshalAs(UnmanagedType.LPStr)] string id1, IntPtr buffer, int bufferSize, bool direct, bool forEach);

  /// <summary>
  /// The native side stores the callback, so the managed delegate passed here must stay referenced
  /// for as long as it can be called.
  /// </summary>
  [DllImport("LanrenorPrirafenLib")]
  private static extern void setOnReceivedData(OnReceivedData onReceivedData);

  /// <summary>
  /// Bound to the native export sendWol under another managed name. The MAC goes across as a
  /// pointer to the byte array.
  /// </summary>
  [DllImport("LanrenorPrirafenLib", EntryPoint = "sendWol")]
  private static extern void sendWolNative(byte[] mac);

  [DllImport("LanrenorPrirafenLib")]
  private static extern void setClientId1Map([MarshalAs(UnmanagedType.LPStr)] string pairsHex);

  /// <summary>
  /// CharSet.Unicode and LPWStr pass these strings as UTF-16 wide-character pointers.
  /// </summary>
  [DllImport("LanrenorPrirafenLib", CharSet = CharSet.Unicode)]
  private static extern void startHttpShare(ushort port, [MarshalAs(UnmanagedType.LPWStr)] string directory, [MarshalAs(UnmanagedType.LPWStr)] string pipeName, [MarshalAs(UnmanagedType.LPWStr)] string killName, [MarshalAs(UnmanagedType.LPWStr)] string exeName, bool shareWallpaper);

  [DllImport("LanrenorPrirafenLib")]
  private static extern void stopHttpShare();

  [DllImport("LanrenorPrirafenLib", CharSet = CharSet.Unicode)]
  private static extern void setOnHttpShareLog(OnHttpShareLog onLog);

  /// <summary>
  /// I1 marshals the return as a one-byte bool. Without it the marshaller would read a four-byte
  /// Win32 BOOL.
  /// </summary>
  [DllImport("LanrenorPrirafenLib")]
  [return: MarshalAs(UnmanagedType.I1)]
  private static extern bool sendDataWithToken([MarshalAs(UnmanagedType.LPStr)] string id0, [MarshalAs(UnmanagedType.LPStr)] string id1, IntPtr buffer, int bufferSize, bool direct, bool forEach, uint token);

  [DllImport("LanrenorPrirafenLib")]
  private static extern void setOnSent(OnSent onSent);

  // Seat asks for a charge; the service decides, and the seat gets the result with its charge requests.
  private static async void onReceivedClientChargeRequest(string id0, string id1, wPacket2 recvPacket)
  {
    // A reply is matched to its request by this id, so nothing is sent when it cannot be read.
    if (!recvPacket.read(out uint requestId)) return;

    // Starts as DbError so that an exception thrown before a result is set is reported as a
    // database error.
    ChargeRequestResult result = ChargeRequestResult.DbError;
    // An empty list makes the reply carry zero entries when the request is invalid or handling
    // fails.
    var list = new System.Collections.Generic.List<Models.ChargeRequest>();
    try
    {
      // The fields must arrive in exactly this order. If any read fails, the result is
      // InvalidRequest and the service is not called.
      if (!(recvPacket.read(out byte mode)
        && recvPacket.read(out byte kind)
        && recvPacket.readString(out string amountText, uint.MaxValue)
        && recvPacket.readString(out string comboId, uint.MaxValue)
        && recvPacket.read(out long quantity)
        && recvPacket.read(out byte method)
        && recvPacket.readString(out string memo, uint.MaxValue)))
        result = ChargeRequestResult.InvalidRequest;
      else
      {
        // The raw bytes are cast to the mode, kind and method enums as sent. The seat is
        // identified by id1.
        Utils.ChargeRequestService.Outcome outcome = await Utils.ChargeRequestService.handleAsync(
          (ChargeRequestMode)mode, (ChargeRequestKind)kind, id1, amountText, comboId, quantity, (PayMethod)method, memo);
        result = outcome.result;
        list = outcome.list;
      }
    }
    catch (Exception ex)
    {
      wLogger.log(ex, "[Charge] Failed to handle a charge request.");
      result = ChargeRequestResult.DbError;
    }

    try
    {
      // The reply echoes the request id, then the result byte, a count byte and one record per
      // charge request.
      using var packet = new wPacket2(sign, 1, 19);
      packet.write(requestId);
      packet.write((byte)result);
      packet.write((byte)list.Count);
      foreach (Models.ChargeRequest req in list)
      {
        packet.writeString(req._id ?? "");
        packet.write((byte)req.getKind());
        packet.write(req.amount);
        packet.write(req.chargedAmount);
        packet.write((byte)req.method);
        packet.write((byte)req.state);
        // Times go out as epoch milliseconds. An unresolved request writes 0 as its resolved time.
        packet.write(Lanrenor.Billing.toEpochMs(req.requestedAt));
        packet.write(req.resolvedAt.HasValue ? Lanrenor.Billing.toEpochMs(req.resolvedAt.Value) : 0L);
        packet.writeString(req.comboName ?? "");
      }
      // The catch around building and sending keeps exceptions inside this async void method.
      // Otherwise they would be rethrown on the synchronization context.
      send(id0, id1, packet.getSpan());
    }
    catch (Exception ex) { wLogger.log(ex, "[Charge] Failed to send the charge request response."); }
  }

  // Seat asks whether a login id is free, so the user UI checks before charging.
  private static async void onReceivedClientCheckId(string id0, string id1, wPacket2 recvPacket)
  {
    // Both the request id and the login id are required. If either is missing, no reply is sent.
    if (!recvPacket.read(out uint requestId)) return;
    if (!recvPacket.readString(out string loginId, uint.MaxValue)) return;

    ClientAccountResult result = await Utils.ClientAccountService.checkLoginIdAsync(loginId);

    // The reply carries only the request id and the result byte.
    using var packet = new wPacket2(sign, 1, 7);
    packet.write(requestId);
    packet.write((byte)result);
    send(id0, id1, packet.getSpan());
  }

  // Seat asks for the combos it can sell and the signed-in account's wallet and tickets, so the user UI can list them.
  private static async void onReceivedClientComboList(string id0, string id1, wPacket2 recvPacket)
  {
    if (!recvPacket.read(out uint requestId)) return;
    // The session is optional on the wire. When it is absent, userId is null and the result
    // becomes Forbidden.
    bool hasSession = recvPacket.readString(out string sessionEnc, uint.MaxValue);

    ClientComboListResult result = ClientComboListResult.DbError;
    Utils.ComboService.SeatComboList list = null;
    try
    {
      // The account is taken from the encoded session and not from the seat, so a seat without a
      // signed-in account is refused.
      string userId = hasSession ? Utils.ClientSession.getAccountId(sessionEnc) : null;
      if (string.IsNullOrEmpty(userId))
        result = ClientComboListResult.Forbidden;
      else
      {
        // Needs a seat with a stored _id, because the combo list is looked up per seat record.
        Models.ClientLocal client = getClient(id1);
        if (client == null || string.IsNullOrEmpty(client._id))
          result = ClientComboListResult.SeatNotFound;
        else
        {
          list = await Utils.ComboService.getSeatListAsync(client._id, userId);
          // A null list from the service is reported as DbError.
          result = list == null ? ClientComboListResult.DbError : ClientComboListResult.Ok;
        }
      }
    }
    catch (Exception ex)
    {
      wLogger.log(ex, "[Combo] Failed to handle a combo list request.");
      result = ClientComboListResult.DbError;
      list = null;
    }

    try
    {
      using var packet = new wPacket2(sign, 1, 21);
      packet.write(requestId);
      packet.write((byte)result);
      // Without a list, both wallet values go out as 0 so the reply keeps its fixed layout.
      packet.write(list != null ? list.walletMain : 0L);
      packet.write(list != null ? list.walletBonus : 0L);
      var combos = list?.combos ?? new System.Collections.Generic.List<Models.Combo>();
      // The count is clamped so it fits the byte and matches the Take(255) below. For 300 combos,
      // 255 is written and 255 records follow.
      packet.write((byte)System.Math.Min(combos.Count, 255));
      foreach (Models.Combo c in System.Linq.Enumerable.Take(combos, 255))
      {
        packet.writeString(c._id ?? "");
        packet.writeString(c.name);
        packet.write(c.price);
        packet.write((byte)c.type);
        packet.write(c.durationMinutes);
        packet.write(c.fromMinute);
        packet.write(c.toMinute);
        packet.write(c.validDays);
      }
      // Tickets use the same 255 clamp as combos.
      var tickets = list?.tickets ?? new System.Collections.Generic.List<Models.ComboTicket>();
      packet.write((byte)System.Math.Min(tickets.Count, 255));
      foreach (Models.ComboTicket t in System.Linq.Enumerable.Take(tickets, 255))
      {
        packet.writeString(t._comboId ?? "");
        packet.writeString(t.comboName ?? "");
        packet.write((byte)t.type);
        packet.write(t.fromMinute);
        packet.write(t.toMinute);
        packet.write(t.durationMinutes);
        packet.write(t.remainMinutes);
        // The usable-until time goes out as epoch milliseconds.
        packet.write(Lanrenor.Billing.toEpochMs(t.getUsableUntilUtc()));
      }
      // The bundle section comes after the tickets, so the reader has to parse combos, tickets and
      // then bundles in this order.
      writeBundleTail(packet, list, combos);
      send(id0, id1, packet.getSpan());
    }
    catch (Exception ex) { wLogger.log(ex, "[Combo] Failed to send the combo list response."); }
  }

  // Appends the combos that include products, up to 20 products each; product and unit names
  // resolve from the list's products and units.
  private static void writeBundleTail(wPacket2 packet, Utils.ComboService.SeatComboList list, System.Collections.Generic.List<Models.Combo> combos)
  {
    // Only the first 255 combos are considered, the same ones already listed, so every bundle id
    // refers to a combo in the reply. The count also stays within a byte.
    var withProducts = System.Linq.Enumerable.ToList(
      System.Linq.Enumerable.Where(System.Linq.Enumerable.Take(combos, 255),
        i => i.products.Count > 0));
    packet.write((byte)withProducts.Count);
    foreach (Models.Combo combo in withProducts)
    {
      packet.writeString(combo._id ?? "");
      // Entries with a quantity of zero or less are dropped, and at most 20 are kept per combo.
      var comboProducts = System.Linq.Enumerable.ToList(
        System.Linq.Enumerable.Take(
          System.Linq.Enumerable.Where(combo.products, i => i.quantity > 0), 20));
      packet.write((byte)comboProducts.Count);
      foreach (Models.ComboProduct p in comboProducts)
      {
        Models.Product product = null;
        // With no list or no product id, product stays null and the entry's own name is used
        // below.
        if (list != null && !string.IsNullOrEmpty(p._productId))
          list.products.TryGetValue(p._productId, out product);
        string unitName = "";
        // The unit is looked up only when the product was found. A found product implies list is
        // non-null here.
        if (product != null && !string.IsNullOrEmpty(product._unitId)
          && list.unitNames.TryGetValue(product._unitId, out string unit))
          unitName = unit;
        packet.writeString(p._productId ?? "");
        packet.writeString(product?.name ?? p.name);
        packet.writeString(unitName);
        // The quantity is capped for display, so 150 goes out as 99.
        packet.write((ushort)System.Math.Min(p.quantity, 99));
        // An unknown product is sent as having no image, with revision 0.
        packet.write(product != null && product.hasImage);
        packet.write(product?.imageRevision ?? 0);
      }
    }
  }

  // Seat reports its hardware as JSON, optionally gzipped. The report is cooldown-gated per seat.
  private static async void onReceivedClientHardware(string id0, string id1, wPacket2 recvPacket)
  {
    // No request id, no reply.
    if (!recvPacket.read(out uint requestId)) return;

    ClientHardwareResult result = ClientHardwareResult.DbError;
    try
    {
      string json = null;
      // A missing flag, missing bytes or a null array leave json null, which is answered as
      // Invalid.
      if (recvPacket.read(out bool isCompressed) && recvPacket.readBytes(out byte[] bytes, uint.MaxValue) && bytes != null)
        json = decodeHardwareJson(isCompressed, bytes);

      result = json == null ? ClientHardwareResult.Invalid : await handleHardwareAsync(id1, json);
    }
    catch (Exception ex)
    {
      wLogger.log(ex, "[Hardware] Failed to handle a seat hardware report.");
      result = ClientHardwareResult.DbError;
    }

    try
    {
      using var packet = new wPacket2(sign, 1, 49);
      packet.write(requestId);
      packet.write((byte)result);
      send(id0, id1, packet.getSpan());
    }
    catch (Exception ex) { wLogger.log(ex, "[Hardware] Failed to send the hardware report response."); }
  }

  // Resolves a hardware payload to its JSON text — null when invalid. A gzip that will not open,
  // or one that inflates past the cap, is a corrupt report.
  private static string decodeHardwareJson(bool isCompressed, byte[] bytes)
  {
    // 262,144 bytes is the cap both on the inflated size and on an uncompressed payload.
    const int maxHardwareJsonBytes = 1 << 18;
    if (isCompressed)
    {
      try
      {
        using var gzip = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(bytes), System.IO.Compression.CompressionMode.Decompress);
        using var inflated = new System.IO.MemoryStream();
        var buffer = new byte[16384];
        int got;
        // The check runs before each write, so the buffer never grows past the cap. The method
        // returns null rather than keeping a truncated document.
        while ((got = gzip.Read(buffer, 0, buffer.Length)) > 0)
        {
          if (inflated.Length + got > maxHardwareJsonBytes)
            return null;
          inflated.Write(buffer, 0, got);
        }
        bytes = inflated.ToArray();
      }
      catch (System.IO.InvalidDataException) // not a valid gzip stream
      {
        return null;
      }
    }
    // This check also covers an uncompressed payload. After inflation it rejects an empty result.
    if (bytes.Length == 0 || bytes.Length > maxHardwareJsonBytes)
      return null;

    string json = Encoding.UTF8.GetString(bytes);
    // Reject text that is not a hardware document.
    if (!wJson.deserialize<ClientHardwareInfo>(out _, json))
      return null;
    return json;
  }

  // Inflates a gzip payload — null when it will not open or inflates past maxBytes.
  private static byte[] inflateGZipCapped(byte[] bytes, int maxBytes)
  {
    try
    {
      using var gzip = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(bytes), System.IO.Compression.CompressionMode.Decompress);
      using var inflated = new System.IO.MemoryStream();
      var buffer = new byte[16384];
      int got;
      // The same capped loop as in decodeHardwareJson: it returns null as soon as the next chunk
      // would pass maxBytes, never a partial result.
      while ((got = gzip.Read(buffer, 0, buffer.Length)) > 0)
      {
        if (inflated.Length + got > maxBytes)
          return null;
        inflated.Write(buffer, 0, got);
      }
      return inflated.ToArray();
    }
    catch (System.IO.InvalidDataException) // not a valid gzip stream
    {
      return null;
    }
  }

  // Records a hardware report for a registered seat.
  private static async Task<ClientHardwareResult> handleHardwareAsync(string id1, string json)
  {
    // Keyed by the seat id as received, so reports from one seat within 10,000 ms of each other
    // come back as Throttled.
    if (!wCommon.isTimedout("Hardware:" + id1, _hardwareSeatCooldownMs))
      return ClientHardwareResult.Throttled;

    // _clientMap is keyed by the upper-cased id, so the lookup upper-cases id1 first.
    string clientId = id1.ToUpperInvariant();
    if (!_clientMap.TryGetValue(clientId, out Models.ClientLocal client) || string.IsNullOrEmpty(client._id))
      return ClientHardwareResult.SeatNotFound;
    // Database readiness is checked only after the seat is found, so an unknown seat gets
    // SeatNotFound even while the database is down.
    if (!Global.isDbReady)
      return ClientHardwareResult.DbError;

    // The service reports whether the hardware differs from what was stored. That result is only
    // logged.
    bool changed = await Utils.HardwareChangeService.recordAsync(client, json);
    wLogger.log($"[Hardware] Saved a seat hardware report. " +
      $"(id={clientId}, ip={ipLongToString(client.ip)}, changed={changed}, bytes={json.Length})");
    return ClientHardwareResult.Ok;
  }

  // Seat heartbeat — restamps the seat's lastLiveTime, reconciles its session and answers.
  private static void onReceivedClientLiveRequest(string id0, string id1, wPacket2 recvPacket)
  {
    // The payload may be gzipped.
    if (!recvPacket.read(out bool isCompressed))
      return;
    // A heartbeat that cannot be read gets no reply at all.
    if (!recvPacket.readBytes(out byte[] payload, uint.MaxValue) || payload == null)
      return;
    if (isCompressed)
    {
      // A gzip that fails to open or inflates past 262,144 bytes drops the heartbeat.
      payload = inflateGZipCapped(payload, _maxLivePayloadBytes);
      if (payload == null)
        return;
    }

    // The required fields are read in this order. If any one is missing, the heartbeat is ignored.
    using var reader = new wMemoryStream(payload);
    if (!reader.readString(out string version))
      return;
    if (!reader.readString(out string osVersion))
      return;
    if (!reader.readString(out string machineName))
      return;
    if (!reader.readString(out string mac))
      return;
    if (!reader.read(out long elapsedSec))
      return;
    if (!reader.read(out long heartbeatSeq))
      return;
    if (!reader.readString(out string sessionId))
      return;
    // A null session id is treated as empty, which means the seat holds no session.
    if (sessionId == null) sessionId = "";
    bool hasSession = sessionId.Length > 0;
    if (!reader.readString(out string reportedSessionId))
      return;
    if (!reader.read(out long reportedEndMs))
      return;

    // Optional trailing fields.
    string foregroundName = null;
    string foregroundTitle = null;
    // The foreground title is read only after the foreground name, so the title depends on the
    // name being present.
    if (reader.readString(out foregroundName))
      reader.readString(out foregroundTitle);
    reader.readString(out string integrityError);
    reader.readString(out string hardwareLiveJson);
    // Seats that send no feature flags get 0.
    if (!reader.read(out int features)) features = 0;

    string clientId = id1.ToUpperInvariant();
    // An unregistered seat gets no reply, and its id is logged at most once per minute.
    if (!_clientMap.TryGetValue(clientId, out Models.ClientLocal client))
    {
      if (wCommon.isTimedout("UnknownClient:" + clientId, 60000))
        wLogger.log("[Live] Ignored an unregistered client. (id=" + clientId + ")");
      return;
    }
    Models.ClientLive liveTimer = Models.ClientLive.get(clientId);
    // lastLiveTime is still 0 only if no heartbeat has stamped this ClientLive record yet.
    bool firstContact = liveTimer.lastLiveTime == 0;
    if (firstContact)
      wLogger.log($"[Live] Client connected. (id={clientId}, ip={ipLongToString(client.ip)}, " +
        $"version={version}, name={machineName})");
    liveTimer.version = version ?? "";
    liveTimer.osVersion = osVersion ?? "";
    liveTimer.machineName = machineName ?? "";
    liveTimer.mac = mac ?? "";
    liveTimer.elapsedSec = elapsedSec;
    liveTimer.foregroundName = foregroundName ?? "";
    liveTimer.foregroundTitle = foregroundTitle ?? "";
    liveTimer.features = features;

    // Only a change of the reported integrity state is logged and recorded.
    string integrityFiles = integrityError ?? "";
    // Empty means no reported corruption. Going back to empty updates the record without logging
    // or a system log entry.
    if (!string.Equals(integrityFiles, liveTimer.integrityError, System.StringComparison.Ordinal))
    {
      liveTimer.integrityError = integrityFiles;
      if (integrityFiles.Length > 0)
      {
        wLogger.log($"[Integrity] A seat reports corrupt binaries. " +
          $"(seat={client.number}, ip={ipLongToString(client.ip)}, version={version}, files={integrityFiles})");
        Models.SystemLog.write(Models.SystemLogAction.SeatIntegrityError,
          Models.Session.buildSeatLabel(client.number, client.name),
          new System.Collections.Generic.Dictionary<string, string> { ["files"] = integrityFiles });
      }
    }
    // Stamped before the hardware check, so the wanted-until window is compared with this
    // heartbeat's time.
    liveTimer.lastLiveTime = wCommon.getTimerMsLong();
    // Live hardware data is taken only while it is wanted.
    if (!string.IsNullOrEmpty(hardwareLiveJson)
      && hardwareLiveJson.Length <= 65536
      && liveTimer.lastLiveTime < liveTimer.hardwareLiveWantedUntil
      && wJson.deserialize<Lanrenor.ClientHardwareLive>(out Lanrenor.ClientHardwareLive hwLive, hardwareLiveJson))
    {
      liveTimer.hardwareLive = hwLive;
      liveTimer.hardwareLiveTime = liveTimer.lastLiveTime;
    }

    liveTimer.lastLiveUtc = System.DateTime.UtcNow;
    if (hasSession) liveTimer.lastSessionUtc = liveTimer.lastLiveUtc;
    // notHoldingSinceTimer marks the first heartbeat without a session and resets to 0 when a
    // session is held again. The charge-wait abandonment check below measures from it.
    if (hasSession)
    {
      liveTimer.heldSessionId = sessionId;
      liveTimer.notHoldingSinceTimer = 0;
    }
    else if (liveTimer.notHoldingSinceTimer == 0)
      liveTimer.notHoldingSinceTimer = liveTimer.lastLiveTime;
    // Only a changed MAC is stored and synced.
    bool macArrived = !string.IsNullOrEmpty(mac) && !string.Equals(client.mac, mac, System.StringComparison.OrdinalIgnoreCase);
    if (macArrived)
    {
      client.mac = mac;
      Utils.ClientMacSync.report(client._id, mac);
    }
    // A reported MAC that another stored entry still holds is released from that entry.
    if ((firstContact || macArrived) && !string.IsNullOrEmpty(mac))
      releaseMacFromOtherSeats(client, mac);

    Models.Session liveSession = Utils.SessionCache.getByClientId(clientId);
    Models.SeatReservation liveReservation = client.reservation;
    // Only an expired reservation is passed on for release.
    if (liveReservation != null && System.DateTime.UtcNow >= liveReservation.untilUtc)
      Utils.SeatReserve.releaseIfExpiredAsync(client, System.DateTime.UtcNow);

    // A session waiting for this seat: it either arrived here or the seat holds another session.
    if (liveSession != null && liveSession.awaitingSeat && hasSession)
    {
      if (sessionId == liveSession._id)
        Utils.SessionService.markSeatArrivedAsync(liveSession);
      else
        Utils.SessionService.reportSeatSwitchedAsync(client, liveSession, sessionId);
    }

    // The seat reports it closed this session while offline.
    if (liveSession != null && !string.IsNullOrEmpty(reportedSessionId) && reportedSessionId == liveSession._id)
      Utils.SessionService.closeOfflineEndAsync(liveSession, liveTimer, reportedEndMs);
    else
    {
      // The session's auto-end time has passed.
      if (liveSession != null && liveSession.autoEndUtc is System.DateTime autoEnd && System.DateTime.UtcNow >= autoEnd)
        Utils.SessionService.endAtAutoEndIfPassedAsync(liveSession, System.DateTime.UtcNow);
      else if (liveSession != null && !hasSession && liveSession.getState() == Lanrenor.SessionState.Active
        && !liveSession.awaitingSeat && wCommon.getTimerMsLong() - liveSession.seatSinceTimer >= _seatSettleMs)
        Utils.SessionService.markPendingAsync(liveSession, Lanrenor.PendingReason.Disconnected,
          Utils.SessionService.getLastSessionUtc(liveSession, liveTimer), 0);
      // A seat that comes back during a Disconnected hold resumes the session.
      else if (liveSession != null && hasSession && liveSession.getState() == Lanrenor.SessionState.PendingClose
        && liveSession.getPendingReason() == Lanrenor.PendingReason.Disconnected)
        Utils.SessionService.tryResumeAsync(liveSession, System.DateTime.UtcNow);
      else if (liveSession != null && hasSession && sessionId == liveSession._id
        && liveSession.getState() == Lanrenor.SessionState.Active && !liveSession.isStaff()
        && Lanrenor.Billing.nowMs() >= liveSession.getExhaustMs())
        Utils.SessionService.beginChargeWaitAsync(liveSession, liveTimer);
      // The charge wait's deadline has passed.
      else if (liveSession != null && liveSession.isChargeWaiting() && System.DateTime.UtcNow >= liveSession.getPendingDeadline())
        Utils.SessionService.expireChargeWaitAsync(liveSession, liveTimer);
      // The seat has not held the charge-waiting session for a while.
      else if (liveSession != null && !hasSession && liveSession.isChargeWaiting()
        && liveTimer.notHoldingSinceTimer != 0 && liveTimer.lastLiveTime - liveTimer.notHoldingSinceTimer >= _hardwareSeatCooldownMs)
      {
        if (wCommon.isTimedout("ChargeWaitAbandoned:" + liveSession._id, _hardwareSeatCooldownMs))
          wLogger.log($"[Session] A seat dropped a charge-waiting session. Closing it. " +
            $"(seat={liveSession.getSeatLabel()}, loginId={liveSession.loginId}, version={liveTimer.version})");
        Utils.SessionService.expireChargeWaitAsync(liveSession, liveTimer, true);
      }
      // A stopped hold whose deadline has passed.
      else if (liveSession != null && liveSession.getState() == Lanrenor.SessionState.PendingClose
        && liveSession.isClockStopped()
        && !liveSession.isChargeWaiting()
        && System.DateTime.UtcNow >= liveSession.getPendingDeadline())
        Utils.SessionService.resumeExpiredHeldAsync(liveSession);
      else if (liveSession != null && hasSession && sessionId == liveSession._id
        && liveSession.isPaused()
        && System.DateTime.UtcNow - liveSession.pendingSinceUtc >= _pauseHeldGrace)
      {
        if (wCommon.isTimedout("PauseHeld:" + liveSession._id, _hardwareSeatCooldownMs))
          wLogger.log($"[Session] A seat kept the use screen during a pause. Releasing it. " +
            $"(seat={liveSession.getSeatLabel()}, loginId={liveSession.loginId}, version={liveTimer.version})");
        Utils.SessionService.releasePauseAsync(liveSession, System.DateTime.UtcNow);
      }
    }

    // The seat holds a session id that is not the server's current one for this seat, or the
    // server has none, so the use is reported as after close.
    if (hasSession && liveSession?._id != sessionId)
      Utils.SessionService.reportUsedAfterCloseAsync(client, sessionId, System.DateTime.UtcNow);
    else if (!string.IsNullOrEmpty(reportedSessionId) && liveSession?._id != reportedSessionId)
    {
      System.DateTime when = Lanrenor.Billing.fromEpochMs(reportedEndMs);
      // The reported end time is clamped to now, so a future timestamp is never recorded.
      Utils.SessionService.reportUsedAfterCloseAsync(client, reportedSessionId,
        when < System.DateTime.UtcNow ? when : System.DateTime.UtcNow);
    }

    // A session past its resume chance is not handed back to a seat that does not hold it.
    Models.Session handback = liveSession;
    // The session is withheld only after it has settled for 5,000 ms, when the seat does not hold
    // it and the service says it is past resume.
    if (liveSession != null && !hasSession
      && wCommon.getTimerMsLong() - liveSession.seatSinceTimer >= _seatSettleMs
      && Utils.SessionService.isPastResume(liveSession, liveTimer, System.DateTime.UtcNow))
    {
      handback = null;
      if (wCommon.isTimedout("SessionWithheld:" + liveSession._id, 60000))
        wLogger.log($"[Session] Did not hand a session past its grace to a seat. " +
          $"(seat={liveSession.getSeatLabel()}, loginId={liveSession.loginId})");
    }

    // The possibly withheld session goes to both the boot update check and the live response.
    pushUpdateOnBoot(clientId, client, liveTimer, elapsedSec, handback);
    sendClientLiveResponse(id0, id1, client, liveTimer, heartbeatSeq, handback);
  }

  // A seat that booted within the update window gets one update push per boot; a seat with a
  // session is skipped for that boot.
  private static void pushUpdateOnBoot(string clientId, Models.ClientLocal client, Models.ClientLive live, long elapsedSec, Models.Session session)
  {
    // Negative uptimes and uptimes over 600 seconds do not count as a fresh boot.
    if (elapsedSec < 0 || elapsedSec > _bootUpdateWindowSec)
      return;

    // Estimates the boot time on the server timer. With lastLiveTime 900,000 and 120 s of uptime,
    // bootMs is 780,000. A heartbeat 30 s later estimates about 780,000 again, which is within
    // 60,000 ms, so it is skipped.
    long bootMs = live.lastLiveTime - elapsedSec * 1000;
    if (live.bootUpdateTimer != 0 && System.Math.Abs(bootMs - live.bootUpdateTimer) < _bootSameToleranceMs)
      return;
    // Stored even when the push is skipped for a session, so that boot is not retried once the
    // session ends.
    live.bootUpdateTimer = bootMs; // remember this boot episode

    if (session != null)
    {
      wLogger.log($"[Update] Skipped the boot update for a seat with a session. " +
        $"(id={clientId}, ip={ipLongToString(client.ip)}, version={live.version}, uptimeSec={elapsedSec})");
      return;
    }

    // Only flags the update on the live record. Nothing is sent from here.
    live.postUpdateRequested();
    wLogger.log($"[Update] Pushed to a seat that just booted. " +
      $"(id={clientId}, ip={ipLongToString(client.ip)}, version={live.version}, uptimeSec={elapsedSec})");
  }

  // A MAC reported over the wire must be unique among the entries we keep.
  private static void releaseMacFromOtherSeats(Models.ClientLocal owner, string mac)
  {
    // Both sides are compared in normalized form. An empty result means nothing can match, so the
    // method returns.
    string normalized = normalizeMac(mac);
    if (normalized.Length == 0)
      return;

    long now = wCommon.getTimerMsLong();
    // Only an entry that is not billing-online may lose it.
    foreach (Models.ClientLocal other in _clientMap.Values)
    {
      // The reporting seat is skipped, and so is any entry whose normalized MAC differs.
      if (other == owner || normalizeMac(other.mac) != normalized)
        continue;
      Models.ClientLive otherLive = Models.ClientLive.get(other._id);
      // A billing-online entry keeps the MAC, so two entries can hold the same MAC while that
      // lasts.
      if (otherLive.isBillingOnline(now))
        continue;
      // The MAC is cleared locally and the clear is synced for that entry's id.
      other.mac = null;
      Utils.ClientMacSync.clear(other._id);
      wLogger.log($"[ClientMac] Released a MAC another seat was holding. " +
        $"(mac={normalized}, from={ipLongToString(other.ip)}, to={ipLongToString(owner.ip)})");
    }
  }
}
