/*
 * Maps integer codes from remote-support events to display strings, each a lookup of a fixed key
 * in L.i. Each of the three methods returns null for a code it does not list, so callers must
 * handle a missing text.
 */
using Lanrenor;

namespace BelvoVex.Utils;

public static class RemoteSupportText {
/// <summary>
/// Mode codes accepted by getModeName; any other value yields null.
/// </summary>
public const int modeOwned = 1;
public const int modeBorrowed = 2;

public static string? getModeName(int mode) {
return mode switch {
modeOwned => L.i["SysLogText_RustDeskModeOwned"],
modeBorrowed => L.i["SysLogText_RustDeskModeBorrowed"],
_ => null,
};
}

/// <summary>
/// Reason codes 1 to 4 each select one text; 0, negative or larger values return null.
/// </summary>
public static string? getRestoreReasonName(int reason) {
return reason switch {
1 => L.i["SysLogText_RustDeskRestoreIdle"],
2 => L.i["SysLogText_RustDeskRestoreUnused"],
3 => L.i["SysLogText_RustDeskRestoreReboot"],
4 => L.i["SysLogText_RustDeskRestoreSetupFailed"],
_ => null,
};
}

public static string? getErrorName(int error) {
// The cast to ushort keeps only the low 16 bits of error before it is matched against
// RemoteSupportError.
return (RemoteSupportError)(ushort)error switch {
RemoteSupportError.Busy => L.i["SysLogText_RemoteSupportErrorBusy"],
RemoteSupportError.ServiceUnavailable => L.i["SysLogText_RemoteSupportErrorServiceUnavailable"],
RemoteSupportError.ServiceOutdated => L.i["SysLogText_RemoteSupportErrorServiceOutdated"],
RemoteSupportError.Rejected or RemoteSupportError.WrongCounter => L.i["SysLogText_RemoteSupportErrorRejected"],
RemoteSupportError.TicketExpired => L.i["SysLogText_RemoteSupportErrorTicketExpired"],
RemoteSupportError.DownloadFailed => L.i["SysLogText_RemoteSupportErrorDownloadFailed"],
RemoteSupportError.VerifyFailed => L.i["SysLogText_RemoteSupportErrorVerifyFailed"],
RemoteSupportError.InstallFailed => L.i["SysLogText_RemoteSupportErrorInstallFailed"],
RemoteSupportError.ServiceFailed => L.i["SysLogText_RemoteSupportErrorServiceFailed"],
RemoteSupportError.PasswordFailed or RemoteSupportError.ConfigFailed or
RemoteSupportError.IdUnavailable => L.i["SysLogText_RemoteSupportErrorConfigFailed"],
RemoteSupportError.UnsafeInstallPath => L.i["SysLogText_RemoteSupportErrorUnsafeInstallPath"],
RemoteSupportError.Timeout => L.i["SysLogText_RemoteSupportErrorTimeout"],
RemoteSupportError.Internal => L.i["SysLogText_RemoteSupportErrorInternal"],
_ => null,
};
}
}
