/*
 * Runs the plug-in against scripted host data and checks what it posts. Each test loads a fresh
 * HostState from sample-state.json, may change it, and then calls Start. Start wraps that state in
 * a new InMemoryOperationService, puts it in PluginContext and creates a TalleNoPlugin. The
 * plug-in reads its settings file and posts snapshots to a local IngestServer. Next takes one
 * received snapshot, as nested dictionaries, within a timeout. ListLog records every log call so
 * tests can assert on warnings and errors.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;
using TalleNo.FrontPlugin;
using Xunit;

// PluginContext and the settings file are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalleNo.FrontPlugin.Tests
{
    /// <summary>
    /// Runs the plug-in as the host does, over the sample state, against the ingest stand-in.
    /// </summary>
    public sealed class TalleNoPluginTests : IDisposable
    {
        /// <summary>
        /// The plug-in and the tests share one settings file beside the plug-in assembly, so
        /// deleting or rewriting it in one test reaches every plug-in created afterwards.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Path.GetDirectoryName(typeof(TalleNoPlugin).Assembly.Location)!, "TalleNo.FrontPlugin.settings.json");

        /// <summary>
        /// Field initialisers run before the constructor body, so the port is chosen before the
        /// server is created on it.
        /// </summary>
        private readonly int _port = FreePort();
        private readonly IngestServer.IngestServer _server;
        private readonly ListLog _log = new ListLog();
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own copy of the
        /// sample state and its changes cannot leak into other tests.
        /// </summary>
        private readonly HostState _state = HostState.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-state.json"));

        /// <summary>
        /// The settings file must exist and the log must be in place before any plug-in is created.
        /// This constructor restores both for every test, including after a test that deleted the
        /// file.
        /// </summary>
        public TalleNoPluginTests()
        {
            _server = new IngestServer.IngestServer(_port);
            WriteSettings($"http://localhost:{_port}", 30);
            PluginContext.Log = _log;
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// The push interval is 5 seconds but the first snapshot is expected within 4, so the
        /// plug-in must push at start-up, not after one interval. After Dispose, 6 seconds pass
        /// with nothing received, which is longer than one interval, so the repeating push has
        /// stopped.
        /// </summary>
        [Fact]
        public void PushesAtOnceAndStopsOnDispose()
        {
            WriteSettings($"http://localhost:{_port}", 5);
            var plugin = Start();

            Assert.NotNull(Next(4));
            Assert.StartsWith("INFO TalleNo plugin starting", _log.Lines.First());

            plugin.Dispose();
            Assert.Contains("INFO TalleNo plugin stopped.", _log.Lines);
            Assert.Null(Next(6));
        }

        [Fact]
        public void SendsOpenOrdersSortedByHallTableAndNumber()
        {
            // A printed bill leaves the order open.
            _state.Orders.Single(o => o.Number == 103).Status = OrderStatus.Bill;
            // The expected order 104, 103, 101, 102 comes from the plug-in's sort by hall, then
            // table, then order number, so index 2 is order 101 and index 3 is order 102.
            var tables = Tables(Snapshot()!);

            Assert.Equal(new[] { 104, 103, 101, 102 }, tables.Select(t => (int)t["orderNumber"]));

            var first = tables[2];
            Assert.Equal("70000000-0000-0000-0000-000000000001", first["tableId"]);
            Assert.Equal(1, first["tableNumber"]);
            Assert.Equal(2, first["guestCount"]);
            // 846 is the order's result sum: 640 + 300 of dishes gives 940, less the 94 discount.
            Assert.Equal(846m, Convert.ToDecimal(first["sum"]));
            Assert.Equal("Анна", first["waiterName"]);
            Assert.Equal("2026-12-15T12:05:00.0000000", first["openTime"]);
            Assert.Equal("Основной зал", first["hallName"]);
            Assert.Equal(new[] { "Борщ 2 640", "Морс клюквенный 2 300" },
                Items(first, "dishes").Select(d => $"{d["name"]} {d["amount"]} {d["cost"]}"));
            Assert.Equal(new[] { "Счастливый час 94" }, Items(first, "discounts").Select(d => $"{d["name"]} {d["sum"]}"));
            Assert.False((bool)first["isBanquet"]);

            var banquet = tables[3];
            Assert.Equal(8, banquet["guestCount"]);
            Assert.True((bool)banquet["isBanquet"]);
            Assert.True((bool)banquet["hasReserve"]);
            Assert.False((bool)first["hasReserve"]);
        }

        [Fact]
        public void FallsBackToDefaultNamesPriceAndFullSum()
        {
            var order = _state.Orders.Single(o => o.Number == 101);
            // With ResultSum set to 0, the sum falls back to the full sum of 940.
            order.ResultSum = 0;
            order.Items![0].Product = null;
            order.Items[1].ProductCustomName = null;
            order.Items[1].Cost = 0;
            order.AppliedDiscounts![0].Name = " ";

            var table = Tables(Snapshot()!).Single(t => (int)t["orderNumber"] == 101);

            Assert.Equal(940m, Convert.ToDecimal(table["sum"]));
            // With no product, the dish takes the default name. With no custom name, the product's
            // own name is used. The zero cost becomes 150, the item price, and is not multiplied
            // by the amount of 2.
            Assert.Equal(new[] { "Блюдо 640", "Морс 150" }, Items(table, "dishes").Select(d => $"{d["name"]} {d["cost"]}"));
            Assert.Equal("Скидка", Items(table, "discounts").Single()["name"]);
        }

        [Fact]
        public void MergesActiveDeliveriesOnceAndFlagsDeliveryOrderTypes()
        {
            // Order 103 is a plain order whose order type is pick-up, so it counts as a delivery
            // but has no delivery status, address or courier.
            _state.Orders.Single(o => o.Number == 103).OrderType = new OrderType { OrderServiceType = OrderServiceTypes.DeliveryPickUp };
            // This plain order reuses the Id of the first delivery. The Single lookups on number
            // 104 then prove that the same order is sent only once.
            _state.Orders.Add(new Order { Id = _state.Deliveries[0].Id, Number = 104 });
            // A cancelled delivery numbered below 100 must not appear among the tables.
            _state.Deliveries.Add(new DeliveryOrder { Id = Guid.NewGuid(), Number = 98, DeliveryStatus = DeliveryStatus.Cancelled });

            var tables = Tables(Snapshot()!);

            var delivery = tables.Single(t => (int)t["orderNumber"] == 104);
            Assert.True((bool)delivery["isDelivery"]);
            Assert.Equal("OnWay", delivery["deliveryStatus"]);
            Assert.Equal("ул. Ленина, д. 5, корп. 2, кв. 12", delivery["deliveryAddress"]);
            Assert.Equal("2026-12-15T13:30:00.0000000", delivery["expectedDeliveryTime"]);
            Assert.Equal("Сергей", delivery["courierName"]);
            Assert.DoesNotContain(tables, t => (int)t["orderNumber"] < 100);

            var pickUp = tables.Single(t => (int)t["orderNumber"] == 103);
            Assert.True((bool)pickUp["isDelivery"]);
            Assert.Null(pickUp["deliveryStatus"]);
            Assert.False((bool)tables.Single(t => (int)t["orderNumber"] == 101)["isDelivery"]);
        }

        [Fact]
        public void SendsHallPlansFromTheSchemaElseFromSectionTables()
        {
            // The main hall has a schema, so its size, version and table geometry come from the
            // schema elements. The veranda has none, so it reports zero sizes and takes its
            // tables, numbers 11 and 12, from the section's table list.
            var halls = Items(Snapshot()!, "halls");

            Assert.Equal(new[] { "Основной зал", "Веранда" }, halls.Select(h => h["name"]));
            var main = halls[0];
            Assert.Equal("a0000000-0000-0000-0000-000000000001", main["groupId"]);
            Assert.Equal("Основная группа", main["groupName"]);
            Assert.Equal("800 600 3", $"{main["width"]} {main["height"]} {main["schemaVersion"]}");
            Assert.Equal("3 420 300 200 100 90", Geometry(Items(main, "tables")[2]));

            var veranda = halls[1];
            Assert.Equal("0 0 0", $"{veranda["width"]} {veranda["height"]} {veranda["schemaVersion"]}");
            Assert.Equal(new[] { "11 0 0 0 0 0", "12 0 0 0 0 0" }, Items(veranda, "tables").Select(Geometry));
        }

        [Fact]
        public void TakesSectionsByTerminalGroupFirstThenAllSections()
        {
            // The new section has no terminals group id, so while any terminals group exists, a
            // plug-in that reads sections by group does not include it.
            _state.Sections.Add(new Section
            {
                Id = Guid.NewGuid(),
                Name = "Бар",
                Tables = { new Table { Id = Guid.NewGuid(), Number = 20 } }
            });

            Assert.DoesNotContain(Items(Snapshot()!, "halls"), h => (string)h["name"] == "Бар");

            // With no terminals groups left, the plug-in falls back to all sections, and the bar
            // hall appears with a null groupId.
            _state.TerminalsGroups.Clear();
            Assert.Contains(Items(Snapshot()!, "halls"), h => (string)h["name"] == "Бар" && h["groupId"] is null);
        }

        [Fact]
        public void TakesHallNameByTableIdThenTableNumberThenTabName()
        {
            // The table Id still points to the main hall, so the lookup by Id wins over the
            // changed number 11.
            _state.Orders.Single(o => o.Number == 102).Tables![0].Number = 11;
            // A new Id matches no table, so the hall is found through the table number, which
            // gives the veranda.
            _state.Orders.Single(o => o.Number == 103).Tables![0].Id = Guid.NewGuid();
            var bar = _state.Orders.Single(o => o.Number == 101);
            // With no tables, the hall name falls back to the tab name.
            bar.Tables = null;
            bar.TabName = "Стойка";

            var tables = Tables(Snapshot()!);

            string Hall(int number) => (string)tables.Single(t => (int)t["orderNumber"] == number)["hallName"];
            Assert.Equal("Основной зал", Hall(102));
            Assert.Equal("Веранда", Hall(103));
            Assert.Equal("Стойка", Hall(101));
        }

        [Fact]
        public void IdentifiesTheRestaurant()
        {
            var snapshot = Snapshot()!;

            Assert.Equal("5c1e7a2f-3b94-4d0e-8f61-a2d7c09b4e38", snapshot["licenseUid"]);
            Assert.Equal("d0000000-0000-0000-0000-000000000001", snapshot["departmentId"]);
            Assert.Equal("Талле на Набережной", snapshot["restaurantName"]);
        }

        [Fact]
        public void FallsBackToCrmIdAndSkipsThePushWithoutEither()
        {
            // A whitespace-only uid counts as empty, and the licence uid is then taken from CrmId
            // in a dashed form.
            _state.Restaurant.IikoUid = " ";
            Assert.Equal("012-345-678", Snapshot()!["licenseUid"]);

            // With neither value present, the plug-in warns and skips the push. Next(0) only
            // checks for a snapshot that has already arrived.
            _state.Restaurant.CrmId = null;
            using (Start())
            {
                WaitForLog("WARN TalleNo: IikoUid ресторана пуст");
                Assert.Null(Next(0));
            }
        }

        [Fact]
        public void WarnsAndPushesNothingWithoutApiBaseUrl()
        {
            // A missing settings file and an empty ApiBaseUrl both give a warning and no snapshot
            // within 2 seconds.
            File.Delete(SettingsPath);
            Assert.Null(Snapshot(2));
            Assert.Contains("WARN TalleNo: ApiBaseUrl пуст.", _log.Lines);

            WriteSettings("", 30);
            Assert.Null(Snapshot(2));
        }

        [Fact]
        public void LogsServerErrorsAndKeepsPushingOnTheNextPass()
        {
            // The /missing path makes the server answer 404, which is logged as a warning and does
            // not stop later passes.
            WriteSettings($"http://localhost:{_port}/missing", 1);
            using (Start())
            {
                WaitForLog("WARN TalleNo ingest 404");

                // Each pass rereads the settings, so later passes post to a port where nothing
                // listens and fail with a logged error. The test requires that error between 4 and
                // 10 seconds after the switch.
                WriteSettings($"http://localhost:{FreePort()}", 1);
                var clock = Stopwatch.StartNew();
                WaitForLog("ERROR TalleNo ingest failed", 10);
                Assert.InRange(clock.Elapsed.TotalSeconds, 4, 10);
            }
        }

        /// <summary>
        /// A new operation service is built on every start. Its constructor links sections to their
        /// tables and terminals groups, so sections added to the state by a test are linked too.
        /// </summary>
        private TalleNoPlugin Start()
        {
            PluginContext.Operations = new InMemoryOperationService(_state);
            return new TalleNoPlugin();
        }

        /// <summary>
        /// Starts a plug-in, waits up to the given number of seconds for its first snapshot, and
        /// always disposes the plug-in. Returns null on timeout.
        /// </summary>
        private Dictionary<string, object>? Snapshot(int seconds = 10)
        {
            using (Start()) return Next(seconds);
        }

        /// <summary>
        /// TryTake with a timeout takes one snapshot from the server's Received collection. A
        /// failed take gives null, which tests assert as no push.
        /// </summary>
        private Dictionary<string, object>? Next(int seconds)
            => _server.Received.TryTake(out var snapshot, TimeSpan.FromSeconds(seconds)) ? snapshot : null;

        /// <summary>
        /// Polls the log every 50 ms for a line starting with the given text. After the given
        /// number of seconds it fails the test.
        /// </summary>
        private void WaitForLog(string start, int seconds = 5)
        {
            var clock = Stopwatch.StartNew();
            while (!_log.Lines.Any(l => l.StartsWith(start)))
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "no log line " + start);
                Thread.Sleep(50);
            }
        }

        private static List<Dictionary<string, object>> Tables(Dictionary<string, object> snapshot) => Items(snapshot, "tables");

        /// <summary>
        /// Snapshot arrays are read as enumerables of dictionaries. An element of any other shape
        /// throws on the cast.
        /// </summary>
        private static List<Dictionary<string, object>> Items(Dictionary<string, object> parent, string key)
            => ((IEnumerable)parent[key]).Cast<Dictionary<string, object>>().ToList();

        /// <summary>
        /// Packs a table's number, position, size and angle into one string so a whole layout
        /// compares in a single assertion.
        /// </summary>
        private static string Geometry(Dictionary<string, object> t)
            => $"{t["number"]} {t["x"]} {t["y"]} {t["width"]} {t["height"]} {t["angle"]}";

        /// <summary>
        /// The doubled braces in the interpolated string are literal braces. The URL is inserted as
        /// given, with no JSON escaping.
        /// </summary>
        private static void WriteSettings(string apiBaseUrl, int pushIntervalSeconds)
            => File.WriteAllText(SettingsPath, $"{{\"ApiBaseUrl\":\"{apiBaseUrl}\",\"PushIntervalSeconds\":{pushIntervalSeconds}}}");

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port. The listener stops at once so
        /// the port can be used elsewhere, or left unused to force a connection failure.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The plug-in logs from its own thread while the test thread reads, so lines are kept in a
        /// concurrent queue in arrival order.
        /// </summary>
        private sealed class ListLog : ILog
        {
            private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();

            public IEnumerable<string> Lines => _lines;

            public void Info(string message) => _lines.Enqueue("INFO " + message);
            public void Warn(string message) => _lines.Enqueue("WARN " + message);
            public void Error(string message) => _lines.Enqueue("ERROR " + message);
        }
    }
}
