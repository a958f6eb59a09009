/*
 * Turns a stored system-log entry, which holds an action code plus named texts, numbers and codes,
 * into a sentence in the current language. format looks up the action's resource key through
 * getFormatKey, fetches the sentence from L.i, and hands it to substitute, which asks resolve for
 * each {token}. resolve answers from the entry's dictionaries, formatting numbers as money or by
 * settings field, turning codes into names, and routing {summary} to a per-action builder. The
 * same helpers also give reports a type name and chip colors, a short action name and a danger
 * flag for each entry. verifyFormats checks at startup that every action and settings field has
 * its text.
 */
using System.Linq;
using System.Text;
using Lanrenor;
using BelvoVex.Models;

namespace BelvoVex.Utils;

/// <summary>
/// Builds the display sentence for a system-log entry. A log entry is stored as an action and
/// a set of named values, so the same entry can be written in any language.
/// The format sentence of the action is filled with the entry's values, and the automatic
/// notes go after it.
/// </summary>
public static class SystemLogText
{
    // ============================================================
    // Sentences
    // ============================================================

    public static string format(SystemLog log)
    {
        // The lambda captures this entry, so every token in the sentence is resolved against the
        // same log. A token that resolve answers with null stays in the output as written.
        var text = substitute(getFormat((SystemLogAction)log.action), key => resolve(log, key));
        // Automatic notes are built from both the entry's autoNotes and its free note. The result
        // is only tested for length here.
        var auto = AutoNotes.build(log.autoNotes, log.note);

        // The dash separator is added only when there are notes, so an entry without notes ends
        // with the sentence itself and no trailing dash.
        return auto.Length > 0 ? text + " — " + auto : text;
    }

    /// <summary>The format sentence for an action. An unlisted action has no sentence.</summary>
    private static string getFormat(SystemLogAction action)
        => L.i[getFormatKey(action)];

    /// <summary>
    /// The <b>L</b> (resource) key of an action's format sentence, or an empty string for an
    /// unlisted action.
    /// </summary>
    private static string getFormatKey(SystemLogAction action)
    {
        // A new action needs its own arm here. Without one it falls to the empty key, and
        // verifyFormats reports it as missing a sentence format. The four settings actions share
        // one sentence key and differ only in their values.
        return action switch
        {
            SystemLogAction.StaffLogin => "SysLogText_FmtStaffLogin",
            SystemLogAction.StaffLoginFailed => "SysLogText_FmtStaffLoginFailed",
            SystemLogAction.StaffLogout => "SysLogText_FmtStaffLogout",
            SystemLogAction.DeviceAuth => "SysLogText_FmtDeviceAuth",
            SystemLogAction.ShiftHandover => "SysLogText_FmtShiftHandover",

            SystemLogAction.MemberSignup => "SysLogText_FmtMemberSignup",
            SystemLogAction.MemberEdit => "SysLogText_FmtMemberEdit",
            SystemLogAction.MemberDelete => "SysLogText_FmtMemberDelete",
            SystemLogAction.MemberPasswordReset => "SysLogText_FmtMemberPasswordReset",
            SystemLogAction.MemberUnifiedLink => "SysLogText_FmtMemberUnifiedLink",
            SystemLogAction.MemberGroupAssign => "SysLogText_FmtMemberGroupAssign",

            SystemLogAction.Charge => "SysLogText_FmtCharge",
            SystemLogAction.ChargeRevoke => "SysLogText_FmtChargeRevoke",
            SystemLogAction.Bonus => "SysLogText_FmtBonus",
            SystemLogAction.BonusRevoke => "SysLogText_FmtBonusRevoke",
            SystemLogAction.Refund => "SysLogText_FmtRefund",

            SystemLogAction.Transfer => "SysLogText_FmtTransfer",
            SystemLogAction.TransferCancel => "SysLogText_FmtTransferCancel",
            SystemLogAction.WalletAdjust => "SysLogText_FmtWalletAdjust",
            SystemLogAction.ChargeMethodChanged => "SysLogText_FmtChargeMethodChanged",
            SystemLogAction.ChargeRequested => "SysLogText_FmtChargeRequested",
            SystemLogAction.ChargeApproved => "SysLogText_FmtChargeApproved",
            SystemLogAction.ChargeRejected => "SysLogText_FmtChargeRejected",
            SystemLogAction.ChargeExpired => "SysLogText_FmtChargeExpired",

            SystemLogAction.SeatStaffOpen => "SysLogText_FmtSeatStaffOpen",
            SystemLogAction.SeatMove => "SysLogText_FmtSeatMove",
            SystemLogAction.SeatForceClose => "SysLogText_FmtSeatForceClose",
            SystemLogAction.SessionUnpaid => "SysLogText_FmtSessionUnpaid",
            SystemLogAction.SeatUsedAfterClose => "SysLogText_FmtSeatUsedAfterClose",
            SystemLogAction.SeatPowerOn => "SysLogText_FmtSeatPowerOn",
            SystemLogAction.SeatRestart => "SysLogText_FmtSeatRestart",
            SystemLogAction.SeatPowerOff => "SysLogText_FmtSeatPowerOff",
            SystemLogAction.SeatUnlockOpen => "SysLogText_FmtSeatUnlockOpen",
            SystemLogAction.SeatBlock => "SysLogText_FmtSeatBlock",
            SystemLogAction.SeatUnblock => "SysLogText_FmtSeatUnblock",
            SystemLogAction.SeatPause => "SysLogText_FmtSeatPause",
            SystemLogAction.SeatPauseRelease => "SysLogText_FmtSeatPauseRelease",
            SystemLogAction.SeatIntegrityError => "SysLogText_FmtSeatIntegrityError",
            SystemLogAction.SeatMemberReserve => "SysLogText_FmtSeatMemberReserve",
            SystemLogAction.SeatMemberReserveRelease => "SysLogText_FmtSeatMemberReserveRelease",
            SystemLogAction.SeatTeamReserve => "SysLogText_FmtSeatTeamReserve",
            SystemLogAction.SeatTeamReserveRelease => "SysLogText_FmtSeatTeamReserveRelease",
            SystemLogAction.SeatSessionSwitched => "SysLogText_FmtSeatSessionSwitched",
            SystemLogAction.SeatScreenLock => "SysLogText_FmtSeatScreenLock",
            SystemLogAction.SeatScreenUnlock => "SysLogText_FmtSeatScreenUnlock",
            SystemLogAction.SeatScreenUnlockByKey => "SysLogText_FmtSeatScreenUnlockByKey",

            SystemLogAction.OrderRequested => "SysLogText_FmtOrderRequested",
            SystemLogAction.OrderCreated => "SysLogText_FmtOrderCreated",
            SystemLogAction.OrderLinesChanged => "SysLogText_FmtOrderLinesChanged",
            SystemLogAction.OrderPaid => "SysLogText_FmtOrderPaid",
            SystemLogAction.OrderDelivered => "SysLogText_FmtOrderDelivered",
            SystemLogAction.OrderCanceled => "SysLogText_FmtOrderCanceled",
            SystemLogAction.OrderGifted => "SysLogText_FmtOrderGifted",
            SystemLogAction.OrderPrepared => "SysLogText_FmtOrderPrepared",
            SystemLogAction.OrderMethodChanged => "SysLogText_FmtOrderMethodChanged",

            SystemLogAction.ComboSold => "SysLogText_FmtComboSold",
            SystemLogAction.ComboCanceled => "SysLogText_FmtComboCanceled",
            SystemLogAction.ComboRequested => "SysLogText_FmtComboRequested",
            SystemLogAction.ComboCreated => "SysLogText_FmtComboCreated",
            SystemLogAction.ComboEdited => "SysLogText_FmtComboEdited",
            SystemLogAction.ComboDeleted => "SysLogText_FmtComboDeleted",
            SystemLogAction.ComboExchanged => "SysLogText_FmtComboExchanged",
            SystemLogAction.ComboMethodChanged => "SysLogText_FmtComboMethodChanged",

            SystemLogAction.FeeSettingsChanged => "SysLogText_FmtSettingsChanged",
            SystemLogAction.OperationChanged => "SysLogText_FmtSettingsChanged",
            SystemLogAction.ClientSettingsChanged => "SysLogText_FmtSettingsChanged",
            SystemLogAction.SystemSettingsChanged => "SysLogText_FmtSettingsChanged",

            SystemLogAction.SeatCreated => "SysLogText_FmtSeatCreated",
            SystemLogAction.SeatEdited => "SysLogText_FmtSeatEdited",
            SystemLogAction.SeatDeleted => "SysLogText_FmtSeatDeleted",

            SystemLogAction.ProductCreated => "SysLogText_FmtProductCreated",
            SystemLogAction.ProductEdited => "SysLogText_FmtProductEdited",
            SystemLogAction.ProductDeleted => "SysLogText_FmtProductDeleted",

            SystemLogAction.StaffCreated => "SysLogText_FmtStaffCreated",
            SystemLogAction.StaffEdited => "SysLogText_FmtStaffEdited",
            SystemLogAction.StaffDeleted => "SysLogText_FmtStaffDeleted",
            SystemLogAction.StaffPermissionChanged => "SysLogText_FmtStaffPermissionChanged",
            SystemLogAction.StaffMobileCreated => "SysLogText_FmtStaffMobileCreated",
            SystemLogAction.StaffMobileLinked => "SysLogText_FmtStaffMobileLinked",
            SystemLogAction.StaffMobileUnlinked => "SysLogText_FmtStaffMobileUnlinked",

            SystemLogAction.SeatGroupCreated => "SysLogText_FmtSeatGroupCreated",
            SystemLogAction.SeatGroupEdited => "SysLogText_FmtSeatGroupEdited",
            SystemLogAction.SeatGroupDeleted => "SysLogText_FmtSeatGroupDeleted",

            SystemLogAction.MemberGroupCreated => "SysLogText_FmtMemberGroupCreated",
            SystemLogAction.MemberGroupEdited => "SysLogText_FmtMemberGroupEdited",
            SystemLogAction.MemberGroupDeleted => "SysLogText_FmtMemberGroupDeleted",

            SystemLogAction.ProductCategoryCreated => "SysLogText_FmtProductCategoryCreated",
            SystemLogAction.ProductCategoryEdited => "SysLogText_FmtProductCategoryEdited",
            SystemLogAction.ProductCategoryDeleted => "SysLogText_FmtProductCategoryDeleted",
            SystemLogAction.ProductUnitCreated => "SysLogText_FmtProductUnitCreated",
            SystemLogAction.ProductUnitEdited => "SysLogText_FmtProductUnitEdited",
            SystemLogAction.ProductUnitDeleted => "SysLogText_FmtProductUnitDeleted",
            SystemLogAction.ProductOrderBlockApplied => "SysLogText_FmtProductOrderBlockApplied",
            SystemLogAction.ProductSideCreated => "SysLogText_FmtProductSideCreated",
            SystemLogAction.ProductSideEdited => "SysLogText_FmtProductSideEdited",
            SystemLogAction.ProductSideDeleted => "SysLogText_FmtProductSideDeleted",

            SystemLogAction.AppStarted => "SysLogText_FmtAppStarted",
            SystemLogAction.AppStopped => "SysLogText_FmtAppStopped",
            SystemLogAction.BackupRun => "SysLogText_FmtBackupRun",
            SystemLogAction.DbRecovered => "SysLogText_FmtDbRecovered",
            SystemLogAction.RestoreRun => "SysLogText_FmtRestoreRun",
            SystemLogAction.FnetImportRun => "SysLogText_FmtFnetImportRun",
            SystemLogAction.FnetImageImportRun => "SysLogText_FmtFnetImageImportRun",
            SystemLogAction.CounterUpdateStarted => "SysLogText_FmtCounterUpdateStarted",
            SystemLogAction.ClientUpdatePushed => "SysLogText_FmtClientUpdatePushed",
            SystemLogAction.TimeZoneEnforced => "SysLogText_FmtTimeZoneEnforced",

            SystemLogAction.ClockCorrected => "SysLogText_FmtClockCorrected",
            SystemLogAction.CounterServiceRepaired => "SysLogText_FmtCounterServiceRepaired",
            SystemLogAction.CounterServiceUnavailable => "SysLogText_FmtCounterServiceUnavailable",
            SystemLogAction.CounterServiceUpdated => "SysLogText_FmtCounterServiceUpdated",

            SystemLogAction.ClockChangeDetected => "SysLogText_FmtClockChangeDetected",

            SystemLogAction.RemoteSupportRequested => "SysLogText_FmtRemoteSupportRequested",
            SystemLogAction.RemoteSupportReady => "SysLogText_FmtRemoteSupportReady",
            SystemLogAction.RemoteSupportFailed => "SysLogText_FmtRemoteSupportFailed",
            SystemLogAction.RustDeskRestored => "SysLogText_FmtRustDeskRestored",
            SystemLogAction.RustDeskRestoreFailed => "SysLogText_FmtRustDeskRestoreFailed",
            SystemLogAction.CounterUpdateRemoteStarted => "SysLogText_FmtCounterUpdateRemoteStarted",

            SystemLogAction.LogPurgeRun => "SysLogText_FmtLogPurgeRun",

            _ => ""
        };
    }

    /// <summary>
    /// Replaces {name} tokens with the values looked up by name. A token the lookup declines is
    /// left as it is, braces included, so a format keyword that is misspelled shows up instead
    /// of being swallowed.
    /// </summary>
    private static string substitute(string format, System.Func<string, string?> lookup)
    {
        // Fast path: an empty format, or one with no opening brace, has nothing to replace and is
        // returned as is, without building a new string.
        if (format.Length == 0 || format.IndexOf('{') < 0) return format;

        // The extra 32 characters are only a capacity hint for values longer than their tokens.
        // The builder grows if the output needs more.
        var sb = new StringBuilder(format.Length + 32);

        // Invariant for the loop: every character before i has already been copied or replaced
        // into sb.
        int i = 0;
        while (i < format.Length)
        {
            int open = format.IndexOf('{', i);
            // No further opening brace, so the rest of the format is plain text: copy it and stop.
            if (open < 0)
            {
                sb.Append(format, i, format.Length - i);
                break;
            }

            int close = format.IndexOf('}', open + 1);
            // An opening brace with no closing brace is copied through unchanged, brace included.
            // For example, "Seat {target" comes out exactly as "Seat {target".
            if (close < 0)
            {
                sb.Append(format, i, format.Length - i);
                break;
            }

            // Copy the plain text between the end of the last token and this opening brace.
            sb.Append(format, i, open - i);

            // The token is everything between the braces, with no trimming or nesting. "{}" gives
            // an empty token, and "{a{b}" gives the token "a{b".
            string token = format.Substring(open + 1, close - open - 1);
            string? value = lookup(token);
            // When the lookup declines, the whole original "{token}" text, braces and all, is put
            // back. With the target "A1", "Seat {target}" becomes "Seat A1", while a misspelled
            // "{tagret}" stays visible.
            sb.Append(value ?? format.Substring(open, close - open + 1));

            // Scanning resumes after the closing brace. A replaced value is never scanned again,
            // so braces inside a value are not expanded.
            i = close + 1;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Resolves one format token against a log entry: the text values first (targets stored as
    /// display text, member names), then the whole-number values (money amounts), then the
    /// coded values (methods, states, reasons).
    /// </summary>
    private static string? resolve(SystemLog log, string key)
    {
        // The target comes straight from the entry's own field, not from the texts dictionary. If
        // it is null, substitute keeps "{target}" literal.
        if (key == "target") return log.target;
        // Only the actions listed in buildSummary produce a summary. For any other action this
        // returns null and the "{summary}" token stays as written.
        if (key == "summary") return buildSummary(log);

        // A settings entry keeps each field's value in its own display shape, and the field is
        // kept as a code, so before and after are read with the actual field.
        if ((key == "before" || key == "after")
            && log.codes != null && log.codes.TryGetValue("field", out var fieldCode))
        {
            // A before/after value stored as text wins over a stored number for the same key.
            if (log.texts != null && log.texts.TryGetValue(key, out var text))
                return text;

            // The field code picks the shape of the number. For example, a SeatFee value is shown
            // as money with the currency sign, and GraceMinutes is shown in the minutes format.
            if (log.numbers != null && log.numbers.TryGetValue(key, out var stored))
                return formatValue((SettingsField)fieldCode, stored);

            // Here, unlike the generic path, an absent before/after gives the "missing"
            // placeholder instead of null, so a settings sentence never shows a raw {before} or
            // {after}. Without a "field" code, before/after fall through to the generic lookup
            // below.
            return L.i["SysLogText_ValMissing"];
        }

        // When no team name was recorded, the placeholder is shown in the app's language
        // rather than stored with the entry.
        if (key == "team")
        {
            // An empty stored team name counts the same as no name, and both show the localized
            // no-name placeholder.
            return (log.texts != null && log.texts.TryGetValue(key, out var t) && t.Length > 0)
                ? t
                : L.i["SysLogText_TeamNoName"];
        }

        // The order of lookup decides clashes: a key stored as text hides a number or code under
        // the same name. Every stored number is shown through Money.format, including plain
        // counts.
        if (log.texts != null && log.texts.TryGetValue(key, out var txt)) return txt;
        if (log.numbers != null && log.numbers.TryGetValue(key, out var number))
            return Money.format(number);
        // A code under a key that formatCode does not know yields null, so that token stays
        // literal too.
        if (log.codes != null && log.codes.TryGetValue(key, out var code))
            return formatCode(key, code);

        // Null tells substitute to keep the token as written.
        return null;
    }

    /// <summary>The short display name of a coded value, or null for an unknown key.</summary>
    private static string? formatCode(string key, int value)
    {
        // Each code key maps to the name table of its domain. "method" and "fromMethod" share the
        // payment-method names. orderState is cast to byte before the enum cast, so only the low 8
        // bits of the stored code are used. Any other key returns null.
        return key switch
        {
            "method" => PayMethods.getName(value),
            "fromMethod" => PayMethods.getName(value),
            "ledgerType" => Ledger.getTypeName(value),
            "seatState" => ClientLog.getStateName(value),
            "orderState" => ProductOrderStates.getName((Lanrenor.ProductOrderState)(byte)value),
            "chargeState" => BelvoVex.Models.ChargeRequest.getStateName(value),
            "closeReason" => getCloseReasonName(value),
            "field" => getName((SettingsField)value),
            "guardItem" => CounterServiceText.getRepairItemName(value),
            "guardReason" => CounterServiceText.getUnavailableReasonName(value),
            "updateResult" => CounterServiceText.getUpdateResultName(value),
            "clockSource" => CounterServiceText.getClockSourceName(value),
            "rustDeskMode" => RemoteSupportText.getModeName(value),
            "remoteSupportError" => RemoteSupportText.getErrorName(value),
            "restoreReason" => RemoteSupportText.getRestoreReasonName(value),

            _ => null
        };
    }

    // ============================================================
    // Summaries
    // ============================================================

    private static string? buildSummary(SystemLog log)
    {
        // Exactly seven actions have a summary. Each builder reads its own keys with getNumber,
        // getCode and getText, so absent values show as 0 or are left out.
        switch ((SystemLogAction)log.action)
        {
            case SystemLogAction.RestoreRun: return buildRestoreSummary(log);
            case SystemLogAction.LogPurgeRun: return buildPurgeSummary(log);
            case SystemLogAction.FnetImportRun: return buildFnetSummary(log);
            case SystemLogAction.FnetImageImportRun: return buildFnetImageSummary(log);
            case SystemLogAction.ComboExchanged: return buildExchangeSummary(log);
            case SystemLogAction.ProductOrderBlockApplied: return buildOrderBlockSummary(log);
            case SystemLogAction.SeatScreenLock: return buildScreenLockSummary(log);
            default: return null;
        }
    }

    /// <summary>
    /// Screen lock: a positive minute count shows the auto-end format. Zero, a negative value or an
    /// absent value shows the no-auto-end text. The count is formatted through Money.format.
    /// </summary>
    private static string buildScreenLockSummary(SystemLog log)
    {
        long mins = getNumber(log, "minutes");
        return mins > 0 ? L.i.f("SysLogText_ScreenLockAutoEndFormat", Money.format(mins))
                        : L.i["SysLogText_ScreenLockNoAutoEnd"];
    }

    private static string buildOrderBlockSummary(SystemLog log)
    {
        // An absent or zero "enabled" reads as off. Otherwise the stored "ranges" text is shown,
        // or an empty string if there is none.
        if (getNumber(log, "enabled") == 0) return L.i["SysLogText_ValOff"];
        return log.texts != null && log.texts.TryGetValue("ranges", out var r) ? r : "";
    }

    private static string buildFnetImageSummary(SystemLog log)
    {
        // The three image counts are always shown, as 0 when absent, in the order already-had,
        // no-file, no-product.
        var parts = new System.Collections.Generic.List<string>
        {
            L.i.f("SysLogText_FnetImageHadFormat", Money.format(getNumber(log, "alreadyHadImage"))),
            L.i.f("SysLogText_FnetImageNoFileFormat", Money.format(getNumber(log, "noFile"))),
            L.i.f("SysLogText_FnetImageNoProductFormat", Money.format(getNumber(log, "noProduct"))),
        };

        long failed = getNumber(log, "failed");
        // The failure count is appended only when it is positive, so a clean import shows three
        // parts joined by " · ".
        if (failed > 0) parts.Add(L.i.f("SysLogText_FnetImageFailedFormat", Money.format(failed)));

        return string.Join(" · ", parts);
    }

    private static string buildExchangeSummary(SystemLog log)
    {
        long amount = getNumber(log, "amount");
        // The sign of the amount picks the wording. Positive amounts are a payment and name the
        // method. Negative amounts are a refund shown as a positive value, so -3000 is formatted
        // from 3000. Zero shows the even-exchange text.
        string money = amount > 0 ? L.i.f("SysLogText_ExchangePayFormat",
                                          Money.format(amount),
                                          PayMethods.getName(getCode(log, "method")))
                 : amount < 0 ? L.i.f("SysLogText_ExchangeRefundFormat", Money.format(-amount))
                 : L.i["SysLogText_ExchangeEven"];

        // Only mode code 2 adds the prorated note. Any other mode, including an absent one read as
        // 0, adds nothing.
        if (getCode(log, "mode") == 2)
            money += " · " + L.i["SysLogText_ExchangeProrated"];

        return money;
    }

    /// <summary>
    /// A result of a fnetcounter transfer: how much was brought over, and how many combo cards
    /// were skipped.
    /// </summary>
    private static string buildFnetSummary(SystemLog log)
    {
        // All seven parts are always present, with absent counts shown as 0. Seats, products,
        // combos and skipped cards are passed as raw numbers. Ledgers, tickets and client logs go
        // through Money.format first.
        return string.Join(" · ",
            L.i.f("SysLogText_FnetSeatsFormat", getNumber(log, "seats")),
            L.i.f("SysLogText_FnetLedgersFormat", Money.format(getNumber(log, "ledgers"))),
            L.i.f("SysLogText_FnetProductsFormat", getNumber(log, "products")),
            L.i.f("SysLogText_FnetCombosFormat", getNumber(log, "combos")),
            L.i.f("SysLogText_FnetTicketsFormat", Money.format(getNumber(log, "comboTickets"))),
            L.i.f("SysLogText_FnetClientLogsFormat", Money.format(getNumber(log, "clientLogs"))),
            L.i.f("SysLogText_FnetSkippedFormat", getNumber(log, "skippedComboCards")));
    }

    private static string buildRestoreSummary(SystemLog log)
    {
        // Parts are added in a fixed order: rollback, backup time, collections, failed documents,
        // images, index failures, migration, admin choice, safety file. The parts are then joined
        // with " · ".
        var parts = new System.Collections.Generic.List<string>();

        // Flag codes count as set only when equal to 1. Any other value, or an absent one, leaves
        // the part out.
        if (getCode(log, "rollback") == 1)
            parts.Add(L.i["SysLogText_RestoreRollback"]);

        var backupAt = getText(log, "backupAt");
        // getText treats an empty string as absent, so an empty backup time or safety file adds no
        // part.
        if (backupAt != null) parts.Add(L.i.f("SysLogText_RestoreBackupFormat", backupAt));

        // The collection count is always shown, even when it is 0.
        parts.Add(L.i.f("SysLogText_RestoreCollectionsFormat", getNumber(log, "collections")));

        long failed = getNumber(log, "failedDocuments");
        if (failed > 0) parts.Add(L.i.f("SysLogText_RestoreFailedFormat", Money.format(failed)));

        long images = getNumber(log, "images");
        if (images > 0) parts.Add(L.i.f("SysLogText_RestoreImagesFormat", images));

        long indexFailures = getNumber(log, "indexFailures");
        if (indexFailures > 0) parts.Add(L.i.f("SysLogText_RestoreIndexFailFormat", indexFailures));

        if (getCode(log, "migrated") == 1)
            parts.Add(L.i["SysLogText_RestoreMigrated"]);

        // Exactly one admin part is always added: keep when the code is 1, reset for anything
        // else, including an absent code.
        parts.Add(L.i[getCode(log, "keepAdmin") == 1
            ? "SysLogText_RestoreKeepAdmin"
            : "SysLogText_RestoreResetAdmin"]);

        var safetyFile = getText(log, "safetyFile");
        if (safetyFile != null) parts.Add(L.i.f("SysLogText_RestoreSafetyFormat", safetyFile));

        return string.Join(" · ", parts);
    }

    private static string buildPurgeSummary(SystemLog log)
    {
        // The stored numbers are copied into PurgeCounts so the wording matches the purge
        // service's own description. appLogFiles is narrowed to int, and every other count stays a
        // whole number.
        var counts = new PurgeCounts
        {
            chargeRequests = getNumber(log, "chargeRequests"),
            systemLogs = getNumber(log, "systemLogs"),
            clientLogs = getNumber(log, "clientLogs"),
            sessions = getNumber(log, "sessions"),
            messages = getNumber(log, "messages"),
            appLogFiles = (int)getNumber(log, "appLogFiles"),
        };

        return PurgeService.describe(counts);
    }

    /// <summary>A stored whole number, or 0 if absent.</summary>
    private static long getNumber(SystemLog log, string key)
        => log.numbers != null && log.numbers.TryGetValue(key, out var v) ? v : 0;

    /// <summary>A stored coded value, or 0 if absent.</summary>
    private static int getCode(SystemLog log, string key)
        => log.codes != null && log.codes.TryGetValue(key, out var v) ? v : 0;

    /// <summary>A stored text value, or null if absent or empty.</summary>
    private static string? getText(SystemLog log, string key)
        => log.texts != null && log.texts.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

    /// <summary>The display name of a usage-end reason code.</summary>
    public static string getCloseReasonName(int reason)
    {
        // The int is cast straight to CloseReason. Any value without an arm, including undefined
        // ones, shows "-".
        return (CloseReason)reason switch
        {
            CloseReason.UserLogout => L.i["SysLogText_CloseUserLogout"],
            CloseReason.GraceExpired => L.i["SysLogText_CloseGraceExpired"],
            CloseReason.InsufficientBalance => L.i["SysLogText_CloseInsufficientBalance"],
            CloseReason.StaffForced => L.i["SysLogText_CloseStaffForced"],
            CloseReason.Takeover => L.i["SysLogText_CloseTakeover"],
            CloseReason.SeatNotConnected => L.i["SysLogText_CloseSeatNotConnected"],
            CloseReason.ScreenLockAutoEnd => L.i["SysLogText_CloseScreenLockAutoEnd"],
            _ => "-"
        };
    }

    /// <summary>The human-readable name of a SettingsField.</summary>
    public static string getName(SettingsField field)
    {
        // An unlisted field shows "-". verifyFormats counts that result, or a raw "SysLogText_"
        // key, as a missing name.
        return field switch
        {
            SettingsField.MinimumCharge => L.i["SysLogText_FieldMinimumCharge"],
            SettingsField.GraceMinutes => L.i["SysLogText_FieldGraceMinutes"],
            SettingsField.ClientPayMethods => L.i["SysLogText_FieldClientPayMethods"],
            SettingsField.ChargeUnits => L.i["SysLogText_FieldChargeUnits"],
            SettingsField.ClientMaxCharge => L.i["SysLogText_FieldClientMaxCharge"],
            SettingsField.ChargeWaitMinutes => L.i["SysLogText_FieldChargeWaitMinutes"],
            SettingsField.CanMoveSeatBySelf => L.i["SysLogText_FieldCanMoveSeatBySelf"],
            SettingsField.SeatMoveWaitMinutes => L.i["SysLogText_FieldSeatMoveWaitMinutes"],
            SettingsField.CanEditMemberInfoBySelf => L.i["SysLogText_FieldCanEditMemberInfoBySelf"],
            SettingsField.ClientDefaultLanguage => L.i["SysLogText_FieldClientDefaultLanguage"],
            SettingsField.ClientUnlockMode => L.i["SysLogText_FieldClientUnlockMode"],
            SettingsField.ClientUnlockPw => L.i["SysLogText_FieldClientUnlockPw"],
            SettingsField.ClientEndWarnMinutes => L.i["SysLogText_FieldClientEndWarnMinutes"],
            SettingsField.ClientAutoOff => L.i["SysLogText_FieldClientAutoOff"],
            SettingsField.ClientKeepOnDisconnect => L.i["SysLogText_FieldClientKeepOnDisconnect"],
            SettingsField.CanPauseBySelf => L.i["SysLogText_FieldCanPauseBySelf"],
            SettingsField.PauseMinutes => L.i["SysLogText_FieldPauseMinutes"],
            SettingsField.CanScreenLockBySelf => L.i["SysLogText_FieldCanScreenLockBySelf"],
            SettingsField.Wallpaper => L.i["SysLogText_FieldWallpaper"],
            SettingsField.WallpaperFit => L.i["SysLogText_FieldWallpaperFit"],
            SettingsField.Notice => L.i["SysLogText_FieldNotice"],
            SettingsField.NoticeShown => L.i["SysLogText_FieldNoticeShown"],
            SettingsField.SeatFee => L.i["SysLogText_FieldSeatFee"],
            SettingsField.ComboFee => L.i["SysLogText_FieldComboFee"],
            SettingsField.ClientIpRange => L.i["SysLogText_FieldClientIpRange"],
            SettingsField.ClientName => L.i["SysLogText_FieldClientName"],
            SettingsField.BackupEnabled => L.i["SysLogText_FieldBackupEnabled"],
            SettingsField.BackupTime => L.i["SysLogText_FieldBackupTime"],
            SettingsField.BackupKeepDays => L.i["SysLogText_FieldBackupKeepDays"],
            SettingsField.BackupCycle => L.i["SysLogText_FieldBackupCycle"],
            SettingsField.BackupDayOfWeek => L.i["SysLogText_FieldBackupDayOfWeek"],
            SettingsField.BackupDirectory => L.i["SysLogText_FieldBackupDirectory"],
            SettingsField.RetentionChargeRequest => L.i["SysLogText_FieldRetentionChargeRequest"],
            SettingsField.RetentionSystemLog => L.i["SysLogText_FieldRetentionSystemLog"],
            SettingsField.RetentionClientLog => L.i["SysLogText_FieldRetentionClientLog"],
            SettingsField.RetentionMessage => L.i["SysLogText_FieldRetentionMessage"],
            SettingsField.RetentionChargeRequestOn => L.i["SysLogText_FieldRetentionChargeRequestOn"],
            SettingsField.RetentionSystemLogOn => L.i["SysLogText_FieldRetentionSystemLogOn"],
            SettingsField.RetentionClientLogOn => L.i["SysLogText_FieldRetentionClientLogOn"],
            SettingsField.RetentionMessageOn => L.i["SysLogText_FieldRetentionMessageOn"],

            SettingsField.ReceiptPrinter => L.i["SysLogText_FieldReceiptPrinter"],
            SettingsField.ReceiptPaperMm => L.i["SysLogText_FieldReceiptPaperMm"],
            SettingsField.ReceiptLanguage => L.i["SysLogText_FieldReceiptLanguage"],

            SettingsField.VoicePcStart => L.i["SysLogText_FieldVoicePcStart"],
            SettingsField.VoiceSeatMove => L.i["SysLogText_FieldVoiceSeatMove"],
            SettingsField.VoiceMessage => L.i["SysLogText_FieldVoiceMessage"],
            SettingsField.VoiceProductOrder => L.i["SysLogText_FieldVoiceProductOrder"],
            SettingsField.VoiceChargeRequest => L.i["SysLogText_FieldVoiceChargeRequest"],
            SettingsField.VoiceComboRequest => L.i["SysLogText_FieldVoiceComboRequest"],
            SettingsField.ClientEndVoiceMinutes => L.i["SysLogText_FieldClientEndVoiceMinutes"],

            SettingsField.TimeZone => L.i["SysLogText_FieldTimeZone"],

            _ => "-"
        };
    }

    /// <summary>
    /// The display text of a field's before/after value — money, ON/OFF, minutes, days and so
    /// on, by the field.
    /// </summary>
    public static string formatValue(SettingsField field, long raw)
    {
        // Fields not listed here fall to the default number formatting. resolve uses this only for
        // numeric before/after values, because a stored text value is returned before reaching
        // here.
        switch (field)
        {
            case SettingsField.MinimumCharge:
            case SettingsField.ClientMaxCharge:
            case SettingsField.SeatFee:
            case SettingsField.ComboFee:
                // Money fields get the currency sign appended after the formatted number.
                return Money.format(raw) + "₫";

            case SettingsField.GraceMinutes:
            case SettingsField.ChargeWaitMinutes:
            case SettingsField.SeatMoveWaitMinutes:
            case SettingsField.PauseMinutes:
                return L.i.f("SysLogText_ValMinutesFormat", raw);

            case SettingsField.CanMoveSeatBySelf:
            case SettingsField.CanEditMemberInfoBySelf:
            case SettingsField.CanPauseBySelf:
            case SettingsField.CanScreenLockBySelf:
                // For these yes/no settings, any nonzero value counts as allowed, and only 0 means
                // blocked.
                return L.i[raw != 0 ? "SysLogText_ValAllow" : "SysLogText_ValBlock"];

            case SettingsField.NoticeShown:
                return L.i[raw != 0 ? "SysLogText_ValShown" : "SysLogText_ValHidden"];

            case SettingsField.ClientUnlockMode:
                return L.i[raw != 0 ? "SysLogText_ValUnlockAdmin" : "SysLogText_ValUnlockCustom"];

            case SettingsField.ClientUnlockPw:
                // Zero means nothing is registered. Any other value is passed into the registered
                // format.
                return raw == 0 ? L.i["SysLogText_ValNoImage"] : L.i.f("SysLogText_ValRegisteredFormat", raw);

            case SettingsField.ClientEndWarnMinutes:
            case SettingsField.ClientEndVoiceMinutes:
                // Zero means the warning is off. Otherwise the bit mask is expanded by
                // EndWarn.fromMask, and each minute value is formatted and joined with ", ".
                return raw == 0
                    ? L.i["SysLogText_ValOff"]
                    : string.Join(", ", Lanrenor.EndWarn.fromMask(raw)
                        .Select(m => L.i.f("SysLogText_ValMinutesFormat", m)));

            case SettingsField.ClientPayMethods:
                // An empty mask shows "-". Otherwise each payment method in the mask is named,
                // joined with ", ".
                return raw == 0
                    ? "-"
                    : string.Join(", ", PayMethods.fromMask(raw).Select(PayMethods.getName));

            case SettingsField.ClientAutoOff:
                // Only a negative value means off. Zero is still shown in the minutes format.
                return raw < 0 ? L.i["SysLogText_ValOff"] : L.i.f("SysLogText_ValMinutesFormat", raw);

            case SettingsField.ClientKeepOnDisconnect:
            case SettingsField.BackupEnabled:
            case SettingsField.RetentionChargeRequestOn:
            case SettingsField.RetentionSystemLogOn:
            case SettingsField.RetentionClientLogOn:
            case SettingsField.RetentionMessageOn:
            case SettingsField.VoicePcStart:
            case SettingsField.VoiceSeatMove:
            case SettingsField.VoiceMessage:
            case SettingsField.VoiceProductOrder:
            case SettingsField.VoiceChargeRequest:
            case SettingsField.VoiceComboRequest:
                // On/off settings: any nonzero value is on.
                return L.i[raw != 0 ? "SysLogText_ValOn" : "SysLogText_ValOff"];

            case SettingsField.BackupTime:
                // The time is stored as hours times 100 plus minutes. For example, 930 gives 9 and
                // 30, shown as "09:30", and 1745 gives "17:45".
                return $"{raw / 100:D2}:{raw % 100:D2}";

            case SettingsField.BackupCycle:
                return BackupCycles.getName((BackupCycle)raw);

            case SettingsField.BackupDayOfWeek:
                // The day index is clamped to 0..6 before lookup, so 9 shows day 6 and -1 shows
                // day 0.
                return Lanrenor.ComboText.getWeekdayName((int)System.Math.Clamp(raw, 0, 6));

            case SettingsField.Wallpaper:
                return raw == 0 ? L.i["SysLogText_ValNoImage"] : L.i.f("SysLogText_ValRegisteredFormat", raw);

            case SettingsField.WallpaperFit:
                // The value is cast to byte before the enum cast, so only its low 8 bits pick the
                // fit.
                return Lanrenor.WallpaperFits.getName((Lanrenor.WallpaperFit)(byte)raw);

            case SettingsField.BackupKeepDays:
            case SettingsField.RetentionChargeRequest:
            case SettingsField.RetentionSystemLog:
            case SettingsField.RetentionClientLog:
            case SettingsField.RetentionMessage:
                return L.i.f("SysLogText_ValDaysFormat", raw);

            case SettingsField.ReceiptPaperMm:
                // The paper width is shown as a plain number with a unit, not through
                // Money.format.
                return $"{raw} mm";

            default:
                // Every field not listed above is shown through Money.format.
                return Money.format(raw);
        }
    }

    public static string getTypeName(int type)
    {
        // Any type value without an arm shows "-".
        return (SystemLogType)type switch
        {
            SystemLogType.Auth => L.i["SysLogText_TypeAuth"],
            SystemLogType.Member => L.i["SysLogText_TypeMember"],
            SystemLogType.Wallet => L.i["SysLogText_TypeWallet"],
            SystemLogType.ChargeRequest => L.i["SysLogText_TypeChargeRequest"],
            SystemLogType.Seat => L.i["SysLogText_TypeSeat"],
            SystemLogType.Order => L.i["SysLogText_TypeOrder"],
            SystemLogType.Combo => L.i["SysLogText_TypeCombo"],
            SystemLogType.FeeSettings => L.i["SysLogText_TypeFeeSettings"],
            SystemLogType.Operation => L.i["SysLogText_TypeOperation"],
            SystemLogType.ClientSettings => L.i["SysLogText_TypeClientSettings"],
            SystemLogType.Worker => L.i["SysLogText_TypeWorker"],
            SystemLogType.Product => L.i["SysLogText_TypeProduct"],
            SystemLogType.System => L.i["SysLogText_TypeSystem"],

            _ => "-"
        };
    }

    /// <summary>
    /// The (bg, fg) hex colors for a log type chip.
    /// </summary>
    public static (string bg, string fg) getTypeColors(int type)
    {
        // Each listed type gets a fixed pair of background and text colors. SystemLogType.System
        // and any unlisted value take the last, fallback pair.
        return (SystemLogType)type switch
        {
            SystemLogType.Auth => ("#E4E8F0", "#44546E"),
            SystemLogType.Member => ("#E5E8FA", "#3B45A0"),
            SystemLogType.Wallet => ("#DFF3E7", "#1F6B3E"),
            SystemLogType.ChargeRequest => ("#EAF3DC", "#4C6B1F"),
            SystemLogType.Seat => ("#E2EDFB", "#1F5FA8"),
            SystemLogType.Order => ("#DDF0F3", "#16626E"),
            SystemLogType.Combo => ("#DCF2EA", "#17715A"),
            SystemLogType.FeeSettings => ("#EDE4F8", "#5B3D8C"),
            SystemLogType.Operation => ("#F8E4F0", "#8C3D6E"),
            SystemLogType.ClientSettings => ("#E1F1F9", "#17607F"),
            SystemLogType.Worker => ("#F1EADF", "#7A5A2B"),
            SystemLogType.Product => ("#FBEADF", "#96501F"),
            _ => ("#EDEFF2", "#5A6B82"),
        };
    }

    /// <summary>Short action name only, used as the report's event column.</summary>
    public static string getActionName(SystemLogAction action)
    {
        // The action name is the part of the format sentence before the first " · ".
        var sentence = getFormat(action);

        // The search is ordinal, so only the exact " · " sequence with its spaces splits the
        // sentence.
        var split = sentence.IndexOf(" · ", System.StringComparison.Ordinal);

        // For a sentence shaped "Name · details {x}", only "Name" is returned. A sentence without
        // the separator is returned whole. The name is not run through substitute, so
        // verifyFormats rejects names with placeholders.
        return split >= 0 ? sentence[..split] : sentence;
    }

    /// <summary>Sensitive actions: emphasized red in the report.</summary>
    public static bool isDanger(int action)
    {
        // Any action without an arm here is not flagged, including any new action added to the
        // enum.
        return (SystemLogAction)action switch
        {
            SystemLogAction.StaffLoginFailed => true,
            SystemLogAction.MemberDelete => true,
            SystemLogAction.ChargeRevoke or SystemLogAction.BonusRevoke or SystemLogAction.Refund => true,
            SystemLogAction.ChargeRejected => true,
            SystemLogAction.SeatForceClose => true,
            SystemLogAction.RestoreRun => true,
            SystemLogAction.FnetImportRun => true,

            // Money with no ongoing session, or a seat left used after its usage ended.
            SystemLogAction.SessionUnpaid => true,
            SystemLogAction.SeatUsedAfterClose => true,

            SystemLogAction.SeatSessionSwitched => true,

            SystemLogAction.SeatIntegrityError => true,

            // A cancellation hands a paid amount back, so it is treated like a refund.
            SystemLogAction.OrderCanceled => true,
            SystemLogAction.ComboCanceled => true,

            // A payment method changed after the money moved.
            SystemLogAction.ChargeMethodChanged => true,
            SystemLogAction.OrderMethodChanged => true,
            SystemLogAction.ComboMethodChanged => true,

            SystemLogAction.ComboDeleted or SystemLogAction.SeatGroupDeleted or SystemLogAction.MemberGroupDeleted
                or SystemLogAction.SeatDeleted or SystemLogAction.StaffDeleted or SystemLogAction.ProductDeleted
                or SystemLogAction.ProductCategoryDeleted or SystemLogAction.ProductUnitDeleted
                or SystemLogAction.ProductSideDeleted => true,
            SystemLogAction.TimeZoneEnforced or SystemLogAction.ClockCorrected
                or SystemLogAction.CounterServiceRepaired or SystemLogAction.CounterServiceUnavailable
                or SystemLogAction.ClockChangeDetected => true,

            SystemLogAction.RemoteSupportRequested or SystemLogAction.RemoteSupportFailed
                or SystemLogAction.RustDeskRestoreFailed => true,

            _ => false
        };
    }

    /// <summary>
    /// Startup check: every action has a type and a format sentence in the dictionary, and every
    /// settings field has a name and a screen.
    /// </summary>
    public static void verifyFormats()
    {
        // Two counters are kept apart: missing text, and structural mismatches. Each problem is
        // also logged one by one, and the final success line is written only if both stay 0.
        int missing = 0;
        int mismatched = 0;

        foreach (SystemLogAction a in System.Enum.GetValues<SystemLogAction>())
        {
            // An action's type is its numeric value divided by 100 with integer division. For
            // example, an action numbered 305 belongs to type 3. This requires actions to be
            // numbered in blocks of 100 per type.
            var type = (int)a / 100;

            // The type check runs for every action. The three sentence checks below are exclusive,
            // so the name check only runs once a real sentence was found.
            if (!System.Enum.IsDefined((SystemLogType)type))
            {
                mismatched++;
                norveRio.wLogger.log($"[SystemLog] Action has no matching type. (action={a}, type={type})");
            }

            var key = getFormatKey(a);
            var format = getFormat(a);

            // An empty key means the action has no arm in getFormatKey.
            if (key.Length == 0 || format.Length == 0)
            {
                missing++;
                norveRio.wLogger.log($"[SystemLog] Missing a sentence format. (action={a})");
            }
            else if (format == key)
            {
                missing++;
                norveRio.wLogger.log($"[SystemLog] The sentence format is missing from the dictionary. " +
                                     $"(action={a}, key={key})");
            }
            else if (getActionName(a).IndexOf('{') >= 0)
            {
                mismatched++;
                norveRio.wLogger.log($"[SystemLog] The action name contains a placeholder. (action={a})");
            }
        }

        foreach (SettingsField field in System.Enum.GetValues<SettingsField>())
        {
            var name = getName(field);

            // A name of "-" means getName has no arm for the field. A name starting with the key
            // prefix means the dictionary echoed the key back.
            if (name == "-" || name.StartsWith("SysLogText_", System.StringComparison.Ordinal))
            {
                missing++;
                norveRio.wLogger.log($"[SystemLog] Missing a settings field name. (field={field})");
            }

            // Every settings field must also be known to SettingsFields.hasAction, or it is
            // counted as a mismatch.
            if (!SettingsFields.hasAction(field))
            {
                mismatched++;
                norveRio.wLogger.log($"[SystemLog] The settings field has no screen. (field={field})");
            }
        }

        // Nothing is logged as a summary when problems were found; only the individual problem
        // lines appear.
        if (missing == 0 && mismatched == 0)
            norveRio.wLogger.log("[SystemLog] Verified sentence formats.");
    }
}
