/*
 * Gives each test its own temporary folder and makes it the process's current directory. The
 * service's relative paths for the SQLite database, the marketplace folders and the call log
 * therefore all land inside it. The constructor builds the database from schema.sql, and the seed
 * and Marketplace methods fill the tables and folders. Sql, Scalar, Count and CallsLog read back
 * what the service did, and WaitFor polls for the results of background work. Because the current
 * directory is process-wide, the assembly attribute turns off parallel tests.
 */
using System.Data.SQLite;
using BELVADEX.Caller.Framework.Jobs;
using Hangfire;
using Newtonsoft.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProcessorTaolifeSync.Tests
{
    /// <summary>
    /// A fresh working folder for one test: the database from db/schema.sql, the marketplace
    /// stand-in's folder and the outbox, all relative to the current folder as the service runs.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Static, so the job server starts once for the whole run and stays up across World
        /// instances.
        /// </summary>
        private static bool jobServerStarted;
        public readonly string Folder;

        public World()
        {
            Folder = Path.Combine(Path.GetTempPath(), "taolife-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "db"));
            Directory.CreateDirectory(Path.Combine(Folder, "marketplace", "orders"));
            Directory.CreateDirectory(Path.Combine(Folder, "marketplace", "refunds"));
            // Set before the schema runs, because Sql opens db/caller.db relative to the current
            // directory.
            Environment.CurrentDirectory = Folder;
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        }

        /// <summary>
        /// Starts the Hangfire job server as Program does, once for the test run.
        /// </summary>
        public static void StartJobServer()
        {
            if (jobServerStarted) return;
            // The flag is set only after both steps succeed, so a failed start is tried again by
            // the next caller.
            GlobalConfiguration.Configuration.UseSqlServerStorage("CallerEntities");
            HangfireBackgroundJobManager.Instance.Start();
            jobServerStarted = true;
        }

        /// <summary>
        /// Two cities with boundary points (only Hangzhou, 3301, takes 2-hour orders), service type 5
        /// at 40 per hour open 08:00-18:00 for 3 days, the refund users, the platform client and
        /// agents: one in Hangzhou and the platform account (status 99).
        /// </summary>
        public void SeedBackOffice()
        {
            // Region 4401 gets no boundary points, so only 3301 and 3101 are expected to get
            // pushes. Users 1 and 2 take roles 17 and 16, and client user 3 links to logon 1.
            Sql(@"
INSERT INTO Regions (Code, Name) VALUES (3301, '杭州'), (3101, '上海'), (4401, '广州');
INSERT INTO RegionLatLngs (RegionCode, Lat, Lng) VALUES (3301, 30.27, 120.15), (3301, 30.3, 120.2), (3101, 31.23, 121.47);
INSERT INTO ServiceTypes (Id, Name, Price) VALUES (5, '小时工', 40);
INSERT INTO ServiceConfigurations (ServiceTypeId, DaysAhead, WorkStart, WorkEnd) VALUES (5, 3, '08:00', '18:00');
INSERT INTO TaoLifeQuotes (CityCode, ServiceTime) VALUES (3301, 2), (3301, 3), (3101, 3);
INSERT INTO Roles (Id, Name) VALUES (1, '客户'), (16, '关闭退款'), (17, '退款申请');
INSERT INTO Users (UserId, Name, LoginName, RoleId) VALUES (1, '淘生活退款申请专员', 'refunder', 17), (2, '关闭退款专员', 'refundcloser', 16), (3, '平台', '4000000000', 1);
INSERT INTO Logons (Id, LoginName) VALUES (1, '4000000000');
INSERT INTO Clients (UserId, PhoneNumber, NickName, Logon_Id) VALUES (3, '4000000000', '平台', 1);
INSERT INTO Agents (Id, Name, Status, IsDelete, Address_Code) VALUES (1, '杭州服务商', 1, 0, 3301), (2, '平台', 99, 0, NULL);");
        }

        /// <summary>
        /// A message channel content: the order with create_order_params as an escaped JSON string.
        /// Prices are in cents and the duration in minutes.
        /// </summary>
        public static string Message(long orderId, int action, DateTime modified, int duration = 180, long price = 10000, string cityId = "330106")
        {
            // Serialized separately and nested as a string, which produces the escaped
            // create_order_params. Duration 180 minutes is three hours and price 10000 cents is
            // 100.00. The sub-order id is orderId times 10, so 5101 gives 51010.
            var createOrderParams = new
            {
                phone = "13900000001", city_id = cityId, duration, after_promotion_order_price = price,
                original_order_price = 12000, location = "30.27,120.15", remark = "带工具", street = "文三路1号",
                city = "杭州市", province = "浙江省", district = "西湖区", address = "3幢101",
                service_time = "2026-12-20 09:00:00", buyer_name = "张三",
                items = new[] { new { title = "小时工", price = 12000, quantity = 1, taobao_sub_order_id = orderId * 10 } }
            };
            return JsonConvert.SerializeObject(new
            {
                taobao_order_id = orderId, order_action_type = action,
                order_status_modified_time = modified.ToString("yyyy-MM-dd HH:mm:ss"),
                create_order_params = JsonConvert.SerializeObject(createOrderParams)
            });
        }

        /// <summary>
        /// The marketplace's order-info model of an order.
        /// </summary>
        public static object OrderInfo(int status, string street = "文三路1号")
        {
            return new
            {
                status,
                createOrderParam = new
                {
                    phone = "13900000001", cityId = "330106", location = "30.28,120.16", remark = "带工具", street,
                    buyerName = "张三", city = "杭州市", address = "3幢101", serviceTime = "2026-12-20 09:00:00",
                    province = "浙江省", district = "西湖区", duration = 180, afterPromotionOrderPrice = 10000,
                    createOrderItemParamList = new[] { new { title = "小时工", price = 12000, quantity = 1, refundStatus = 0 } }
                }
            };
        }

        public void Sql(string sql)
        {
            // Opens a new connection per call. BusyTimeout lets a statement wait for a lock held
            // by the running service instead of failing at once.
            using (var connection = new SQLiteConnection("Data Source=db/caller.db;BusyTimeout=30000"))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection)) command.ExecuteNonQuery();
            }
        }

        public object Scalar(string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=db/caller.db;BusyTimeout=30000"))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection)) return command.ExecuteScalar();
            }
        }

        public long Count(string table, string where = "1=1")
        {
            // where is inserted as raw SQL, and the default 1=1 counts every row.
            return Convert.ToInt64(Scalar($"SELECT COUNT(*) FROM [{table}] WHERE {where}"));
        }

        public string Read(string path)
        {
            // A missing file reads as empty text, so checks on CallsLog before any call fail
            // instead of throwing.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Read again on each access, so WaitFor conditions see lines the service appends.
        /// </summary>
        public string CallsLog => Read("marketplace/calls.log");

        public void MarketplaceOrder(long orderId, object model)
        {
            File.WriteAllText($"marketplace/orders/{orderId}.json", JsonConvert.SerializeObject(model));
        }

        public void MarketplaceRefund(object refund, long refundId)
        {
            // The file is named by refundId, which need not match the RefundId inside, so one
            // refund can be listed twice. Writing an existing id replaces the file.
            File.WriteAllText($"marketplace/refunds/{refundId}.json", JsonConvert.SerializeObject(refund));
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 200 ms until the deadline and checks once more after it, so a condition
            // met during the last sleep still counts.
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        public void Dispose()
        {
            // Moving the current directory out first means the folder is not in use as the current
            // directory when it is deleted.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            // An IOException, such as a file still held open, leaves the folder behind instead of
            // failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
