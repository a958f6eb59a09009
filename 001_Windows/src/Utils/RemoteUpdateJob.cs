/*
 * Runs a remotely requested update in the background and reports each outcome through
 * Prirafen.sendCounterUpdateResponse, using the same id0, id1 and requestId. begin takes the
 * Updater guard synchronously and, on success, hands the work to runAsync on the thread pool.
 * runAsync checks for an update, launches it and waits for it. It releases the guard in its
 * finally block unless the launched process produced no failed steps.
 */
using Lanrenor;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils;

public static class RemoteUpdateJob {
public static void begin(string id0, string id1, uint requestId, CounterUpdateTicket ticket) {
// Only one update may run; a second request gets Busy at once and never reaches runAsync.
if (!Updater.tryEnter()) {
wLogger.log($"[Update] Refused a remote update. Another update is running. " +
$"(by={ticket.managerId}, request={requestId})");
Prirafen.sendCounterUpdateResponse(
id0, id1, requestId, CounterUpdateResult.Busy, 0, 0, "");
return;
}

// Fire-and-forget: runAsync catches its own exceptions and always ends by answering the request.
_ = Task.Run(() => runAsync(id0, id1, requestId, ticket));
}

static async Task runAsync(string id0, string id1, uint requestId, CounterUpdateTicket ticket) {
var keepBusy = false;

try {
wLogger.log($"[Update] Remote update requested. " +
$"(by={ticket.managerId}, request={requestId})");

// Any check result other than Available ends the job here. UpToDate and InvalidResponse keep their
// meaning, and every other result is reported as Unreachable.
var check = await Updater.checkAsync();
if (check.result != Updater.CheckResult.Available) {
var result = check.result switch {
Updater.CheckResult.UpToDate => CounterUpdateResult.UpToDate,
Updater.CheckResult.InvalidResponse => CounterUpdateResult.InvalidResponse,
_ => CounterUpdateResult.Unreachable,
};
wLogger.log($"[Update] Skipped the remote update. (result={result})");
Prirafen.sendCounterUpdateResponse(
id0, id1, requestId, result, 0, 0, "");
return;
}

SystemLog.write(SystemLogAction.CounterUpdateRemoteStarted,
ticket.managerName + " (" + ticket.managerId + ")",
new Dictionary<string, string> { ["version"] = Global.version });
// A null process is reported as LaunchFailed; the finally block still calls Updater.exit.
var process = Updater.launch();
if (process == null) {
Prirafen.sendCounterUpdateResponse(
id0, id1, requestId, CounterUpdateResult.LaunchFailed, 0, 0, "");
return;
}

wLogger.log($"[Update] Started the remote update. (files={check.fileCount}, bytes={check.bytes})");
// Started carries the file count and byte total from the check; the final answer follows only if
// the process reports failed steps.
Prirafen.sendCounterUpdateResponse(
id0, id1, requestId, CounterUpdateResult.Started, check.fileCount, check.bytes, "");

var failedSteps = await Updater.waitFailedAsync(process);
// A null list keeps the guard held: keepBusy makes the finally skip Updater.exit.
if (failedSteps == null) {
keepBusy = true;
return;
}

// The failed step names are joined with ", " into the response text.
Prirafen.sendCounterUpdateResponse(
id0, id1, requestId, CounterUpdateResult.Failed, 0, 0,
string.Join(", ", failedSteps));
}
catch (Exception e) {
wLogger.log(e, "[Update] Failed to run a remote update.");
Prirafen.sendCounterUpdateResponse(
id0, id1, requestId, CounterUpdateResult.Internal, 0, 0, "");
}
finally {
// The guard is released on every path except a wait that returns null.
if (!keepBusy) {
Updater.exit();
}
}
}
}
