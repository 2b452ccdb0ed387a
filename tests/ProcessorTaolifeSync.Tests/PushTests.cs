/*
 * Checks the requests Timer pushes to the marketplace by reading them back from the call log in
 * the World folder. Each test starts a Timer against seeded back-office tables and waits until the
 * scheduling push appears. It then parses the logged request JSON. LastCall picks the newest
 * logged request of one kind, and Bitmap pulls one day's slot string out of a scheduling push. The
 * timer is stopped in a finally block so its background loop does not outlive the World.
 */
using Newtonsoft.Json.Linq;

namespace ProcessorTaolifeSync.Tests
{
    public class PushTests
    {
        /// <summary>
        /// Worked numbers: TimeStep 30 gives 48 half-hour slots a day, and Price 40 per hour makes
        /// the 8-hour price of 320 that the first test expects.
        /// </summary>
        private static readonly CityPrice Hangzhou = new CityPrice { Name = "杭州", CityCode = 3301, Price = 40, Status = true, TimeStep = 30 };

        /// <summary>
        /// The request of the last call of that kind in the marketplace stand-in's call log.
        /// </summary>
        private static JObject LastCall(World world, string request)
        {
            // Log lines are tab-separated, with the request name in the second field and its JSON
            // in the third. The tabs around the name make it match a whole field only. Last throws
            // when no such call was logged.
            var line = world.CallsLog.Split('\n').Last(l => l.Contains("\t" + request + "\t"));
            return JObject.Parse(line.Split('\t')[2]);
        }

        private static string Bitmap(JObject schedulePush, DateTime day)
        {
            // CalendarList holds JSON as a string, so it is parsed a second time. Only the first
            // calendar is read, and Single fails the test if the day is missing or listed twice.
            var calendar = JArray.Parse((string)schedulePush["CalendarList"])[0];
            return (string)calendar["work_time"].Single(w => (string)w["date"] == day.ToString("yyyy-MM-dd"))["bitmap"];
        }

        [Fact]
        public void BaseDataPushSendsCityBusinessAreaPricesServantAndSchedule()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                // Start returns the errors it collected, and the test expects none once the pushes
                // have run.
                var errors = timer.Start(new List<CityPrice> { Hangzhou });
                try
                {
                    // The test waits only for the scheduling push and then reads the other pushes
                    // straight from the log, so it expects them to be logged before the scheduling
                    // push.
                    Assert.True(World.WaitFor(() => world.CallsLog.Contains("LifeDaojiaServiceServantSchedulingPushRequest")));
                    Assert.Empty(errors);

                    var city = LastCall(world, "LifeDaojiaServiceCityPushRequest");
                    // The expected 330100 is the city code 3301 times 100.
                    Assert.Equal(330100, (long)city["CityCode"]);
                    Assert.Equal(1, (long)city["Status"]);

                    var biz = LastCall(world, "LifeDaojiaServiceBizPushRequest");
                    Assert.Equal("H", (string)biz["BizInitial"]);
                    Assert.Equal("[[{\"lon\":120.15,\"lat\":30.27},{\"lon\":120.2,\"lat\":30.3}]]", (string)biz["BizRange"]);

                    var prices = JArray.Parse((string)LastCall(world, "LifeDaojiaServiceItemPricePushRequest")["Prices"]);
                    Assert.Equal(new[] { 2, 3, 4, 5, 6, 7, 8 }, prices.Select(p => (int)p["duration"]));
                    Assert.Equal(320m, (decimal)prices.Last()["price"]);

                    var servant = LastCall(world, "LifeDaojiaServiceServantPushRequest");
                    Assert.Equal("3301", (string)JObject.Parse((string)servant["Customer"])["customerId"]);

                    var schedule = LastCall(world, "LifeDaojiaServiceServantSchedulingPushRequest");
                    Assert.Equal("3301", (string)schedule["CustomId"]);
                    // With 30-minute slots, 16 blocked ('1') slots run up to 08:00, 20 vacant
                    // ('0') slots cover 08:00-18:00 and 12 blocked slots fill the evening, 48 in
                    // all. Tomorrow is used so that no slot has already begun.
                    Assert.Equal(new string('1', 16) + new string('0', 20) + new string('1', 12), Bitmap(schedule, DateTime.Today.AddDays(1)));
                }
                finally
                {
                    timer.Stop();
                }
            }
        }

        [Fact]
        public void BitmapHasOneSlotPerTimeStepAndBlocksPastAndClosedSlots()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                timer.Start(new List<CityPrice> { new CityPrice { Name = "杭州", CityCode = 3301, Status = false, TimeStep = 60 } });
                try
                {
                    Assert.True(World.WaitFor(() => world.CallsLog.Contains("LifeDaojiaServiceServantSchedulingPushRequest")));
                    var schedule = LastCall(world, "LifeDaojiaServiceServantSchedulingPushRequest");
                    Assert.Equal(0, (long)schedule["Status"]);
                    // With 60-minute slots the same hours give 8 + 10 + 6 = 24 characters.
                    Assert.Equal("111111110000000000111111", Bitmap(schedule, DateTime.Today.AddDays(2)));

                    // Today's slots that have begun are not vacant any more.
                    var today = Bitmap(schedule, DateTime.Today);
                    // The slot holding the current hour has already begun, so it must read '1'
                    // even within opening hours.
                    Assert.Equal('1', today[DateTime.Now.Hour]);
                    // Three dates, matching the seeded three days ahead.
                    Assert.Equal(3, JArray.Parse((string)schedule["CalendarList"])[0]["work_time"].Count());
                }
                finally
                {
                    timer.Stop();
                }
            }
        }

        [Fact]
        public void BizRangeKeepsThePointsInTheirStoredOrder()
        {
            using (var world = new World())
            {
                world.Sql("INSERT INTO RegionLatLngs (Id, RegionCode, Lat, Lng) VALUES (9, 4401, 23.1, 113.3), (3, 4401, 23.2, 113.2), (5, 3301, 30.1, 120.1)");
                // Id 3 comes before Id 9 although it was inserted second, and the 3301 point is
                // left out. Each point gives lon before lat.
                Assert.Equal("[[{\"lon\":113.2,\"lat\":23.2},{\"lon\":113.3,\"lat\":23.1}]]", Timer.BizRange(4401));
            }
        }
    }
}
