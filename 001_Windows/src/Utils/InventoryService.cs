using BelvoVex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norveRio;
using static norveRio.wCollectionBase2<BelvoVex.Models.ProductStock>;
using LogCollection = norveRio.wCollectionBase2<BelvoVex.Models.InventoryLog>;

namespace BelvoVex.Utils
{
    /// <summary>
    /// The inventory service. Every change applies a pair of product stock and inventory log together.
    /// </summary>
    /// <remarks>
    /// No multi-document transactions are used: each change is an atomic update of the stock document, followed by the log insert,
    /// and the stock change is rolled back if the log insert fails.
    ///
    /// Receipts and returns are conditional: FindOneAndUpdate filters so that the warehouse stays within 0 and the upper bound,
    /// even under concurrent changes. When the condition fails, the operation is refused with nothing applied.
    /// </remarks>
    public static class InventoryService
    {
        /// <summary>Log types of sale deductions.</summary>
        private static readonly int[] _saleTypes = [(int)InventoryLogType.Sale, (int)InventoryLogType.Gift, (int)InventoryLogType.ComboGift];

        /// <summary>Reverse types of sale and gift.</summary>
        private static readonly int[] _cancelTypes = [(int)InventoryLogType.SaleCancel, (int)InventoryLogType.GiftCancel, (int)InventoryLogType.ComboGiftCancel];

        #region ========== Initialize the stock document ==========

        /// <summary>
        /// Creates the product stock document with the product _id if it does not exist (warehouse 0, display 0).
        /// Does nothing if it already exists.
        /// </summary>
        /// <remarks>
        /// The product _id itself is the stock _id (1:1), so upsert by _id makes this race-safe.
        /// </remarks>
        public static Task ensureStockAsync(string _productId)
        {
            UpdateDefinition<ProductStock> update = U
                .SetOnInsert(i => i._storeId, emptyToNull(Global.settings.storeId))
                .SetOnInsert(i => i.warehouseQty, (long)0)
                .SetOnInsert(i => i.displayQty, (long)0)
                .SetOnInsert(i => i.updateDate, DateTime.UtcNow);

            return updateOneById(_productId, isUpsert: true, update);
        }

        #endregion

        #region ========== Manual add/adjust (an inventory management action per type) ==========

        /// <summary>
        /// Applies an inventory management action. Everything except display relocation is an addition/change against the warehouse.
        /// </summary>
        public static async Task<InventoryResult> applyAsync(InventoryLogType type, string _productId, long inputValue, string note)
        {
            if (string.IsNullOrEmpty(_productId)) return InventoryResult.fail(InventoryFailReason.ProductNotFound);

            if (inputValue < 0 || inputValue > 9999999L) return InventoryResult.fail(InventoryFailReason.InvalidValue);

            Product product;

            try
            {
                product = await wCollectionBase2<Product>.getById(_productId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to read the product. (productId={_productId})");
                return InventoryResult.fail(InventoryFailReason.DbError);
            }

            if (product == null) return InventoryResult.fail(InventoryFailReason.ProductNotFound);

            // A box receipt converts to pieces (inputValue * unitsPerBox). The snapshot is stored on the log and the
            // overflow check uses the converted quantity.
            int unitsPerBox = 0;
            long quantity = inputValue;

            if (type == InventoryLogType.ReceiveBox)
            {
                unitsPerBox = product.unitsPerBox;

                if (unitsPerBox <= 0) return InventoryResult.fail(InventoryFailReason.NoUnitsPerBox);

                quantity = inputValue * unitsPerBox;
                if (quantity > 9999999L) return InventoryResult.fail(InventoryFailReason.InvalidValue);
            }

            try
            {
                await ensureStockAsync(_productId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to prepare the stock document. (productId={_productId})");
                return InventoryResult.fail(InventoryFailReason.DbError);
            }

            switch (type)
            {
                // Receipt: +quantity
                case InventoryLogType.ReceivePiece:
                case InventoryLogType.ReceiveBox:
                    return await incAsync(type, product, inputValue, unitsPerBox, quantity, note);

                // Return: -quantity (conditional)
                case InventoryLogType.Return:
                    return await incAsync(type, product, inputValue, unitsPerBox: 0, delta: -quantity, note);

                // Stock-take: set the warehouse to the value as seen (regardless of the current stock)
                case InventoryLogType.StockTake:
                    return await setAsync(type, product, inputValue, note);

                // Display relocation: the warehouse moves with display (stays so that the total is unchanged)
                case InventoryLogType.DisplaySet:
                    return await relocateDisplayAsync(product, inputValue, note);

                default:
                    return InventoryResult.fail(InventoryFailReason.InvalidValue);
            }
        }

        /// <summary>
        /// Adds/subtracts to/from the warehouse. Fails with Insufficient if it makes it negative (conditional update).
        /// </summary>
        private static async Task<InventoryResult> incAsync(InventoryLogType type, Product product, long inputValue, int unitsPerBox, long delta, string note)
        {
            if (delta == 0)
                return InventoryResult.fail(InventoryFailReason.InvalidValue);

            // Filter: the warehouse does not go below 0 after the change, and does not exceed the upper bound (conditional so it cannot exceed under concurrency)
            FilterDefinition<ProductStock> filter = Fid(product._id);
            filter &= delta < 0
                ? F.Gte(i => i.warehouseQty, -delta)
                : F.Lte(i => i.warehouseQty, 9999999L - delta);

            UpdateDefinition<ProductStock> update = U
                .Inc(i => i.warehouseQty, delta)
                .Set(i => i.updateDate, DateTime.UtcNow);

            ProductStock after;

            try
            {
                after = await C.FindOneAndUpdateAsync(filter, update, new FindOneAndUpdateOptions<ProductStock>
                {
                    ReturnDocument = ReturnDocument.After
                });
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to update the stock. (productId={product._id}, type={type})");
                return InventoryResult.fail(InventoryFailReason.DbError);
            }

            if (after == null)
                return InventoryResult.fail(delta < 0 ? InventoryFailReason.Insufficient : InventoryFailReason.Overflow);

            if (!await writeLogAsync(buildLog(type, product, inputValue, unitsPerBox, delta, displayDelta: 0, after.warehouseQty, after.displayQty, note)))
            {
                await rollbackIncAsync(product._id, delta); // Roll back the stock change if the log fails
                return InventoryResult.fail(InventoryFailReason.DbError);
            }

            wLogger.log($"[Inventory] Applied a stock change. (productId={product._id}, name={product.name}, " +
                $"type={type}, input={inputValue}, delta={delta}, warehouse={after.warehouseQty})");

            return InventoryResult.ok(after.warehouseQty, after.displayQty);
        }

        /// <summary>
        /// Directly sets the warehouse to a value as seen during stock-take.
        /// </summary>
        private static async Task<InventoryResult> setAsync(InventoryLogType type, Product product, long value, string note)
        {
            UpdateDefinition<ProductStock> update = U.Set(i => i.warehouseQty, value).Set(i => i.updateDate, DateTime.UtcNow);
            ProductStock before;

            try
            {
                // Before-snapshot: use before.warehouseQty for the log delta and for rollback
                before = await C.FindOneAndUpdateAsync(Fid(product._id), update, new FindOneAndUpdateOptions<ProductStock>
                {
                    ReturnDocument = ReturnDocument.Before
                });
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to set the stock. (productId={product._id}, type={type})");
                return InventoryResult.fail(InventoryFailReason.DbError);
            }

            if (before == null) return InventoryResult.fail(InventoryFailReason.DbError); // Document initialized beforehand, so normally unreachable

            long warehouseDelta = value - before.warehouseQty;

            if (!await writeLogAsync(buildLog(type, product, value, unitsPerBox: 0, warehouseDelta, displayDelta: 0, value, before.displayQty, note)))
            {
                await rollbackSetAsync(product._id, before.warehouseQty); // Restore the warehouse value as before if the log fails
                return InventoryResult.fail(InventoryFailReason.DbError);
            }

            wLogger.log($"[Inventory] Applied a stock change. (productId={product._id}, name={product.name}, " +
                $"type={type}, input={value}, warehouseDelta={warehouseDelta})");

            return InventoryResult.ok(value, before.displayQty);
        }

        /// <summary>
        /// Display relocation: display = value, warehouse = w+d - value. The total stays the same.
        /// Fails if the total cannot cover the display value (checked in the filter, since a concurrent sale may change it).
        /// </summary>
        private static async Task<InventoryResult> relocateDisplayAsync(Product product, long value, string note)
        {
            // New warehouse value = (warehouse + display) - value
            BsonDocument newWarehouse = new BsonDocument("$subtract", new BsonArray { new BsonDocument("$add", new BsonArray { "$warehouseQty", "$displayQty" }), value });

            FilterDefinition<ProductStock> filter = Fid(product._id)
                & (FilterDefinition<ProductStock>)new BsonDocument("$expr", new BsonDocument("$and", new BsonArray
                {
                    new BsonDocument("$gte", new BsonArray { newWarehouse, (long)0 }),
                    new BsonDocument("$lte", new BsonArray { newWarehouse, 9999999L })
                }));

            // Pipeline update so the warehouse is computed from the current field values
            UpdateDefinition<ProductStock> update = U.Pipeline(PipelineDefinition<ProductStock, ProductStock>.Create(new BsonDocument("$set", new BsonDocument
            {
                { nameof(ProductStock.displayQty), value },
                { nameof(ProductStock.warehouseQty), newWarehouse }, // total = warehouse + display is unchanged
                { nameof(ProductStock.updateDate), DateTime.UtcNow }
            })));

            ProductStock before;

            try
            {
                before = await updateAndGet(filter, isUpsert: false, getBefore: true, update); // Original snapshot for the log delta and rollback
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to relocate the display stock. (productId={product._id})");
                return InventoryResult.fail(InventoryFailReason.DbError);
            }

            if (before == null) return InventoryResult.fail(InventoryFailReason.Insufficient); // Total too small to accommodate display (a sale may have changed it to another total)

            long displayDelta = value - before.displayQty;
            long warehouseDelta = -displayDelta; // Total unchanged
            long warehouseAfter = before.warehouseQty + warehouseDelta;

            if (!await writeLogAsync(buildLog(InventoryLogType.DisplaySet, product, value, unitsPerBox: 0, warehouseDelta, displayDelta,
                warehouseAfter, displayAfter: value, note)))
            {
                await rollbackRelocateAsync(product._id, before.warehouseQty, before.displayQty); // Restore the original distribution if the log fails
                return InventoryResult.fail(InventoryFailReason.DbError);
            }

            wLogger.log($"[Inventory] Relocated the display stock. (productId={product._id}, name={product.name}, " +
                $"input={value}, warehouseDelta={warehouseDelta}, displayDelta={displayDelta})");

            return InventoryResult.ok(warehouseAfter, value);
        }

        #endregion

        #region ========== Sales deduction and reversal ==========

        public readonly struct SaleLine
        {
            public string _productId { get; init; }
            public string name { get; init; }
            public long quantity { get; init; }
            public bool displayFirst { get; init; } // Deduct from display first, then from the warehouse
        }

        /// <summary>
        /// Deducts stock for each line of a completed (or gifted, received-gifted) order. Each line is applied together with one log.
        /// If a line fails, the already applied lines are rolled back and false is returned.
        /// This method does not judge the reason for a shortfall: shortfalls are never blocked, and negative stock is recorded instead.
        /// </summary>
        public static async Task<bool> applySaleAsync(string _orderId, IEnumerable<SaleLine> lines, Lanrenor.ProductOrderKind kind)
        {
            // Applied lines (warehouse/display applied values per productId): used for rolling back on mid-course failure
            List<(string _productId, long warehouseDelta, long displayDelta)> applied = new();
            DateTime startDate = DateTime.UtcNow;

            InventoryLogType type = kind switch
            {
                Lanrenor.ProductOrderKind.CounterGift => InventoryLogType.Gift,
                Lanrenor.ProductOrderKind.ComboGift => InventoryLogType.ComboGift,
                _ => InventoryLogType.Sale
            };

            foreach (SaleLine line in lines)
            {
                if (string.IsNullOrEmpty(line._productId) || line.quantity <= 0) continue; // Manually added items are not linked to product stock

                (bool ok, long warehouseDelta, long displayDelta) = await deductSaleLineAsync(type, _orderId, line._productId, line.name, line.quantity, line.displayFirst);

                if (!ok)
                {
                    foreach ((string appliedProductId, long appliedWarehouseDelta, long appliedDisplayDelta) in applied)
                        await rollbackIncBothAsync(appliedProductId, appliedWarehouseDelta, appliedDisplayDelta); // Roll back up to the point of failure

                    if (applied.Count > 0)
                    {
                        try
                        {
                            await LogCollection.C.DeleteManyAsync(LogCollection.F.Eq(i => i._orderId, emptyToNull(_orderId))
                                & LogCollection.F.Eq(i => i.type, (int)type)
                                & LogCollection.F.In(i => i._productId, applied.Select(a => a._productId))
                                & LogCollection.F.Gte(i => i.recordDate, startDate));
                        }
                        catch (Exception ex)
                        {
                            wLogger.log(ex, $"[Inventory] Failed to remove sale logs of rolled back lines. Reconcile this order. (orderId={_orderId})");
                        }
                    }

                    return false;
                }

                applied.Add((line._productId, warehouseDelta, displayDelta));
            }

            return true;
        }

        /// <summary>
        /// Reverses stock for each cancelled line of the order, using the deltas recorded by the original deduction.
        /// Lines whose cancel-type log of the same order already exists are considered already applied and are skipped (they must not be done twice).
        /// </summary>
        public static async Task<bool> reverseSaleAsync(string _orderId)
        {
            if (string.IsNullOrEmpty(_orderId)) return true; // Does not participate in stock management

            // Skip duplicates
            List<InventoryLog> logs;
            List<InventoryLog> cancelLogs;

            try
            {
                cancelLogs = await LogCollection.getList(LogCollection.F.Eq(i => i._orderId, _orderId) & LogCollection.F.In(i => i.type, _cancelTypes));

                // Take the delta from the deduction log (accurately reverses the deduction that actually applied, warehouse first/display first
                // and insufficient stock included)
                logs = await LogCollection.getList(LogCollection.F.Eq(i => i._orderId, _orderId) & LogCollection.F.In(i => i.type, _saleTypes));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to load sale logs for a reversal. (orderId={_orderId})");
                return false;
            }

            if (logs.Count == 0) return true; // No deduction was applied either (applied before stock management existed/a non-existent product)

            bool isOk = true;

            foreach (InventoryLog log in logs)
            {
                if (string.IsNullOrEmpty(log._productId) || (log.warehouseDelta == 0 && log.displayDelta == 0)) continue;

                int doneIndex = cancelLogs.FindIndex(c => c._productId == log._productId
                    && c.warehouseDelta == -log.warehouseDelta && c.displayDelta == -log.displayDelta);

                if (doneIndex >= 0)
                {
                    cancelLogs.RemoveAt(doneIndex);
                    wLogger.log($"[Inventory] Skipped a duplicate sale reversal. (orderId={_orderId}, productId={log._productId})");
                    continue;
                }

                InventoryLogType cancelType = (InventoryLogType)log.type switch
                {
                    InventoryLogType.Gift => InventoryLogType.GiftCancel,
                    InventoryLogType.ComboGift => InventoryLogType.ComboGiftCancel,
                    _ => InventoryLogType.SaleCancel
                };

                if (!await restoreSaleLineAsync(cancelType, _orderId, log._productId, log.productName,
                        -(log.warehouseDelta + log.displayDelta), log.warehouseDelta, log.displayDelta))
                    isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Applies a deduction to a single product (warehouse or display first, and the remainder crosses over to the other side).
        /// The chosen side is deducted down to 0 at most; the remainder comes off the other side, which may go negative.
        ///   warehouse first: if the warehouse covers all, warehouseDelta=-q / displayDelta=0; if the warehouse is short, warehouseDelta=-w / displayDelta=-(q-w).
        ///   displayFirst: if the display covers all, displayDelta=-q / warehouseDelta=0; if the display is short, displayDelta=-d / warehouseDelta=-(q-d).
        /// </summary>
        /// <returns>ok=false: DB failure. On failure nothing remains applied.</returns>
        private static async Task<(bool ok, long warehouseDelta, long displayDelta)> deductSaleLineAsync(
            InventoryLogType type, string _orderId, string _productId, string productName, long quantity, bool displayFirst)
        {
            try
            {
                await ensureStockAsync(_productId);

                // Subtract from the primary side as much as it holds (clamped at 0); the remainder is subtracted from the other side.
                string first = displayFirst ? nameof(ProductStock.displayQty) : nameof(ProductStock.warehouseQty);
                string second = displayFirst ? nameof(ProductStock.warehouseQty) : nameof(ProductStock.displayQty);
                string firstExpr = "$" + first;
                string secondExpr = "$" + second;

                BsonDocument deduction = new BsonDocument("$min", new BsonArray
                {
                    quantity,
                    new BsonDocument("$max", new BsonArray { firstExpr, (long)0 })
                });

                // second's new value = second - (quantity - deduction)
                BsonDocument residual = new BsonDocument("$subtract", new BsonArray { quantity, deduction });

                // Pipeline update so both sides are computed atomically from the current field values
                UpdateDefinition<ProductStock> update = U.Pipeline(PipelineDefinition<ProductStock, ProductStock>.Create(new BsonDocument("$set", new BsonDocument
                {
                    { first, new BsonDocument("$subtract", new BsonArray { firstExpr, deduction }) },
                    { second, new BsonDocument("$subtract", new BsonArray { secondExpr, residual }) },
                    { nameof(ProductStock.updateDate), DateTime.UtcNow }
                })));

                // Before-snapshot: the applied deltas are recomputed from the values the update saw.
                ProductStock before = await updateAndGet(Fid(_productId), isUpsert: false, getBefore: true, update);

                if (before == null)
                {
                    wLogger.log($"[Inventory] Missing a stock document on a sale. (productId={_productId}, type={type})");
                    return (false, 0, 0);
                }

                long firstBefore = displayFirst ? before.displayQty : before.warehouseQty; // Primary side before the change
                long deducted = Math.Min(quantity, Math.Max(firstBefore, 0)); // Actually deducted from the primary side
                long shortfall = quantity - deducted;                         // Taken from the other side
                long warehouseDelta = displayFirst ? -shortfall : -deducted;
                long displayDelta = displayFirst ? -deducted : -shortfall;
                long warehouseAfter = before.warehouseQty + warehouseDelta;
                long displayAfter = before.displayQty + displayDelta;

                InventoryLog log = new InventoryLog
                {
                    _id = ObjectId.GenerateNewId().ToString(),
                    _storeId = emptyToNull(Global.settings.storeId),
                    _productId = _productId,
                    productName = productName,
                    type = (int)type,
                    inputValue = quantity,
                    warehouseDelta = warehouseDelta,
                    displayDelta = displayDelta,
                    warehouseAfter = warehouseAfter,
                    displayAfter = displayAfter,
                    _counterAccountId = Global.currentAccount?._id,
                    _orderId = emptyToNull(_orderId),
                    recordDate = DateTime.UtcNow
                };

                if (!await writeLogAsync(log))
                {
                    await rollbackIncBothAsync(_productId, warehouseDelta, displayDelta); // Roll back the change if the log fails
                    return (false, 0, 0);
                }

                wLogger.log($"[Inventory] Applied a sale stock change. (productId={_productId}, name={productName}, " +
                    $"type={type}, warehouseDelta={warehouseDelta}, displayDelta={displayDelta})");

                return (true, warehouseDelta, displayDelta);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to apply a sale stock change. (productId={_productId}, type={type})");
                return (false, 0, 0);
            }
        }

        /// <summary>
        /// Applies the reverse delta (inverse of warehouseDelta/displayDelta from the original deduction) to a single product
        /// and records a reversal log (type=cancelType, original delta recorded as a positive number / original after value).
        /// </summary>
        private static async Task<bool> restoreSaleLineAsync(InventoryLogType cancelType, string _orderId,
            string _productId, string productName, long inputValue, long warehouseDelta, long displayDelta)
        {
            try
            {
                await ensureStockAsync(_productId);

                UpdateDefinition<ProductStock> update = U
                    .Inc(i => i.warehouseQty, -warehouseDelta) // Reverse the delta of the original deduction by adding warehouse and display
                    .Inc(i => i.displayQty, -displayDelta)
                    .Set(i => i.updateDate, DateTime.UtcNow);

                ProductStock after = await C.FindOneAndUpdateAsync(Fid(_productId), update, new FindOneAndUpdateOptions<ProductStock>
                {
                    ReturnDocument = ReturnDocument.After
                });

                if (after == null)
                {
                    wLogger.log($"[Inventory] Missing a stock document on a sale reversal. (productId={_productId}, type={cancelType})");
                    return false;
                }

                InventoryLog log = new InventoryLog
                {
                    _id = ObjectId.GenerateNewId().ToString(),
                    _storeId = emptyToNull(Global.settings.storeId),
                    _productId = _productId,
                    productName = productName,
                    type = (int)cancelType,
                    inputValue = inputValue,
                    warehouseDelta = -warehouseDelta, // Deltas of the reversal log are positive numbers of the amount returned
                    displayDelta = -displayDelta,
                    warehouseAfter = after.warehouseQty,
                    displayAfter = after.displayQty,
                    _counterAccountId = Global.currentAccount?._id,
                    _orderId = emptyToNull(_orderId),
                    recordDate = DateTime.UtcNow
                };

                if (!await writeLogAsync(log))
                {
                    await rollbackIncBothAsync(_productId, -warehouseDelta, -displayDelta); // Reverse and restore
                    return false;
                }

                wLogger.log($"[Inventory] Reversed a sale stock change. (productId={_productId}, name={productName}, " +
                    $"type={cancelType}, warehouseDelta={-warehouseDelta}, displayDelta={-displayDelta})");

                return true;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to reverse a sale stock change. (productId={_productId}, type={cancelType})");
                return false;
            }
        }

        #endregion

        private static InventoryLog buildLog(InventoryLogType type, Product product, long inputValue, int unitsPerBox,
            long warehouseDelta, long displayDelta, long warehouseAfter, long displayAfter, string note)
        {
            bool isReceive = type == InventoryLogType.ReceivePiece || type == InventoryLogType.ReceiveBox;

            return new InventoryLog
            {
                _id = ObjectId.GenerateNewId().ToString(),
                _storeId = emptyToNull(Global.settings.storeId),
                _productId = product._id,
                productName = product.name,
                type = (int)type,
                inputValue = inputValue,
                unitsPerBox = unitsPerBox, // 0 except for box receipt
                unitCost = isReceive ? product.costPrice : 0,
                warehouseDelta = warehouseDelta,
                displayDelta = displayDelta,
                warehouseAfter = warehouseAfter,
                displayAfter = displayAfter,
                _counterAccountId = Global.currentAccount?._id,
                note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                recordDate = DateTime.UtcNow
            };
        }

        private static async Task<bool> writeLogAsync(InventoryLog log)
        {
            try
            {
                await wCollectionBase2<InventoryLog>.insert(log);
                return true;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to record a stock change. (productId={log._productId}, type={log.type})");
                return false;
            }
        }

        // The rollback swallows its own exceptions and only logs them (so the original failure does not get covered by a rollback failure)
        private static async Task rollbackIncAsync(string _productId, long delta)
        {
            try
            {
                await updateOneById(_productId, isUpsert: false, U.Inc(i => i.warehouseQty, -delta).Set(i => i.updateDate, DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to roll back a stock change. Reconcile this product. (productId={_productId})");
            }
        }

        /// <summary>
        /// Restores both the warehouse and the display by adding the applied actual delta in the reverse direction
        /// (displayFirst deduction affects display first, so the warehouse-only formula of rollbackIncAsync is not enough).
        /// </summary>
        private static async Task rollbackIncBothAsync(string _productId, long warehouseDelta, long displayDelta)
        {
            try
            {
                await updateOneById(_productId, isUpsert: false, U
                    .Inc(i => i.warehouseQty, -warehouseDelta)
                    .Inc(i => i.displayQty, -displayDelta)
                    .Set(i => i.updateDate, DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to roll back a sale stock change. Reconcile this product. (productId={_productId})");
            }
        }

        private static async Task rollbackSetAsync(string _productId, long warehouseValue)
        {
            try
            {
                await updateOneById(_productId, isUpsert: false, U.Set(i => i.warehouseQty, warehouseValue).Set(i => i.updateDate, DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to roll back a stock change. Reconcile this product. (productId={_productId})");
            }
        }

        private static async Task rollbackRelocateAsync(string _productId, long warehouseValue, long displayValue)
        {
            try
            {
                await updateOneById(_productId, isUpsert: false, U
                    .Set(i => i.warehouseQty, warehouseValue)
                    .Set(i => i.displayQty, displayValue)
                    .Set(i => i.updateDate, DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to roll back a display relocation. Reconcile this product. (productId={_productId})");
            }
        }

        /// <summary>
        /// Map of today's net stock change (warehouse + display delta sum) per productId.
        /// Products with no log today are not included.
        /// </summary>
        public static async Task<Dictionary<string, long>> getTodayDeltaMapAsync()
        {
            Dictionary<string, long> map = new();

            BsonDocument group = new BsonDocument
            {
                { "_id", "$" + nameof(InventoryLog._productId) },
                { "warehouseDelta", new BsonDocument("$sum", "$" + nameof(InventoryLog.warehouseDelta)) },
                { "displayDelta", new BsonDocument("$sum", "$" + nameof(InventoryLog.displayDelta)) }
            };

            foreach (BsonDocument item in await LogCollection.C.Aggregate()
                .Match(LogCollection.F.Gte(i => i.recordDate, DateTime.Today.ToUniversalTime()))
                .Group(group)
                .ToListAsync())
            {
                BsonValue _productId = item["_id"];

                if (!_productId.IsBsonNull)
                    map[_productId.ToString()] = item["warehouseDelta"].ToInt64() + item["displayDelta"].ToInt64();
            }

            return map;
        }

        /// <summary>
        /// Aggregates the deltas of all logs of a product and compares them with the current stock document. Mainly for operational diagnostics
        /// (detecting missing/duplicate logs from the balance gap).
        /// </summary>
        public static async Task<InventoryAudit> reconcileAsync(string _productId)
        {
            if (string.IsNullOrEmpty(_productId)) return null;

            try
            {
                ProductStock stock = await getById(_productId);
                if (stock == null) return null;

                BsonDocument group = new BsonDocument
                {
                    { "_id", "$" + nameof(InventoryLog._productId) },
                    { "count", new BsonDocument("$sum", 1) },
                    { "warehouseDelta", new BsonDocument("$sum", "$" + nameof(InventoryLog.warehouseDelta)) },
                    { "displayDelta", new BsonDocument("$sum", "$" + nameof(InventoryLog.displayDelta)) }
                };

                BsonDocument agg = (await LogCollection.C.Aggregate()
                    .Match(LogCollection.F.Eq(i => i._productId, _productId))
                    .Group(group)
                    .ToListAsync()).FirstOrDefault();

                return new InventoryAudit
                {
                    _productId = _productId,
                    logCount = agg == null ? 0 : agg["count"].ToInt32(),
                    logWarehouseSum = agg == null ? 0 : agg["warehouseDelta"].ToInt64(),
                    logDisplaySum = agg == null ? 0 : agg["displayDelta"].ToInt64(),
                    warehouseQty = stock.warehouseQty,
                    displayQty = stock.displayQty
                };
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Inventory] Failed to reconcile the stock. (productId={_productId})");
                return null;
            }
        }

        private static string emptyToNull(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
