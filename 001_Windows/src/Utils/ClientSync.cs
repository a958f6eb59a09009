using System.Net;
using MongoDB.Driver;
using norveRio;
using BelvoVex.Models;

namespace BelvoVex.Utils;

/// <summary>
/// Pushes this counter's client list (_id, ip, number, name, mac, registerDate) to central.
/// One-way: this counter only sends the list.
/// </summary>
public static class ClientSync
{
    /// <summary>
    /// Guards against two overlapping pushes; a push that starts while another one is
    /// still in flight is skipped. Begins at 0. Uses 'Interlocked' atomically.
    /// </summary>
    private static int _running;

    /// <summary>
    /// Bumps the client revision and pushes the list right away after a client change.
    /// </summary>
    public static async Task onClientsChanged()
    {
        try
        {
            string? storeId = Global.settings.storeId;
            if (!string.IsNullOrEmpty(storeId))
            {
                await StoreLocal.updateOneById(storeId, true, StoreLocal.U
                    .Inc(
                        i => i.clientRevision, 1));
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[ClientSync] Failed to bump client revision.");
        }

        Prirafen.refreshClientCacheAsync();

        _ = pushAsync(allowEmpty: true);
    }

    public static async Task pushAsync(bool allowEmpty)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return;
        }

        try
        {
            if (!Global.isDbReady)
            {
                return;
            }

            // Skipping (rather than pushing an empty id) avoids sending central a list
            // it can't attribute to any store.
            string? counterId = Global.settings.counterId;
            string? storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(counterId) || string.IsNullOrEmpty(storeId))
            {
                return;
            }

            string mac = DeviceAuth.getMac();
            if (string.IsNullOrEmpty(mac))
            {
                return;
            }

            var clients = await ClientLocal.getListSortedByIp();
            if (clients.Count == 0 && !allowEmpty)
            {
                return;
            }

            // This counter only reports its own latest client revision.
            StoreLocal? store = await StoreLocal.getById(storeId);
            long clientRevision = store?.clientRevision ?? 0;

            var data = new
            {
                counterId,
                mac,
                clientRevision,
                clients = clients.Select(i => new
                {
                    _id = i._id,
                    ip = i.ip,
                    number = i.number,
                    name = i.name,
                    mac = i.mac,
                    registerDate = i.registerDate
                })
            };

            wHttpClientContext context = new()
            {
                requestTimeout = 10000,
                requestContent = Global.encDec.encryptCompressStr(
                    wJson.serialize(data, false))
            };

            await wHttpClient.request(
                Uri.UriSchemeHttp,
                Global.domainSet,
                "/Counter/ClientSync",
                (HttpStatusCode sc) => sc is HttpStatusCode.OK
                    or HttpStatusCode.BadRequest
                    or HttpStatusCode.NotFound
                    or HttpStatusCode.Conflict
                    or HttpStatusCode.Locked,
                context);

            if (context.responseStatusCode == HttpStatusCode.OK)
            {
                wLogger.log(
                    $"[ClientSync] Pushed clients to central. " +
                    $"(count={clients.Count}, clientRevision={clientRevision})");
            }
            else
            {
                wLogger.log(
                    $"[ClientSync] Failed to push clients. " +
                    $"(status={(int)context.responseStatusCode}, count={clients.Count})");
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[ClientSync] Failed to push clients to central.");
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }
}
