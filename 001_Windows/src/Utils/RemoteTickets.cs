#nullable enable

using System.IO;
using System.Security.Cryptography;
using BelvoVex.Models;
using Lanrenor;
using norveRio;

namespace BelvoVex.Utils
{
    // ============================
    // === Signed tickets       ===
    // ============================
    //
    // A manager's app asks the counter through the relay with a ticket the central server signed:
    // the ticket is UTF-8 JSON (at most 2048 bytes) and the signature is ECDSA P-256 over SHA-256,
    // r|s (64 bytes). The central server's public key (SubjectPublicKeyInfo, base64) is read from
    // central.pub beside the program; without it every ticket is refused.

    public enum RemoteSupportVerify
    {
        Ok,
        BadSignature,
        Expired,
        Invalid,
    }

    /// <summary>The fields every signed ticket carries.</summary>
    public abstract class SignedTicket
    {
        /// <summary>What the ticket is for: remoteSupport, counterUpdate, counterLog or mobileRelay.</summary>
        public string kind { get; set; } = "";
        public string nonce { get; set; } = "";
        public long issuedAtMs { get; set; }
        public long expiresAtMs { get; set; }
        public string storeId { get; set; } = "";
        public string counterId { get; set; } = "";
    }

    public sealed class RemoteSupportTicket : SignedTicket
    {
        public string managerId { get; set; } = "";
        public string managerName { get; set; } = "";
    }

    public sealed class CounterUpdateTicket : SignedTicket
    {
        public string managerId { get; set; } = "";
        public string managerName { get; set; } = "";
    }

    public sealed class CounterLogTicket : SignedTicket
    {
        public string managerId { get; set; } = "";
        /// <summary>list or content.</summary>
        public string action { get; set; } = "";
        public string fileName { get; set; } = "";
    }

    public sealed class MobileRelayTicket : SignedTicket
    {
        /// <summary>sales, visits, utilization or logs.</summary>
        public string action { get; set; } = "";
        /// <summary>The counter account the app is bound to; empty for the store owner.</summary>
        public string counterAccountId { get; set; } = "";
        public long counterAccountRegMs { get; set; }
        public int period { get; set; }
        /// <summary>yyyyMMdd, for a custom period.</summary>
        public int from { get; set; }
        public int to { get; set; }
        public int logKind { get; set; }
        public string? logStaffId { get; set; }
        public long logBeforeMs { get; set; }
        public string? logBeforeId { get; set; }
    }

    internal static class SignedTickets
    {
        /// <summary>A ticket issued this far ahead of the counter's clock is not yet valid.</summary>
        private const long _skewMs = 5 * 60 * 1000;

        private static readonly object _lock = new();
        private static ECDsa? _key;
        private static bool _isLoaded;

        public static long nowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private static ECDsa? getKey()
        {
            lock (_lock)
            {
                if (_isLoaded)
                    return _key;
                _isLoaded = true;
                string path = Path.Combine(wCommon.baseDirectory, "central.pub");
                try
                {
                    if (!File.Exists(path))
                    {
                        wLogger.log("[Ticket] The central public key is missing. Signed requests are refused. (file=" + path + ")");
                        return null;
                    }
                    ECDsa key = ECDsa.Create();
                    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(File.ReadAllText(path).Trim()), out _);
                    _key = key;
                }
                catch (Exception ex)
                {
                    wLogger.log(ex, "[Ticket] Failed to load the central public key.");
                }
                return _key;
            }
        }

        public static RemoteSupportVerify tryVerify<T>(string kind, byte[] body, byte[] signature, long nowMs, out T? ticket) where T : SignedTicket
        {
            ticket = null;
            if (body == null || body.Length == 0 || body.Length > 2048 || signature == null || signature.Length != 64)
                return RemoteSupportVerify.BadSignature;

            ECDsa? key = getKey();
            if (key == null)
                return RemoteSupportVerify.BadSignature;
            bool signed;
            try
            {
                signed = key.VerifyData(body, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch (CryptographicException)
            {
                signed = false;
            }
            if (!signed)
                return RemoteSupportVerify.BadSignature;

            if (!wJson.deserialize(out T? parsed, body) || parsed == null
                || parsed.kind != kind || string.IsNullOrEmpty(parsed.nonce))
                return RemoteSupportVerify.Invalid;

            ticket = parsed;
            if (nowMs > parsed.expiresAtMs || parsed.issuedAtMs - _skewMs > nowMs)
                return RemoteSupportVerify.Expired;
            return RemoteSupportVerify.Ok;
        }
    }

    public static class RemoteSupport
    {
        public static long nowMs() => SignedTickets.nowMs();

        public static RemoteSupportVerify tryVerify(byte[] body, byte[] signature, long nowMs, out RemoteSupportTicket? ticket)
            => SignedTickets.tryVerify("remoteSupport", body, signature, nowMs, out ticket);
    }

    public static class CounterUpdate
    {
        public static long nowMs() => SignedTickets.nowMs();

        public static RemoteSupportVerify tryVerify(byte[] body, byte[] signature, long nowMs, out CounterUpdateTicket? ticket)
            => SignedTickets.tryVerify("counterUpdate", body, signature, nowMs, out ticket);
    }

    public static class CounterLog
    {
        public static long nowMs() => SignedTickets.nowMs();

        public static RemoteSupportVerify tryVerify(byte[] body, byte[] signature, long nowMs, out CounterLogTicket? ticket)
            => SignedTickets.tryVerify("counterLog", body, signature, nowMs, out ticket);
    }

    public static class MobileRelay
    {
        /// <summary>The longest custom range the app may ask for.</summary>
        private const int _maxCustomDays = 93;

        public static long nowMs() => SignedTickets.nowMs();

        public static RemoteSupportVerify tryVerify(byte[] body, byte[] signature, long nowMs, out MobileRelayTicket? ticket)
            => SignedTickets.tryVerify("mobileRelay", body, signature, nowMs, out ticket);

        public static int toDateInt(DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;

        public static bool tryParseDateInt(int value, out DateTime date)
        {
            date = default;
            int year = value / 10000, month = value / 100 % 100, day = value % 100;
            if (year < 2000 || year > 9998 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
                return false;
            date = new DateTime(year, month, day);
            return true;
        }

        public static bool isValidCustomRange(int from, int to)
        {
            if (!tryParseDateInt(from, out DateTime f) || !tryParseDateInt(to, out DateTime t))
                return false;
            return f <= t && (t - f).TotalDays < _maxCustomDays;
        }

        /// <summary>A log page is asked with a known kind; a later page names the last row it saw.</summary>
        public static bool isValidLogQuery(int kind, string? staffId, long beforeMs, string? beforeId)
        {
            if (kind < 0 || kind > 255 || !Enum.IsDefined(typeof(MobileAppLogKind), (byte)kind))
                return false;
            if (staffId != null && staffId.Length > 64)
                return false;
            if (string.IsNullOrEmpty(beforeId))
                return true;
            return beforeMs > 0 && ObjectIdText.isValid(beforeId);
        }
    }

    public enum MobileRelayStatus : byte
    {
        Ok,
        Failed,
        Rejected,
        Unsupported,
        NotBound,
        BadQuery,
    }

    /// <summary>The counter's answer to a mobile request, matched by the ticket's nonce.</summary>
    public sealed class MobileRelayResponse
    {
        public string nonce = "";
        public MobileRelayStatus status;
        public byte[] json = Array.Empty<byte>();

        public void write(wPacket2 packet)
        {
            packet.writeString(nonce ?? "");
            packet.write((byte)status);
            if (json.Length > 0)
            {
                byte[] compressed = wCommon.compressGZip(json);
                bool isCompressed = compressed.Length < json.Length;
                packet.write(isCompressed);
                packet.writeBytes(isCompressed ? compressed : json);
            }
            else
            {
                packet.write(false);
                packet.writeBytes(json);
            }
        }
    }

    public enum MobileRole
    {
        Staff,
        CounterAdmin,
    }

    public static class MobileRoles
    {
        public static MobileRole of(string? counterAccountId)
            => string.Equals(counterAccountId, "admin", StringComparison.Ordinal) ? MobileRole.CounterAdmin : MobileRole.Staff;
    }

    public static class MobileAccountGateway
    {
        /// <summary>The account's registration time; a re-created account with the same id no longer matches a bound app.</summary>
        public static long regMs(Account account)
            => account.registrationDate == default ? 0 : new DateTimeOffset(DateTime.SpecifyKind(account.registrationDate, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
    }

    public enum CounterUpdateResult : byte
    {
        None,
        Started,
        UpToDate,
        Busy,
        Unreachable,
        InvalidResponse,
        LaunchFailed,
        Failed,
        TicketExpired,
        Rejected,
        WrongCounter,
        Internal,
    }

    public sealed class CounterLogFile
    {
        public string name { get; set; } = "";
        public long size { get; set; }
    }

    /// <summary>What a manager screen shows about the remote-support switch.</summary>
    public enum RemoteSupportLiveState : byte
    {
        Off,
        On,
        Preparing,
    }
}
