/*
 * Builds a JSON snapshot of open orders and hall layouts and POSTs it to the ingest endpoint under
 * the configured API base URL. Push maps the snapshot DTOs declared below into anonymous objects,
 * so the JSON keys come out camelCase. It then sends them synchronously with the license UID as a
 * header and logs the outcome. Null collections anywhere in the snapshot are sent as empty arrays.
 * HTTP and network errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using Resto.Front.Api;

namespace TalleNo.FrontPlugin
{
    /// <summary>
    /// Отправляет открытые столики на сервер:
    /// POST {ApiBaseUrl}/api/open-tables/ingest
    /// </summary>
    internal sealed class OpenTablesPusher
    {
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly object _gate = new object();

        public OpenTablesPusher(PluginSettings settings)
        {
            try
            {
                // The |= adds TLS 1.2 to the process-wide protocol set and keeps any protocols
                // already enabled; a failure here is swallowed so construction never throws.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
                // ignore
            }
        }

        public void Push(OpenTablesSnapshot snapshot)
        {
            // Settings are read again on every push, so a changed base URL takes effect on the
            // next call.
            var settings = PluginSettings.Load();
            // Without a base URL or license UID nothing is sent and nothing is logged.
            if (string.IsNullOrWhiteSpace(settings.ApiBaseUrl) ||
                string.IsNullOrWhiteSpace(snapshot.LicenseUid))
            {
                return;
            }

            // TrimEnd removes every trailing slash, so a base of "abc//" becomes
            // "abc/api/open-tables/ingest" with no doubled slash.
            var url = settings.ApiBaseUrl.TrimEnd('/') + "/api/open-tables/ingest";

            var body = new List<object>();
            // A null Tables list becomes an empty "tables" array rather than a
            // NullReferenceException; dishes, discounts, halls and hall tables follow the same
            // rule.
            foreach (var table in snapshot.Tables ?? new List<OpenTablePayload>())
            {
                var dishes = new List<object>();
                foreach (var dish in table.Dishes ?? new List<OpenTableDishPayload>())
                {
                    dishes.Add(new { name = dish.Name, amount = dish.Amount, cost = dish.Cost });
                }

                var discounts = new List<object>();
                foreach (var discount in table.Discounts ?? new List<OpenTableDiscountPayload>())
                {
                    discounts.Add(new { name = discount.Name, sum = discount.Sum });
                }

                body.Add(new
                {
                    orderId = table.OrderId,
                    tableId = table.TableId,
                    tableNumber = table.TableNumber,
                    orderNumber = table.OrderNumber,
                    guestCount = table.GuestCount,
                    sum = table.Sum,
                    waiterName = table.WaiterName,
                    openTime = table.OpenTime,
                    isDelivery = table.IsDelivery,
                    isBanquet = table.IsBanquet,
                    hasReserve = table.HasReserve,
                    hallName = table.HallName,
                    tabName = table.TabName,
                    deliveryStatus = table.DeliveryStatus,
                    deliveryAddress = table.DeliveryAddress,
                    expectedDeliveryTime = table.ExpectedDeliveryTime,
                    courierName = table.CourierName,
                    dishes = dishes,
                    discounts = discounts
                });
            }

            var halls = new List<object>();
            foreach (var hall in snapshot.Halls ?? new List<OpenHallPayload>())
            {
                var tables = new List<object>();
                foreach (var t in hall.Tables ?? new List<OpenHallTablePayload>())
                {
                    tables.Add(new
                    {
                        id = t.Id,
                        number = t.Number,
                        x = t.X,
                        y = t.Y,
                        width = t.Width,
                        height = t.Height,
                        angle = t.Angle
                    });
                }

                halls.Add(new
                {
                    id = hall.Id,
                    name = hall.Name,
                    groupId = hall.GroupId,
                    groupName = hall.GroupName,
                    width = hall.Width,
                    height = hall.Height,
                    schemaVersion = hall.SchemaVersion,
                    tables = tables
                });
            }

            var payload = new
            {
                fetchedAt = snapshot.FetchedAt.ToString("o"),
                licenseUid = snapshot.LicenseUid,
                departmentId = snapshot.DepartmentId,
                restaurantName = snapshot.RestaurantName,
                halls = halls,
                tables = body
            };

            // Serialization runs outside the try below, so an exception thrown here reaches the
            // caller instead of the log.
            var json = _json.Serialize(payload);

            // The lock lets only one request from this instance be in flight at a time; concurrent
            // callers wait, each for up to the 15-second timeout.
            lock (_gate)
            {
                try
                {
                    // A new client is created and disposed for each push, with a 15-second
                    // timeout; a timeout surfaces as an exception caught below.
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                    {
                        // TryAddWithoutValidation skips header-format checks and returns false
                        // instead of throwing when a value is rejected.
                        http.DefaultRequestHeaders.TryAddWithoutValidation(
                            "X-License-Uid", snapshot.LicenseUid);
                        http.DefaultRequestHeaders.TryAddWithoutValidation(
                            "User-Agent", "TalleNo.FrontPlugin/1.4");

                        using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                        using (var response = http.PostAsync(url, content).GetAwaiter().GetResult())
                        {
                            // The body is read before the status check so that error responses can
                            // be included in the warning.
                            var responseBody = response.Content
                                .ReadAsStringAsync()
                                .GetAwaiter()
                                .GetResult();

                            if (!response.IsSuccessStatusCode)
                            {
                                // The warning holds the numeric status, up to 200 characters of
                                // the response and up to 300 of the request JSON.
                                PluginContext.Log.Warn(
                                    $"TalleNo ingest {(int)response.StatusCode}: {Truncate(responseBody)} body={Truncate(json, 300)}");
                                return;
                            }

                            // The counts come from the snapshot; when Tables is null the ?. chain
                            // yields null and each count logs as 0. withHall counts tables with a
                            // non-blank HallName.
                            PluginContext.Log.Info(
                                $"TalleNo ingest OK uid={snapshot.LicenseUid} tables={snapshot.Tables?.Count ?? 0} halls={halls.Count} withHall={snapshot.Tables?.Count(t => !string.IsNullOrWhiteSpace(t.HallName)) ?? 0} deliveries={snapshot.Tables?.Count(t => t.IsDelivery) ?? 0}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged and the exception is not rethrown, so the caller
                    // never learns that the push failed.
                    PluginContext.Log.Error("TalleNo ingest failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Null or empty text returns an empty string. A 250-character text with max 200 returns
        /// its first 200 characters plus "…", 201 in all; text of exactly 200 is returned
        /// unchanged.
        /// </summary>
        private static string Truncate(string text, int max = 200)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Length <= max ? text : text.Substring(0, max) + "…";
        }
    }

    /// <summary>
    /// Holds one capture of a department's state; Push sends only when LicenseUid is non-blank, and
    /// it sends LicenseUid both in the body and as the X-License-Uid header.
    /// </summary>
    internal sealed class OpenTablesSnapshot
    {
        public DateTimeOffset FetchedAt { get; set; }
        public string LicenseUid { get; set; }
        public string DepartmentId { get; set; }
        public string RestaurantName { get; set; }
        public List<OpenHallPayload> Halls { get; set; }
        public List<OpenTablePayload> Tables { get; set; }
    }

    /// <summary>
    /// A hall layout; Push sends its fields under camelCase keys, with its tables nested as an
    /// array.
    /// </summary>
    internal sealed class OpenHallPayload
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int SchemaVersion { get; set; }
        public List<OpenHallTablePayload> Tables { get; set; }
    }

    /// <summary>
    /// The position, size and angle of one table in a hall scheme, sent as id, number, x, y, width,
    /// height and angle.
    /// </summary>
    internal sealed class OpenHallTablePayload
    {
        public string Id { get; set; }
        public int Number { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Angle { get; set; }
    }

    /// <summary>
    /// One open order; Push sends each property under its camelCase name, and dishes and discounts
    /// become nested arrays.
    /// </summary>
    internal sealed class OpenTablePayload
    {
        public string OrderId { get; set; }
        public string TableId { get; set; }
        public int TableNumber { get; set; }
        public int OrderNumber { get; set; }
        public int GuestCount { get; set; }
        public decimal Sum { get; set; }
        public string WaiterName { get; set; }
        public string OpenTime { get; set; }
        public bool IsDelivery { get; set; }
        public bool IsBanquet { get; set; }
        public bool HasReserve { get; set; }
        public string HallName { get; set; }
        public string TabName { get; set; }
        public List<OpenTableDishPayload> Dishes { get; set; }
        public List<OpenTableDiscountPayload> Discounts { get; set; }
        public string DeliveryStatus { get; set; }
        public string DeliveryAddress { get; set; }
        public string ExpectedDeliveryTime { get; set; }
        public string CourierName { get; set; }
    }

    /// <summary>
    /// One dish line, sent as name, amount and cost.
    /// </summary>
    internal sealed class OpenTableDishPayload
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Cost { get; set; }
    }

    /// <summary>
    /// One discount line, sent as name and sum.
    /// </summary>
    internal sealed class OpenTableDiscountPayload
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
    }
}
