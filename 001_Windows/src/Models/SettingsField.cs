/*
 * Names the settings whose changes are written to the system log and sorts each one into a log
 * category. writeSettings stores the chosen member as an integer under codes["field"] and asks
 * getAction for the SystemLogAction of the entry, while hasAction tells whether a value is one of
 * the listed fields. Every declared member appears in both switches, so their fallback arms are
 * reached only by an integer that matches no member, such as an out-of-range value cast to
 * SettingsField.
 */
using Lanrenor;

namespace BelvoVex.Models;

// 설정 변경 기록의 항목 (SystemLog.codes["field"])
public enum SettingsField
{
    /// <summary>
    /// Members take implicit values from their position, 0 here and rising by one, and those
    /// integers are what log entries keep; inserting, removing or reordering members changes how
    /// entries already stored decode, so new members belong at the end.
    /// </summary>
    MinimumCharge,
    GraceMinutes,
    ClientPayMethods,
    ChargeUnits,
    ClientMaxCharge,
    ChargeWaitMinutes,
    CanMoveSeatBySelf,
    SeatMoveWaitMinutes,
    CanEditMemberInfoBySelf,
    ClientDefaultLanguage,
    ClientUnlockMode,
    ClientUnlockPw,
    ClientEndWarnMinutes,
    ClientAutoOff,
    ClientKeepOnDisconnect,
    Wallpaper,
    WallpaperFit,
    Notice,
    NoticeShown,
    SeatFee,
    ComboFee,
    ClientIpRange,
    ClientName,
    BackupEnabled,
    BackupTime,
    BackupKeepDays,
    BackupCycle,
    BackupDayOfWeek,
    BackupDirectory,
    RetentionChargeRequest,
    RetentionSystemLog,
    RetentionClientLog,
    RetentionMessage,
    RetentionChargeRequestOn,
    RetentionSystemLogOn,
    RetentionClientLogOn,
    RetentionMessageOn,
    ReceiptPrinter,
    ReceiptPaperMm,
    ReceiptLanguage,
    VoicePcStart,
    VoiceSeatMove,
    VoiceMessage,
    VoiceProductOrder,
    VoiceChargeRequest,
    VoiceComboRequest,
    ClientEndVoiceMinutes,
    TimeZone,
    CanPauseBySelf,
    PauseMinutes,
    /// <summary>
    /// A member added after this one must also be listed in both switches below, otherwise
    /// getAction files it under FeeSettingsChanged and hasAction reports false for it.
    /// </summary>
    CanScreenLockBySelf,
}

/// <summary>
/// Turns a SettingsField into the log category used when its change is recorded.
/// </summary>
public static class SettingsFields
{
    /// <summary>
    /// Fee fields (charges, grace, pay methods, charge units, seat and combo fees) go to
    /// FeeSettingsChanged; client behaviour, pause, screen lock and voice prompt fields to
    /// OperationChanged; wallpaper, notice, client IP range and client name to
    /// ClientSettingsChanged; backup, retention, receipt and time zone fields to
    /// SystemSettingsChanged.
    /// </summary>
    public static SystemLogAction getAction(SettingsField field)
    {
        // The discard arm returns FeeSettingsChanged rather than throwing, so an unlisted value
        // still yields an action; check hasAction first when the input may not be a declared
        // member.
        return field switch
        {
            SettingsField.MinimumCharge or SettingsField.GraceMinutes or SettingsField.ClientPayMethods or SettingsField.ChargeUnits or SettingsField.ClientMaxCharge or SettingsField.SeatFee or SettingsField.ComboFee => SystemLogAction.FeeSettingsChanged,
            SettingsField.ChargeWaitMinutes or SettingsField.CanMoveSeatBySelf or SettingsField.SeatMoveWaitMinutes or SettingsField.CanEditMemberInfoBySelf or SettingsField.ClientDefaultLanguage or SettingsField.ClientUnlockMode or SettingsField.ClientUnlockPw or SettingsField.ClientEndWarnMinutes or SettingsField.ClientAutoOff or SettingsField.ClientKeepOnDisconnect or SettingsField.CanPauseBySelf or SettingsField.PauseMinutes or SettingsField.CanScreenLockBySelf => SystemLogAction.OperationChanged,
            SettingsField.VoicePcStart or SettingsField.VoiceSeatMove or SettingsField.VoiceMessage or SettingsField.VoiceProductOrder or SettingsField.VoiceChargeRequest or SettingsField.VoiceComboRequest or SettingsField.ClientEndVoiceMinutes => SystemLogAction.OperationChanged,
            SettingsField.Wallpaper or SettingsField.WallpaperFit or SettingsField.Notice or SettingsField.NoticeShown or SettingsField.ClientIpRange or SettingsField.ClientName => SystemLogAction.ClientSettingsChanged,
            SettingsField.BackupEnabled or SettingsField.BackupTime or SettingsField.BackupKeepDays or SettingsField.BackupCycle or SettingsField.BackupDayOfWeek or SettingsField.BackupDirectory or SettingsField.RetentionChargeRequest or SettingsField.RetentionSystemLog or SettingsField.RetentionClientLog or SettingsField.RetentionMessage or SettingsField.RetentionChargeRequestOn or SettingsField.RetentionSystemLogOn or SettingsField.RetentionClientLogOn or SettingsField.RetentionMessageOn => SystemLogAction.SystemSettingsChanged,
            // 시스템 설정: 영수증 프린터/용지폭/언어
            SettingsField.ReceiptPrinter or SettingsField.ReceiptPaperMm or SettingsField.ReceiptLanguage => SystemLogAction.SystemSettingsChanged,
            // 시스템 설정: 시간대
            SettingsField.TimeZone => SystemLogAction.SystemSettingsChanged,
            _ => SystemLogAction.FeeSettingsChanged,
        };
    }

    // 설정 변경 기록이 지원되는 항목인지 여부.
    public static bool hasAction(SettingsField field) => field switch
    {
        SettingsField.MinimumCharge or SettingsField.GraceMinutes or SettingsField.ClientPayMethods or SettingsField.ChargeUnits or SettingsField.ClientMaxCharge or
            SettingsField.ChargeWaitMinutes or SettingsField.CanMoveSeatBySelf or SettingsField.SeatMoveWaitMinutes or SettingsField.CanEditMemberInfoBySelf or SettingsField.ClientDefaultLanguage or SettingsField.ClientUnlockMode or SettingsField.ClientUnlockPw or SettingsField.ClientEndWarnMinutes or SettingsField.ClientAutoOff or SettingsField.ClientKeepOnDisconnect or
            SettingsField.Wallpaper or SettingsField.WallpaperFit or SettingsField.Notice or SettingsField.NoticeShown or
            SettingsField.SeatFee or SettingsField.ComboFee or SettingsField.ClientIpRange or SettingsField.ClientName or
            SettingsField.BackupEnabled or SettingsField.BackupTime or SettingsField.BackupKeepDays or SettingsField.BackupCycle or SettingsField.BackupDayOfWeek or SettingsField.BackupDirectory or SettingsField.RetentionChargeRequest or SettingsField.RetentionSystemLog or SettingsField.RetentionClientLog or SettingsField.RetentionMessage or SettingsField.RetentionChargeRequestOn or SettingsField.RetentionSystemLogOn or SettingsField.RetentionClientLogOn or SettingsField.RetentionMessageOn or
            SettingsField.ReceiptPrinter or SettingsField.ReceiptPaperMm or SettingsField.ReceiptLanguage or
            SettingsField.VoicePcStart or SettingsField.VoiceSeatMove or SettingsField.VoiceMessage or SettingsField.VoiceProductOrder or SettingsField.VoiceChargeRequest or SettingsField.VoiceComboRequest or SettingsField.ClientEndVoiceMinutes or SettingsField.TimeZone or SettingsField.CanPauseBySelf or SettingsField.PauseMinutes or SettingsField.CanScreenLockBySelf => true,
        _ => false,
    };
}
