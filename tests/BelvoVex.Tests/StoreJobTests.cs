using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BelvoVex.Tests;

/// <summary>매장 관리: 좌석(클라이언트), 배경 화면, 좌석 요금과 그룹, 콤보, 매장 설정(운영·요금 정책·충전 단위·음성), 직원.</summary>
[Collection("CounterDb")]
public sealed class StoreJobTests
{
    private static string newId() => ObjectId.GenerateNewId().ToString();

    // 매장 문서 하나를 만들고 Global.settings.storeId를 그쪽으로 돌린다. 끝나면 되돌리고 지운다.
    private static async Task withStoreAsync(Func<string, Task> body)
    {
        string storeId = newId(), previous = Global.settings.storeId;
        await StoreLocal.insert(new StoreLocal { _id = storeId, name = "Store " + storeId });
        Global.settings.storeId = storeId;
        try
        {
            await body(storeId);
        }
        finally
        {
            Global.settings.storeId = previous;
            await StoreLocal.deleteOneById(storeId);
        }
    }

    [Fact]
    public async Task registeredSeatsBumpTheClientRevisionAndADuplicateIpIsRefused()
    {
        await withStoreAsync(async storeId =>
        {
            // 좌석 편집 창처럼: 연속 IP·번호로 여러 좌석을 한 번에 등록하고 ClientSync에 알린다
            uint start = 0x0A000000u + (uint)Random.Shared.Next(1, 0xFFFF) * 16;
            string groupId = newId();
            var seats = Enumerable.Range(0, 3).Select(i => new ClientLocal
            {
                _storeId = storeId, ip = start + i, number = 9000 + i, name = "PC", _seatGroupId = groupId, registerDate = DateTime.UtcNow,
            }).ToList();
            try
            {
                await ClientLocal.insert(seats, true);
                await ClientSync.onClientsChanged();

                Assert.Equal(1, (await StoreLocal.getById(storeId)).clientRevision);
                Assert.Equal(3, (await ClientLocal.getSeatGroupCountMap())[groupId]);
                List<ClientLocal> stored = (await ClientLocal.getListSortedByIp()).Where(i => i.ip >= start && i.ip < start + 3).ToList();
                Assert.Equal(new[] { 9000, 9001, 9002 }, stored.Select(i => i.number));

                // 같은 IP는 유일 인덱스가 막는다
                await Assert.ThrowsAnyAsync<MongoException>(() => ClientLocal.insert(new ClientLocal { _storeId = storeId, ip = start, number = 9100, name = "dup", registerDate = DateTime.UtcNow }));

                // 좌석 그룹을 지우면 좌석은 미소속이 된다
                await ClientLocal.clearSeatGroup(groupId);
                Assert.False((await ClientLocal.getSeatGroupCountMap()).ContainsKey(groupId));
            }
            finally
            {
                await ClientLocal.deleteMany(ClientLocal.F.Gte(i => i.ip, (long)start) & ClientLocal.F.Lt(i => i.ip, (long)start + 3));
            }
        });
    }

    [Fact]
    public async Task aNewWallpaperRevisionReplacesTheOldFileAndTheStoreRecordsIt()
    {
        string directory = Path.Combine(Path.GetTempPath(), "bv-wallpaper-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string previous = norveRio.wCommon.baseDirectory;
        try
        {
            norveRio.wCommon.baseDirectory = directory;
            await withStoreAsync(async storeId =>
            {
                // 화면 패널처럼: 파일을 다음 리비전으로 쓰고, 매장에 기록하고, 다른 리비전 파일을 지운다
                Assert.True(WallpaperStore.write(1, [1, 2, 3]));
                Assert.True(WallpaperStore.write(2, [4, 5]));
                await StoreLocal.updateOneById(storeId, true, StoreLocal.U.Set(i => i.wallpaperRevision, 2L).Set(i => i.hasWallpaper, true));
                WallpaperStore.deleteOthers(2);

                StoreLocal store = await StoreLocal.getById(storeId);
                Assert.True(store.hasWallpaper);
                Assert.Equal(new byte[] { 4, 5 }, WallpaperStore.read(store.wallpaperRevision));
                Assert.Null(WallpaperStore.read(1));
                // 복원의 이미지 목록도 배경 파일을 알아본다
                Assert.Equal([WallpaperStore.getPath(2)], RestoreService.listImageFiles(WallpaperStore.getDirectory()));

                // 좌석 PC에 알리고 보내는 배경(Prirafen 캐시): 이 리비전의 SHA-1과 크기
                var seatWallpaper = typeof(Prirafen).GetMethod("getWallpaperHash", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
                await Prirafen.refreshClientCacheAsync();
                Assert.Equal((Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(new byte[] { 4, 5 })), 2L), ((string, long))seatWallpaper.Invoke(null, [2L])!);

                // 제거는 모든 배경 파일을 지운다; 파일이 없는 배경 설정은 다음 갱신이 지운다
                WallpaperStore.deleteOthers(0);
                Assert.Empty(Directory.GetFiles(WallpaperStore.getDirectory()));
                await StoreLocal.updateOneById(storeId, true, StoreLocal.U.Set(i => i.wallpaperRevision, 4L));
                await Prirafen.refreshClientCacheAsync();
                store = await StoreLocal.getById(storeId);
                Assert.Equal((false, 5L), (store.hasWallpaper, store.wallpaperRevision));
            });
        }
        finally
        {
            norveRio.wCommon.baseDirectory = previous;
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task seatGroupPricesFollowMemberGroupsAndADeletedSeatGroupLeavesItsCombos()
    {
        string storeId = newId(), tag = Guid.NewGuid().ToString("N")[..8];
        SeatGroup vip = await SeatGroup.insert(storeId, "VIP " + tag);
        SeatGroup standard = await SeatGroup.insert(storeId, "Std " + tag);
        MemberGroup regular = await MemberGroup.insert(storeId, "Regular " + tag);
        MemberGroup gold = await MemberGroup.insert(storeId, "Gold " + tag);
        Combo combo = await Combo.insert(new Combo
        {
            _storeId = storeId, name = "Night " + tag, price = 30000, registerDate = DateTime.UtcNow,
            seatGroups = [new ComboSeatGroup { _seatGroupId = vip._id }, new ComboSeatGroup { _seatGroupId = standard._id }],
        });
        try
        {
            Assert.Equal(vip.sortOrder + 1, standard.sortOrder);
            Assert.True(await SeatGroup.existsName("VIP " + tag));
            Assert.False(await SeatGroup.existsName("VIP " + tag, vip._id));

            await SeatGroup.updatePrices(vip._id, [new SeatGroupPrice { _memberGroupId = regular._id, price = 12000 }, new SeatGroupPrice { _memberGroupId = gold._id, price = 9000 }]);
            Assert.Equal(9000, (await SeatGroup.getById(vip._id)).getPrice(gold._id));

            // 회원 그룹을 지우면 그 그룹의 가격 줄만 빠진다
            await MemberGroup.deleteOneById(gold._id);
            await SeatGroup.removeMemberGroup(gold._id);
            SeatGroup priced = await SeatGroup.getById(vip._id);
            Assert.Equal(0, priced.getPrice(gold._id));
            Assert.Equal(12000, priced.getPrice(regular._id));

            // 좌석 그룹 삭제: 그 그룹을 쓰던 콤보에서 그룹이 빠진다
            Assert.Equal(1, await Combo.countBySeatGroup(vip._id));
            await SeatGroup.deleteOneById(vip._id);
            await Combo.removeSeatGroup(vip._id);
            Combo left = await Combo.getById(combo._id);
            Assert.False(left.hasSeatGroup(vip._id));
            Assert.True(left.hasSeatGroup(standard._id));

            // 순서 바꾸기는 보여준 순서대로 0부터 다시 매긴다
            await SeatGroup.updateSortOrders([standard._id]);
            Assert.Equal(0, (await SeatGroup.getById(standard._id)).sortOrder);
        }
        finally
        {
            await SeatGroup.deleteMany(SeatGroup.F.Eq(i => i._storeId, storeId));
            await MemberGroup.deleteMany(MemberGroup.F.Eq(i => i._storeId, storeId));
            await Combo.deleteOneById(combo._id);
        }
    }

    [Fact]
    public async Task storeSettingsThePanelsSaveComeBackNormalizedForTheSeats()
    {
        await withStoreAsync(async storeId =>
        {
            // 저장 전: 기본값
            StoreLocal fresh = await StoreLocal.getById(storeId);
            Assert.Equal(Money.defaultUnits, fresh.getChargeUnits());
            Assert.Equal(StoreLocal.defaultPauseMinutes, fresh.getPauseMinutes());
            Assert.Equal(CounterVoice.normalize(null), fresh.getCounterVoices());
            Assert.Equal(StoreLocal.defaultClientLanguage, fresh.getReceiptLanguage());

            // 충전 단위·요금 정책·운영·음성·프린터 패널이 StoreLocal에 모아 저장하는 값들
            var updates = new List<UpdateDefinition<StoreLocal>>
            {
                StoreLocal.U.Set(i => i.chargeUnits, new List<long> { 5000, 10000 }),
                StoreLocal.U.Set(i => i.clientMaxCharge, 1_000_000L),
                StoreLocal.U.Set(i => i.minimumCharge, 2000L),
                StoreLocal.U.Set(i => i.graceMinutes, 0),
                StoreLocal.U.Set(i => i.clientPayMethods, new List<int> { (int)PayMethod.Wallet }),
                StoreLocal.U.Set(i => i.pauseMinutes, 500),
                StoreLocal.U.Set(i => i.clientAutoOff, false),
                StoreLocal.U.Set(i => i.counterVoices, new List<int> { 99, (int)VoiceEvent.Message }),
                StoreLocal.U.Set(i => i.receiptLanguage, "ko-kr"),
            };
            await StoreLocal.updateOneById(storeId, true, StoreLocal.U.Combine(updates));

            StoreLocal saved = await StoreLocal.getById(storeId);
            Assert.Equal(new long[] { 5000, 10000 }, saved.getChargeUnits());
            Assert.Equal(1_000_000, saved.getClientMaxCharge());
            Assert.Equal(2000, saved.minimumCharge);
            Assert.Equal(0, saved.getGraceMinutes());
            Assert.Equal(PayMethods.clientDefault, saved.getClientPayMethods()); // 지갑만으로는 좌석에서 못 낸다
            Assert.Equal(StoreLocal.maxPauseMinutes, saved.getPauseMinutes());
            Assert.Equal(-1, saved.getClientAutoOffWire());
            Assert.Equal(new[] { (int)VoiceEvent.Message }, saved.getCounterVoices());
            Assert.Equal("ko-kr", saved.getReceiptLanguage());
        });
    }

    [Fact]
    public async Task aWorkerIsStoredWithAnEncryptedNameAndOnlyKnownPermissions()
    {
        string id = "worker-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // 직원 패널처럼: 이름·전화는 암호화해 넣고 권한은 정리해서 저장한다
            await Account.insert(new Account
            {
                _id = id, pw = Account.hashPassword("pw1"), name = Global.encDec.encryptStr("Lan"),
                phone = Global.encDec.encryptStr("0901"), registrationDate = DateTime.UtcNow,
            });
            await Account.updateOneById(id, false, Account.U.Set(i => i.permissions, Permission.normalize(["wallet.charge", "no.such", "wallet.charge"])));

            Account stored = await Account.getById(id);
            Assert.NotEqual("Lan", stored.name);
            Assert.Equal("Lan", stored.getName());
            Assert.Equal("0901", stored.getPhone());
            Assert.Equal(new[] { "wallet.charge" }, stored.permissions);
            Assert.False(Permission.isAdmin(stored));
            Assert.Equal(id, (await Account.verifyAsync(id, "pw1"))?._id);
        }
        finally
        {
            await Account.deleteOneById(id);
        }
    }

    [Fact]
    public async Task aComboBundleNamesItsProductsAsTheyAreNowAndAComboWithIssuedTicketsIsKept()
    {
        string tag = Guid.NewGuid().ToString("N")[..8];
        var product = new Product { _id = newId(), name = "Coffee " + tag, listPrice = 15000, discount = 5000, _unitId = newId(), registerDate = DateTime.UtcNow };
        await Product.insert(product);
        // 콤보 편집 창처럼: 상품 줄은 담을 때의 이름을 함께 적어 둔다
        var combo = new Combo
        {
            name = "Bundle " + tag, price = 40000, timePrice = 30000, type = (int)ComboType.Duration, durationMinutes = 180,
            sortOrder = await Combo.getNextSortOrder(), registerDate = DateTime.UtcNow,
            seatGroups = [new ComboSeatGroup { _seatGroupId = newId() }],
            products = [new ComboProduct { _productId = product._id, name = "Old coffee", quantity = 2 }],
        };
        await Combo.insert(combo);
        try
        {
            Combo stored = await Combo.getById(combo._id);
            Dictionary<string, Product> map = await ComboBundle.loadProductsAsync([stored]);
            Assert.Equal($"Coffee {tag} ×2", ComboBundle.format(stored, map));
            Assert.Equal(20000, ComboBundle.getListValue(stored.products, map));
            Assert.Equal(30000, stored.getTimePrice());

            // 고쳐 저장할 때 제 이름은 중복이 아니다
            Assert.False(await Combo.existsName(stored.name, stored._id));
            stored.price = 45000;
            await Combo.replaceOne(Combo.Fid(stored._id), false, stored);
            Assert.Equal(45000, (await Combo.getById(combo._id)).price);

            // 발급된 이용권이 있으면 콤보 요금 패널은 지우지 않는다
            Assert.Equal(0, await ComboTicket.countByComboId(combo._id));
            await ComboTicket.C.Database.GetCollection<BsonDocument>("ComboTicket").InsertOneAsync(new BsonDocument { ["_id"] = ObjectId.GenerateNewId(), ["_comboId"] = ObjectId.Parse(combo._id), ["tag"] = tag });
            Assert.Equal(1, await ComboTicket.countByComboId(combo._id));

            // 상품이 지워지면 담을 때의 이름으로 보이고 묶음 줄에서는 빠진다
            await Product.deleteOneById(product._id);
            map = await ComboBundle.loadProductsAsync([stored]);
            Assert.Equal("Old coffee ×2", ComboBundle.format(stored, map));
            Assert.Empty(await ComboBundle.buildLinesAsync(stored));
        }
        finally
        {
            await Product.deleteOneById(product._id);
            await Combo.deleteOneById(combo._id);
            await ComboTicket.C.Database.GetCollection<BsonDocument>("ComboTicket").DeleteManyAsync(new BsonDocument("tag", tag));
        }
    }
}
