using Lanrenor;
using BelvoVex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// Purges the documents that are past their retention period. Every purge is a real delete, so
    /// each job selects its documents by this same filter and deletes them in batches.
    /// </summary>
    public static class PurgeService
    {
        /// <summary>
        /// The documents deleted per batch. The ids are fetched first and each batch deletes by id,
        /// so a document inserted while the job runs is not mistaken for an old one.
        /// </summary>
        private const int _batchSize = 5000;

        /// <summary>
        /// The most documents one job deletes. A month without a purge is then worked off over the
        /// next few runs instead of one long one.
        /// </summary>
        private const int _maxPerRun = 200000;

        /// <summary>
        /// App-error logs are kept a little longer than the other log files, because they exist to
        /// be read after the fact rather than scrolled through.
        /// </summary>
        public const int appLogKeepDays = 60;

        /// <summary>
        /// Thread rebuilds per run.
        /// </summary>
        private const int _maxThreadRebuild = 2000;

        /// <summary>
        /// One sweep at a time. A scheduled purge of a month of logs can take a while, and a second
        /// one started on a timer would find the same documents and delete them twice.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A purge is running.
        /// </summary>
        public static bool isRunning => _gate.CurrentCount == 0;

        /// <summary>
        /// The first day that is kept, in UTC. Buckets are written by <see cref="DateTime.Today"/>
        /// in the server's local time, so the cutoff is taken there too before being converted.
        /// Taking it in UTC directly would let a machine far from UTC purge up to a day of records
        /// a retention period said to keep.
        /// </summary>
        public static DateTime getCutoffUtc(int days)
        {
            return DateTime.Today.AddDays(-days).ToUniversalTime();
        }

        public static FilterDefinition<ChargeRequest> chargeRequestFilter(DateTime cutoffUtc)
        {
            return ChargeRequest.F.Lt(i => i.requestedAt, cutoffUtc) &
                   ChargeRequest.F.Gte(i => i.state, (int)ChargeRequestState.Approved);
        }

        public static FilterDefinition<SystemLog> systemLogFilter(DateTime cutoffUtc)
        {
            return SystemLog.F.Lt(i => i.recordDate, cutoffUtc);
        }

        /// <summary>
        /// A session is kept until it ends, so a session that is still in progress is never
        /// deleted however long ago it started.
        /// </summary>
        public static FilterDefinition<ClientLog> clientLogFilter(DateTime cutoffUtc)
        {
            return ClientLog.F.Lt(i => i.enterDate, cutoffUtc) &
                   ClientLog.F.Ne(i => i.endDate, null);
        }

        public static FilterDefinition<Message> messageFilter(DateTime cutoffUtc)
        {
            //An unread message is kept no matter how old it is.
            return Message.F.Lt(i => i.sentAtUtc, cutoffUtc) &
                   Message.F.Ne(i => i.readAtUtc, null);
        }

        /// <summary>
        /// How many documents a run would delete. Does not delete anything.
        /// </summary>
        public static async Task<PurgeCounts> countAsync(RetentionSettings s)
        {
            PurgeCounts counts = new PurgeCounts();

            counts.appLogFiles = countAppLogs();

            if (!Global.isDbReady)
            {
                return counts;
            }

            try
            {
                counts.chargeRequests = await ChargeRequest.count(chargeRequestFilter(getCutoffUtc(s.getDays(PurgeTarget.ChargeRequest))));
                counts.systemLogs = await SystemLog.count(systemLogFilter(getCutoffUtc(s.getDays(PurgeTarget.SystemLog))));
                counts.clientLogs = await ClientLog.count(clientLogFilter(getCutoffUtc(s.getDays(PurgeTarget.ClientLog))));
                counts.messages = await Message.count(messageFilter(getCutoffUtc(s.getDays(PurgeTarget.Message))));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Purge] Failed to count the expired records.");
            }

            return counts;
        }

        /// <summary>
        /// Deletes the expired documents of the given targets. Returns at once with nothing done
        /// while another purge is running.
        /// </summary>
        public static async Task<PurgeCounts> runAsync(PurgeTrigger trigger, PurgeTarget targets, CancellationToken token = default)
        {
            PurgeCounts counts = new PurgeCounts();

            if (targets == 0)
            {
                return counts;
            }

            if (!await _gate.WaitAsync(0, token))
            {
                return counts;
            }

            DateTime startedAt = DateTime.Now;

            try
            {
                if (targets.HasFlag(PurgeTarget.AppLog))
                {
                    counts.appLogFiles = purgeAppLogs();
                }

                if (Global.isDbReady)
                {
                    RetentionSettings s = Global.settings.retention;

                    if (targets.HasFlag(PurgeTarget.ChargeRequest))
                    {
                        counts.chargeRequests = await deleteAsync(ChargeRequest.C, chargeRequestFilter(getCutoffUtc(s.getDays(PurgeTarget.ChargeRequest))), "charge requests", token);
                    }

                    if (targets.HasFlag(PurgeTarget.SystemLog))
                    {
                        counts.systemLogs = await deleteAsync(SystemLog.C, systemLogFilter(getCutoffUtc(s.getDays(PurgeTarget.SystemLog))), "system logs", token);
                    }

                    if (targets.HasFlag(PurgeTarget.ClientLog))
                    {
                        counts.clientLogs = await deleteAsync(ClientLog.C, clientLogFilter(getCutoffUtc(s.getDays(PurgeTarget.ClientLog))), "client logs", token);
                    }

                    if (targets.HasFlag(PurgeTarget.Message))
                    {
                        DateTime messageCutoff = getCutoffUtc(s.getDays(PurgeTarget.Message));
                        counts.messages = await deleteAsync(Message.C, messageFilter(messageCutoff), "messages", token);

                        if (counts.messages > 0)
                        {
                            await rebuildThreadsAsync(messageCutoff, token);
                        }
                    }
                }

                if (counts.hasAny)
                {
                    TimeSpan elapsed = DateTime.Now - startedAt;
                    wLogger.log("[Purge] Swept expired records. (chargeRequests=" + counts.chargeRequests +
                                ", systemLogs=" + counts.systemLogs + ", clientLogs=" + counts.clientLogs +
                                ", messages=" + counts.messages +
                                ", appLogFiles=" + counts.appLogFiles + ", elapsed=" + (int)elapsed.TotalSeconds + "s" +
                                ", trigger=" + trigger + ")");
                    SystemLog.write(
                        SystemLogAction.LogPurgeRun,
                        null,
                        null,
                        new Dictionary<string, long>
                        {
                            ["chargeRequests"] = counts.chargeRequests,
                            ["systemLogs"] = counts.systemLogs,
                            ["clientLogs"] = counts.clientLogs,
                            ["messages"] = counts.messages,
                            ["appLogFiles"] = counts.appLogFiles
                        },
                        null,
                        null,
                        SystemLogRef.None,
                        null,
                        null,
                        null,
                        trigger == PurgeTrigger.Scheduled
                    );
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Purge] Failed to sweep expired records.");
            }
            finally
            {
                _gate.Release();
            }

            return counts;
        }

        /// <summary>
        /// Deletes the documents of one job in batches by id. A failure is logged and the number
        /// deleted so far is returned.
        /// </summary>
        private static async Task<long> deleteAsync<T>(IMongoCollection<T> collection, FilterDefinition<T> filter, string label, CancellationToken token)
        {
            long deleted = 0;

            try
            {
                ProjectionDefinition<T> projection = Builders<T>.Projection.Include("_id");

                while (deleted < _maxPerRun && !token.IsCancellationRequested)
                {
                    List<BsonDocument> docs = await collection.Find(filter).Project(projection).Limit(_batchSize).ToListAsync(token);

                    if (docs.Count == 0)
                    {
                        break;
                    }

                    BsonArray ids = new BsonArray(docs.Select(i => i["_id"]));
                    DeleteResult result = await collection.DeleteManyAsync(new BsonDocument("_id", new BsonDocument("$in", ids)), token);

                    if (result.DeletedCount == 0)
                    {
                        //The ids were read a moment ago, so every one of them should go. If none
                        //did, looping again would only spin.
                        wLogger.log("[Purge] Matched " + docs.Count + " expired " + label + " but deleted none. Stopped.");
                        break;
                    }

                    deleted += result.DeletedCount;

                    if (docs.Count < _batchSize)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Purge] Failed to delete expired " + label + ". (deleted=" + deleted + ")");
            }

            return deleted;
        }

        /// <summary>
        /// Rebuilds the thread documents of the conversations just purged, and removes the threads
        /// that no longer hold any message.
        /// </summary>
        private static async Task rebuildThreadsAsync(DateTime cutoffUtc, CancellationToken token)
        {
            int removed = 0;

            try
            {
                List<MessageThread> threads = await MessageThread.getList(MessageThread.F.Lt(i => i.lastAtUtc, cutoffUtc), null, null, 0, _maxThreadRebuild);

                foreach (MessageThread thread in threads)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    if (string.IsNullOrEmpty(thread._id))
                    {
                        continue;
                    }

                    if (await Message.getLast(thread._id) == null)
                    {
                        await MessageThread.deleteOneById(thread._id);
                        removed++;
                        continue;
                    }

                    await MessageService.rebuildThreadAsync(thread._id);
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Purge] Failed to rebuild message threads.");
            }

            if (removed == 0)
            {
                return;
            }

            try
            {
                await MessageCache.loadAsync();
                wLogger.log("[Purge] Removed empty message threads. (count=" + removed + ")");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Purge] Failed to reload the message cache.");
            }
        }

        /// <summary>
        /// How many app-error logs a run would delete.
        /// </summary>
        public static int countAppLogs()
        {
            return sweepAppLogs(false);
        }

        /// <summary>
        /// Deletes the app-error logs past their retention period.
        /// </summary>
        public static int purgeAppLogs()
        {
            return sweepAppLogs(true);
        }

        /// <summary>
        /// App-error logs are read from the <c>_logs</c> directory, each dated by its file name.
        /// Files whose name carries no date are left alone.
        /// </summary>
        private static int sweepAppLogs(bool deletes)
        {
            int count = 0;

            try
            {
                string dir = Path.Combine(wCommon.baseDirectory, "_logs");

                if (!Directory.Exists(dir))
                {
                    return 0;
                }

                DateTime cutoff = DateTime.Today.AddDays(-appLogKeepDays);

                foreach (string file in Directory.GetFiles(dir, "*.log"))
                {
                    if (!tryParseLogDate(Path.GetFileNameWithoutExtension(file), out DateTime date))
                    {
                        continue;
                    }

                    if (date >= cutoff)
                    {
                        continue;
                    }

                    if (!deletes)
                    {
                        count++;
                        continue;
                    }

                    try
                    {
                        File.Delete(file);
                        count++;
                    }
                    catch (Exception ex)
                    {
                        wLogger.log(ex, "[Purge] Failed to delete an old app log. (" + Path.GetFileName(file) + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Purge] Failed to sweep old app logs.");
            }

            return count;
        }

        /// <summary>
        /// A log file's name ends with a space followed by its date as <c>yyyy-MM-dd</c>.
        /// </summary>
        private static bool tryParseLogDate(string name, out DateTime at)
        {
            at = default;

            if (name.Length < 11 || name[name.Length - 11] != ' ')
            {
                return false;
            }

            return DateTime.TryParseExact(name.Substring(name.Length - 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out at);
        }

        /// <summary>
        /// A one-line summary of what a purge deleted.
        /// </summary>
        public static string describe(PurgeCounts counts)
        {
            List<string> parts = new List<string>();

            if (counts.chargeRequests > 0)
            {
                parts.Add(L.i.f("SysRetention_PurgedChargeRequestFormat", Money.format(counts.chargeRequests)));
            }

            if (counts.systemLogs > 0)
            {
                parts.Add(L.i.f("SysRetention_PurgedSystemLogFormat", Money.format(counts.systemLogs)));
            }

            if (counts.clientLogs > 0)
            {
                parts.Add(L.i.f("SysRetention_PurgedClientLogFormat", Money.format(counts.clientLogs)));
            }

            if (counts.sessions > 0)
            {
                parts.Add(L.i.f("SysRetention_PurgedSessionFormat", Money.format(counts.sessions)));
            }

            if (counts.messages > 0)
            {
                parts.Add(L.i.f("SysRetention_PurgedMessageFormat", Money.format(counts.messages)));
            }

            if (counts.appLogFiles > 0)
            {
                parts.Add(L.i.f("SysRetention_PurgedAppLogFormat", Money.format(counts.appLogFiles)));
            }

            return parts.Count > 0 ? string.Join(" · ", parts) : L.i["SysRetention_PurgedNone"];
        }
    }
}
