/*
 * On a background thread, this code periodically builds a snapshot of open orders and active
 * deliveries, together with hall layouts, and hands it to OpenTablesPusher. The constructor loads
 * settings, creates the pusher and starts the worker. PushLoop calls PushOnce, which resolves a
 * license identifier for the host restaurant and then calls BuildSnapshot. BuildSnapshot merges
 * regular orders with delivery orders, maps tables to hall names through several lookup builders,
 * and turns dishes, discounts and delivery details into payload objects. Most host calls are
 * wrapped so that a failure yields null, zero or an empty list instead of aborting the snapshot.
 * Dispose cancels the shared token, which ends the worker's loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Data.Brd;

namespace TalleNo.FrontPlugin
{
    /// <summary>
    /// Front plugin entry point that the host creates; it owns one worker thread and one
    /// cancellation source for its whole lifetime.
    /// </summary>
    [PluginLicenseModuleId(21063301)]
    public sealed class TalleNoPlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Built once in the constructor from the settings loaded at startup, so later settings
        /// changes reach PushOnce but not this instance.
        /// </summary>
        private readonly OpenTablesPusher _pusher;
        /// <summary>
        /// Background thread, so it does not keep the host process alive if Dispose is never
        /// called.
        /// </summary>
        private readonly Thread _worker;
        /// <summary>
        /// Shared between Dispose and PushLoop: cancelling it both stops the while condition and
        /// wakes the wait between pushes.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// The worker starts inside the constructor, so the first push can begin before the host
        /// finishes setting up the plugin.
        /// </summary>
        public TalleNoPlugin()
        {
            PluginContext.Log.Info("TalleNo plugin starting (build=deliveries-2026-11-12).");

            var settings = PluginSettings.Load();
            _pusher = new OpenTablesPusher(settings);

            // An empty base URL only produces a warning here; the thread still starts, and
            // PushOnce returns early on every cycle until a URL is configured.
            if (string.IsNullOrWhiteSpace(settings.ApiBaseUrl))
                PluginContext.Log.Warn("TalleNo: ApiBaseUrl пуст.");

            _worker = new Thread(PushLoop) { IsBackground = true, Name = "TalleNo.OpenTablesPush" };
            _worker.Start();
        }

        private void PushLoop()
        {
            // Settings are read once when the loop starts, and the interval has a floor of 5
            // seconds: a configured 2 gives 5000 ms, and 30 gives 30000 ms.
            var interval = Math.Max(5, PluginSettings.Load().PushIntervalSeconds) * 1000;

            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // Any exception from one push is logged by message only and the loop
                    // continues, so one bad cycle does not stop later pushes.
                    PushOnce();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error("TalleNo push loop error: " + ex.Message);
                }

                try
                {
                    // Waiting on the token's handle instead of sleeping lets Cancel end the pause
                    // at once instead of after the full interval.
                    _cts.Token.WaitHandle.WaitOne(interval);
                }
                catch (ObjectDisposedException)
                {
                    // Dispose releases the token source right after cancelling, so the wait can
                    // throw here instead of returning; either way the loop ends.
                    break;
                }
            }
        }

        private void PushOnce()
        {
            // Settings are reloaded on every cycle, so clearing ApiBaseUrl pauses pushing without
            // restarting the plugin.
            var settings = PluginSettings.Load();
            if (string.IsNullOrWhiteSpace(settings.ApiBaseUrl))
                return;

            IRestaurant? restaurant = null;

            try
            {
                restaurant = PluginContext.Operations.GetHostRestaurant();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("TalleNo: GetHostRestaurant failed: " + ex.Message);
            }

            // If the restaurant lookup failed, restaurant is null and so is licenseUid, which
            // leads to the skip below.
            string? licenseUid = restaurant?.IikoUid;

            // Резервный вариант — CRM-номер, если IikoUid пуст.
            if (string.IsNullOrWhiteSpace(licenseUid) && restaurant is not null)
            {
                var crmId = restaurant.CrmId;
                if (crmId.HasValue)
                {
                    var v = crmId.Value;
                    // Formats CrmId as three zero-padded groups of three digits: 123456789 becomes
                    // "123-456-789", and 42 becomes "000-000-042". Values of a billion or more
                    // give a longer first group, such as "1234-567-890".
                    licenseUid = $"{v / 1000000:000}-{v / 1000 % 1000:000}-{v % 1000:000}";
                }
            }

            // Without an identifier the snapshot is not built at all, which also avoids the host
            // calls that BuildSnapshot makes.
            if (string.IsNullOrWhiteSpace(licenseUid))
            {
                PluginContext.Log.Warn("TalleNo: IikoUid ресторана пуст — ingest пропущен.");
                return;
            }

            var snapshot = BuildSnapshot();
            // The identifier is trimmed only here, after the emptiness checks, so a value with
            // surrounding spaces is still sent.
            snapshot.LicenseUid = licenseUid.Trim();
            // By this point restaurant cannot be null, because a null restaurant leaves licenseUid
            // empty and returns above; the null-conditional operators only guard the types.
            snapshot.DepartmentId = restaurant?.DepartmentId.ToString("D");
            snapshot.RestaurantName = restaurant?.Name;

            _pusher.Push(snapshot);
        }

        /// <summary>
        /// Снимок «сейчас»: открытые заказы и доставки с суммой и блюдами + залы со схемой.
        /// </summary>
        private static OpenTablesSnapshot BuildSnapshot()
        {
            // Доставки — отдельный объект (IDeliveryOrder).
            // Тянем их отдельно и объединяем с обычными заказами.
            var openOrders = PluginContext.Operations.GetOrders(false, false)
                .Where(o => o.Status != OrderStatus.Closed && o.Status != OrderStatus.Deleted)
                .ToList();

            // Keyed by order Id so that a delivery returned by both GetDeliveryOrders and
            // GetOrders is counted once.
            var deliveriesById = new Dictionary<Guid, IDeliveryOrder>();
            foreach (var d in SafeGetActiveDeliveries())
            {
                // Indexer assignment rather than Add, so a duplicate Id from the host overwrites
                // instead of throwing.
                deliveriesById[d.Id] = d;
            }

            // Заказы из GetOrders, которые сами реализуют IDeliveryOrder, тоже считаем доставками.
            foreach (var order in openOrders)
            {
                // Orders already found through GetDeliveryOrders keep that instance; only ones
                // missing from the dictionary are added from this list.
                if (order is IDeliveryOrder cast && !deliveriesById.ContainsKey(order.Id))
                {
                    deliveriesById[order.Id] = cast;
                }
            }

            // Every order whose Id is in the delivery dictionary is removed and then added back as
            // its IDeliveryOrder instance, so each Id appears once in the final list.
            openOrders = openOrders.Where(o => !deliveriesById.ContainsKey(o.Id)).ToList();
            openOrders.AddRange(deliveriesById.Values);

            // The three lookups are built once per snapshot and shared by every order below; each
            // lookup enumerates the restaurant sections separately.
            var hallByTableId = BuildHallByTableId();
            var hallByTableNumber = BuildHallByTableNumber(hallByTableId);
            var halls = BuildHallLayouts();

            var tables = new List<OpenTablePayload>();

            foreach (var order in openOrders)
            {
                // A non-null delivery here marks the order as a delivery and enables the
                // delivery-only fields below.
                deliveriesById.TryGetValue(order.Id, out var delivery);

                var tableNumber = 0;
                string? tableId = null;
                string? hallName = null;

                try
                {
                    // Only the first table is used for orders spread over several tables; orders
                    // with no tables keep table number 0 and a null table Id.
                    var table = order.Tables?.FirstOrDefault();
                    if (table is not null)
                    {
                        tableNumber = table.Number;
                        tableId = table.Id.ToString("D");
                        hallName = ResolveHallName(table, order, hallByTableId, hallByTableNumber);
                    }
                    else
                    {
                        hallName = NullIfEmpty(order.TabName);
                    }
                }
                catch
                {
                    // If reading the tables throws, the tab name is used as the hall name, and if
                    // that throws too the hall name stays null.
                    try { hallName = NullIfEmpty(order.TabName); } catch { /* ignore */ }
                }

                string? waiterName = null;
                try { waiterName = order.Waiter?.Name; } catch { /* ignore */ }

                var dishes = new List<OpenTableDishPayload>();
                foreach (var rootItem in order.Items ?? Array.Empty<IOrderRootItem>())
                {
                    // Deleted items and root items that are not product items, such as other item
                    // kinds in the order, contribute no dish.
                    if (rootItem is null || rootItem.Deleted) continue;
                    if (rootItem is not IOrderProductItem product) continue;

                    // A custom name entered on the order takes precedence over the catalogue
                    // product name.
                    var dishName = product.ProductCustomName;
                    if (string.IsNullOrWhiteSpace(dishName))
                    {
                        try { dishName = product.Product?.Name; } catch { dishName = null; }
                    }

                    // Quantity defaults to 1 when the item is not a cooking item or reading Amount
                    // throws.
                    var qty = 1m;
                    try
                    {
                        if (rootItem is IOrderCookingItem cooking) qty = cooking.Amount;
                    }
                    catch { qty = 1m; }

                    // Missing names become the fixed placeholder "Блюдо", and a cost of zero or
                    // less falls back to the unit price.
                    dishes.Add(new OpenTableDishPayload
                    {
                        Name = string.IsNullOrWhiteSpace(dishName) ? "Блюдо" : dishName,
                        Amount = qty,
                        Cost = product.Cost > 0m ? product.Cost : product.Price
                    });
                }

                // GuestCount uses the guest list size when the list exists, otherwise the
                // estimated count; Sum uses ResultSum unless it is exactly zero, then FullSum.
                tables.Add(new OpenTablePayload
                {
                    OrderId = order.Id.ToString("D"),
                    TableId = tableId,
                    TableNumber = tableNumber,
                    OrderNumber = order.Number,
                    GuestCount = order.Guests?.Count ?? order.EstimatedGuestsCount,
                    Sum = order.ResultSum != 0m ? order.ResultSum : order.FullSum,
                    WaiterName = waiterName,
                    OpenTime = order.OpenTime.ToString("o"),
                    IsDelivery = delivery is not null || IsDeliveryOrderType(order),
                    IsBanquet = order.IsBanquetOrder,
                    HasReserve = OrderHasReserve(order),
                    HallName = hallName,
                    TabName = NullIfEmpty(order.TabName),
                    Dishes = dishes,
                    Discounts = ExtractDiscounts(order),
                    DeliveryStatus = delivery is not null ? SafeDeliveryStatus(delivery) : null,
                    DeliveryAddress = delivery is not null ? FormatDeliveryAddress(delivery) : null,
                    ExpectedDeliveryTime = delivery is not null ? SafeExpectedDeliveryTime(delivery) : null,
                    CourierName = delivery is not null ? SafeCourierName(delivery) : null
                });
            }

            // Sorted by hall name, table number and order number; a null hall name sorts as an
            // empty string, so orders without a hall come first.
            return new OpenTablesSnapshot
            {
                FetchedAt = DateTimeOffset.Now,
                Halls = halls,
                Tables = tables.OrderBy(t => t.HallName ?? string.Empty).ThenBy(t => t.TableNumber).ThenBy(t => t.OrderNumber).ToList()
            };
        }

        /// <summary>
        /// Returns active deliveries only, and an empty list if the host call fails, so
        /// BuildSnapshot still sends regular orders.
        /// </summary>
        private static List<IDeliveryOrder> SafeGetActiveDeliveries()
        {
            try
            {
                // Besides the order status, deliveries whose delivery status text is Closed or
                // Cancelled are dropped; a status that cannot be read passes this filter.
                return PluginContext.Operations.GetDeliveryOrders(false)
                    .Where(d => d is not null
                        && d.Status != OrderStatus.Closed
                        && d.Status != OrderStatus.Deleted
                        && !IsFinishedDeliveryStatus(SafeDeliveryStatus(d)))
                    .ToList();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("TalleNo: GetDeliveryOrders failed: " + ex.Message);
                return new List<IDeliveryOrder>();
            }
        }

        /// <summary>
        /// Compares the enum's text form case-insensitively; a null status is never treated as
        /// finished.
        /// </summary>
        private static bool IsFinishedDeliveryStatus(string? status)
        {
            return string.Equals(status, "Closed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any service type other than Common counts as a delivery, so an order of a delivery type
        /// is flagged even when it is not an IDeliveryOrder.
        /// </summary>
        private static bool IsDeliveryOrderType(IOrder order)
        {
            try
            {
                var serviceType = order.OrderType?.OrderServiceType;
                return serviceType.HasValue && serviceType.Value != OrderServiceTypes.Common;
            }
            catch
            {
                return false;
            }
        }

        private static string? SafeDeliveryStatus(IDeliveryOrder delivery)
        {
            // Returns the enum name as text, or null if the host throws while reading it.
            try { return delivery.DeliveryStatus.ToString(); } catch { return null; }
        }

        private static string? SafeExpectedDeliveryTime(IDeliveryOrder delivery)
        {
            try
            {
                var time = delivery.ExpectedDeliverTime;
                // The default value of the property's type means no expected time, so null is sent
                // instead of a placeholder timestamp; otherwise it is written in round-trip "o"
                // format.
                return time == default ? null : time.ToString("o");
            }
            catch { return null; }
        }

        private static string? SafeCourierName(IDeliveryOrder delivery)
        {
            try { return NullIfEmpty(delivery.Courier?.Name); } catch { return null; }
        }

        /// <summary>
        /// Joins non-blank street, house, building and flat in that fixed order with comma
        /// separators, and adds house, building and flat labels; for example street S, house 5 and
        /// flat 12 give "S, д. 5, кв. 12".
        /// </summary>
        private static string? FormatDeliveryAddress(IDeliveryOrder delivery)
        {
            try
            {
                var address = delivery.Address;
                if (address is null) return null;

                var parts = new List<string>();
                var street = NullIfEmpty(address.Street?.Name);
                if (street is not null) parts.Add(street);
                var house = NullIfEmpty(address.House);
                if (house is not null) parts.Add("д. " + house);
                var building = NullIfEmpty(address.Building);
                if (building is not null) parts.Add("корп. " + building);
                var flat = NullIfEmpty(address.Flat);
                if (flat is not null) parts.Add("кв. " + flat);

                // An address where every part is blank yields null, not an empty string.
                return parts.Count == 0 ? null : string.Join(", ", parts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Геометрия схем залов для картинки на сервере: элементы столов из
        /// TryGetSectionSchemaByRestaurantSection (Width/Height — размер элемента),
        /// иначе столы секции без координат.
        /// </summary>
        private static List<OpenHallPayload> BuildHallLayouts()
        {
            // Each section becomes one hall payload, with table geometry from the section schema
            // when available.
            var halls = new List<OpenHallPayload>();

            try
            {
                foreach (var section in SafeGetRestaurantSections())
                {
                    if (section is null) continue;
                    var hallName = ResolveSectionName(section);
                    // Sections without a resolvable name are left out, which keeps hall names in
                    // the layout consistent with the table-to-hall maps.
                    if (hallName is null) continue;

                    var tables = new List<OpenHallTablePayload>();
                    // These stay zero when no schema is returned, which marks a hall with no
                    // geometry.
                    var schemaWidth = 0;
                    var schemaHeight = 0;
                    var schemaVersion = 0;

                    try
                    {
                        var schema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(section);
                        if (schema is not null)
                        {
                            schemaWidth = schema.Width;
                            schemaHeight = schema.Height;
                            // Version is read in its own try so that a failure there does not
                            // discard the width, height and table elements already read.
                            try { schemaVersion = schema.Version; } catch { /* ignore */ }

                            if (schema.TableElements is not null)
                            {
                                foreach (var element in schema.TableElements)
                                {
                                    var tbl = element?.Table;
                                    // Elements without a table, and tables numbered zero or below,
                                    // are left out of the layout.
                                    if (tbl is null || tbl.Number <= 0) continue;

                                    tables.Add(new OpenHallTablePayload
                                    {
                                        Id = tbl.Id.ToString("D"),
                                        Number = tbl.Number,
                                        X = element!.X,
                                        Y = element.Y,
                                        Width = element.Width,
                                        Height = element.Height,
                                        Angle = (int)Math.Round(element.Angle)
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Warn($"TalleNo: schema for '{hallName}' failed: {ex.Message}");
                    }

                    // This fallback runs only when the schema produced no tables, so tables from
                    // the section list get zero coordinates and size.
                    if (tables.Count == 0)
                    {
                        foreach (var tbl in section.Tables ?? Array.Empty<ITable>())
                        {
                            if (tbl is null || tbl.Number <= 0) continue;
                            tables.Add(new OpenHallTablePayload
                            {
                                Id = tbl.Id.ToString("D"),
                                Number = tbl.Number,
                                X = 0,
                                Y = 0,
                                Width = 0,
                                Height = 0,
                                Angle = 0
                            });
                        }
                    }

                    // A section with no usable tables from either source produces no hall at all.
                    if (tables.Count == 0) continue;

                    halls.Add(new OpenHallPayload
                    {
                        Id = section.Id.ToString("D"),
                        Name = hallName,
                        GroupId = ResolveTerminalsGroupId(section),
                        GroupName = ResolveTerminalsGroupName(section),
                        Width = schemaWidth,
                        Height = schemaHeight,
                        SchemaVersion = schemaVersion,
                        Tables = tables
                            .GroupBy(t => t.Number)
                            .Select(g => g.First())
                            .OrderBy(t => t.Number)
                            .ToList()
                    });
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("TalleNo: hall layouts failed: " + ex.Message);
            }

            PluginContext.Log.Info($"TalleNo hall layouts: halls={halls.Count} tables={halls.Sum(h => h.Tables?.Count ?? 0)}");

            return halls;
        }

        /// <summary>
        /// Maps table Id to hall name so that ResolveHallName can match an order's table exactly,
        /// even when table numbers repeat across halls.
        /// </summary>
        private static Dictionary<Guid, string> BuildHallByTableId()
        {
            var map = new Dictionary<Guid, string>();

            try
            {
                foreach (var section in SafeGetRestaurantSections())
                {
                    if (section is null) continue;
                    var name = ResolveSectionName(section);
                    if (name is null) continue;

                    try
                    {
                        var schema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(section);
                        if (schema?.TableElements is not null)
                        {
                            foreach (var element in schema.TableElements)
                            {
                                var table = element?.Table;
                                if (table is null) continue;
                                // A later section that holds the same table Id overwrites the
                                // earlier entry.
                                map[table.Id] = name;
                            }
                        }
                    }
                    catch { /* схема может быть недоступна — берём tables ниже */ }

                    // Tables from the section list are added even when the schema succeeded, so
                    // tables missing from the schema are still mapped.
                    foreach (var table in section.Tables ?? Array.Empty<ITable>())
                    {
                        if (table is null) continue;
                        map[table.Id] = name;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("TalleNo: sections scan failed: " + ex.Message);
            }

            try
            {
                // The full table list only fills Ids still missing, using each table's own
                // section, and never replaces an entry from the section scan.
                foreach (var table in SafeGetTables())
                {
                    if (table is null || map.ContainsKey(table.Id)) continue;

                    var name = ResolveSectionName(table.RestaurantSection);
                    if (name is not null) map[table.Id] = name;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("TalleNo: tables scan failed: " + ex.Message);
            }

            PluginContext.Log.Info($"TalleNo hall map: tables={map.Count}");

            return map;
        }

        /// <summary>
        /// Maps table number to hall name as a weaker fallback; because numbers can repeat across
        /// halls, the first section in enumeration order wins for a given number.
        /// </summary>
        private static Dictionary<int, string> BuildHallByTableNumber(Dictionary<Guid, string> byId)
        {
            var map = new Dictionary<int, string>();

            try
            {
                foreach (var section in SafeGetRestaurantSections())
                {
                    if (section is null) continue;
                    var name = ResolveSectionName(section);
                    if (name is null) continue;

                    try
                    {
                        var schema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(section);
                        if (schema?.TableElements is null) continue;

                        foreach (var element in schema.TableElements)
                        {
                            var table = element?.Table;
                            if (table is null || table.Number <= 0) continue;
                            // ContainsKey rather than assignment keeps the first hall seen for
                            // each number.
                            if (!map.ContainsKey(table.Number))
                                map[table.Number] = name;
                        }
                    }
                    catch { /* ignore */ }

                    foreach (var table in section.Tables ?? Array.Empty<ITable>())
                    {
                        if (table is null || table.Number <= 0) continue;
                        if (!map.ContainsKey(table.Number))
                            map[table.Number] = name;
                    }
                }
            }
            catch { /* ignore */ }

            try
            {
                foreach (var table in SafeGetTables())
                {
                    if (table is null || table.Number <= 0) continue;
                    if (map.ContainsKey(table.Number)) continue;

                    string? name = null;
                    // For tables found only in the full table list, the hall found by Id is
                    // preferred over the table's own section; if the Id is not mapped, the section
                    // name is used.
                    if (byId is null || !byId.TryGetValue(table.Id, out name))
                        name = ResolveSectionName(table.RestaurantSection);

                    if (name is not null) map[table.Number] = name;
                }
            }
            catch { /* ignore */ }

            return map;
        }

        /// <summary>
        /// Tries four sources in order: the Id map, the section of a freshly fetched table, the
        /// number map, and finally the order's tab name. Each step has its own try, so one failing
        /// source does not stop the next.
        /// </summary>
        private static string? ResolveHallName(
            ITable table,
            IOrder order,
            Dictionary<Guid, string> hallByTableId,
            Dictionary<int, string> hallByTableNumber)
        {
            // Самый надёжный способ — секции столов: table.Id есть в карте, которая строилась
            // из TryGetSectionSchemaByRestaurantSection / RestaurantSection / Tables.
            try
            {
                if (hallByTableId is not null && hallByTableId.TryGetValue(table.Id, out var byId))
                {
                    // An entry that is blank after trimming does not count as a match, and the
                    // next source is tried.
                    var fromId = NullIfEmpty(byId);
                    if (fromId is not null) return fromId;
                }
            }
            catch { /* ignore */ }

            // Свежий ITable по Id может быть полнее (RestaurantSection за пределами этого standalone‑объекта).
            try
            {
                ITable? fresh = null;
                // If the fresh lookup fails or returns null, the table object attached to the
                // order is used instead.
                try { fresh = PluginContext.Operations.TryGetTableById(table.Id); } catch { fresh = null; }
                var name = ResolveSectionName((fresh ?? table).RestaurantSection);
                if (name is not null) return name;
            }
            catch { /* ignore */ }

            try
            {
                // Numbers of zero or below are skipped because the number map never stores them.
                if (table.Number > 0 && hallByTableNumber is not null
                    && hallByTableNumber.TryGetValue(table.Number, out var byNumber))
                {
                    var fromNumber = NullIfEmpty(byNumber);
                    if (fromNumber is not null) return fromNumber;
                }
            }
            catch { /* ignore */ }

            try { return NullIfEmpty(order.TabName); } catch { return null; }
        }

        /// <summary>
        /// Returns the trimmed section name, or refetches the section by Id when its name is blank;
        /// an empty Id, a failed lookup or a still-blank name gives null.
        /// </summary>
        private static string? ResolveSectionName(IRestaurantSection? section)
        {
            if (section is null) return null;

            var fromSection = NullIfEmpty(section.Name);
            if (fromSection is not null) return fromSection;

            try
            {
                if (section.Id == Guid.Empty) return null;
                var fresh = PluginContext.Operations.TryGetRestaurantSectionById(section.Id);
                return NullIfEmpty(fresh?.Name);
            }
            catch { return null; }
        }

        private static string? ResolveTerminalsGroupId(IRestaurantSection section)
        {
            try
            {
                // Null when the section has no terminals group or reading it throws.
                return section.TerminalsGroup?.Id.ToString("D");
            }
            catch { return null; }
        }

        private static string? ResolveTerminalsGroupName(IRestaurantSection section)
        {
            try { return NullIfEmpty(section.TerminalsGroup?.Name); } catch { return null; }
        }

        /// <summary>
        /// Looks up host operations by name through reflection, so this works whether or not the
        /// host's operations type exposes them. It tries sources in a fixed order: sections of
        /// every terminals group, then GetRestaurantSections, then the host terminal's sections. It
        /// returns as soon as one source yields any section.
        /// </summary>
        private static IEnumerable<IRestaurantSection> SafeGetRestaurantSections()
        {
            var operations = PluginContext.Operations;
            var collected = new List<IRestaurantSection>();

            // Local helper that skips null entries and any section whose Id was already collected,
            // so overlapping groups do not produce duplicate halls.
            void AddSections(IEnumerable<IRestaurantSection>? sections)
            {
                if (sections is null) return;

                foreach (var s in sections)
                {
                    if (s is null) continue;
                    if (!collected.Exists(x => x.Id == s.Id))
                        collected.Add(s);
                }
            }

            try
            {
                var groupsMethod = operations.GetType().GetMethod("GetTerminalsGroups", Type.EmptyTypes);
                if (groupsMethod != null)
                {
                    var groupsObj = groupsMethod.Invoke(operations, null);
                    if (groupsObj is System.Collections.IEnumerable groups)
                    {
                        // Tries the first method name and uses the second only if the first is not
                        // found on the operations type.
                        var sectionsMethod =
                            operations.GetType().GetMethod("GetTerminalsGroupRestaurantSections")
                            ?? operations.GetType().GetMethod("GetRestaurantSectionsByTerminalsGroup");

                        if (sectionsMethod != null)
                        {
                            foreach (var group in groups)
                            {
                                if (group is null) continue;
                                try
                                {
                                    // Each group is passed as the single argument; a result that
                                    // is not IEnumerable<IRestaurantSection> becomes null and adds
                                    // nothing.
                                    AddSections(sectionsMethod.Invoke(
                                        operations,
                                        new object[] { group }) as IEnumerable<IRestaurantSection>);
                                }
                                catch { /* одна группа — не фатально */ }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("TalleNo: GetTerminalsGroups failed: " + ex.Message);
            }

            if (collected.Count > 0)
                return collected;

            try
            {
                AddSections(operations.GetRestaurantSections());
                if (collected.Count > 0)
                    return collected;
            }
            catch { /* ignore */ }

            // The terminal's own sections are the last resort; if this also fails or finds
            // nothing, an empty list is returned.
            try
            {
                var terminalMethod = operations.GetType().GetMethod("GetHostTerminalRestaurantSections", Type.EmptyTypes);
                if (terminalMethod != null)
                    AddSections(terminalMethod.Invoke(operations, null) as IEnumerable<IRestaurantSection>);
            }
            catch { /* ignore */ }

            return collected;
        }

        /// <summary>
        /// Prefers the GetTables overload taking a bool, called with false, then the parameterless
        /// one; a missing method, a failure or a result of another type leads to the next step and
        /// finally to an empty array.
        /// </summary>
        private static IEnumerable<ITable> SafeGetTables()
        {
            var operations = PluginContext.Operations;

            try
            {
                var m = operations.GetType().GetMethod("GetTables", new[] { typeof(bool) });
                if (m != null)
                {
                    return m.Invoke(operations, new object[] { false }) as IEnumerable<ITable> ?? Array.Empty<ITable>();
                }
            }
            catch { /* ignore */ }

            try
            {
                var m = operations.GetType().GetMethod("GetTables", Type.EmptyTypes);
                if (m != null)
                {
                    return m.Invoke(operations, null) as IEnumerable<ITable> ?? Array.Empty<ITable>();
                }
            }
            catch { /* ignore */ }

            return Array.Empty<ITable>();
        }

        /// <summary>
        /// Whitespace-only text counts as missing; any other value comes back trimmed, so "  Hall 1
        /// " becomes "Hall 1".
        /// </summary>
        private static string? NullIfEmpty(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Collects discounts with a positive sum; a discount whose sum cannot be read is skipped,
        /// and a failure while enumerating keeps the entries already collected.
        /// </summary>
        private static List<OpenTableDiscountPayload> ExtractDiscounts(IOrder order)
        {
            var list = new List<OpenTableDiscountPayload>();

            try
            {
                var discounts = order.AppliedDiscounts;
                if (discounts is null)
                    return list;

                foreach (var appliedDiscount in discounts)
                {
                    if (appliedDiscount is null) continue;

                    decimal sum;
                    try { sum = appliedDiscount.DiscountSum; }
                    catch { continue; }

                    // Zero and negative amounts are skipped, so only discounts that actually
                    // reduced the order are sent.
                    if (sum <= 0m) continue;

                    string? name = null;
                    try { name = appliedDiscount.Discount?.DiscountType?.Name; }
                    catch { /* ignore */ }

                    list.Add(new OpenTableDiscountPayload
                    {
                        Name = string.IsNullOrWhiteSpace(name) ? "Скидка" : name.Trim(),
                        Sum = sum
                    });
                }
            }
            catch { /* ignore */ }

            return list;
        }

        /// <summary>
        /// Reads ReserveId through reflection on the order's runtime type, so orders without that
        /// property count as having no reserve.
        /// </summary>
        private static bool OrderHasReserve(IOrder order)
        {
            try
            {
                var prop = order.GetType().GetProperty("ReserveId");
                if (prop is null) return false;

                var val = prop.GetValue(order);
                if (val is null) return false;

                // A boxed Nullable<Guid> that has a value arrives as a plain Guid, so this branch
                // covers both Guid and Guid? properties; an empty Guid means no reserve.
                if (val is Guid guid) return guid != Guid.Empty;
                var nullableGuid = val as Guid?;
                // Any value that is neither a Guid nor a Guid? makes the cast give null, which
                // yields false.
                return nullableGuid.HasValue && nullableGuid.Value != Guid.Empty;
            }
            catch { return false; }
        }

        public void Dispose()
        {
            // Cancelling first wakes the worker's wait and makes its loop condition false before
            // the token source is released.
            try { _cts.Cancel(); } catch { /* ignore */ }
            _cts.Dispose();
            PluginContext.Log.Info("TalleNo plugin stopped.");
        }
    }
}
