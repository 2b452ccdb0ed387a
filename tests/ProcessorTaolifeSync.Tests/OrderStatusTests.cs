/*
 * Checks the timer's status side: the background loop that Start runs, CreateLostTaolifeOrder,
 * IsChangeTaolifeStatusError, RefreshOrderStatus and the order-info queries. Tests write
 * TaolifeOrders rows directly and put marketplace copies in place with MarketplaceOrder. They then
 * read the stored action type, the seller responses written into the marketplace order file, the
 * exception log and the call log. IsChangeTaolifeStatusError answers true when the change ended in
 * an error and false when it was sent, or when only the local step failed.
 */
using Newtonsoft.Json.Linq;

namespace ProcessorTaolifeSync.Tests
{
    public class OrderStatusTests
    {
        /// <summary>
        /// Inserts a complete stored order with fixed buyer, city 330106, 180 minutes and prices
        /// 10000 and 12000. modified is pasted into the SQL as it is, so callers pass an SQL
        /// expression such as datetime('now','localtime','-1 day') for yesterday.
        /// </summary>
        private static void StoredOrder(World world, long id, int action, string modified = "datetime('now','localtime')")
        {
            world.Sql("INSERT INTO TaolifeOrders (taobao_order_id, order_action_type, order_status_modified_time, create_order_params_phone, create_order_params_city_id, " +
                      "create_order_params_duration, create_order_params_after_promotion_order_price, create_order_params_original_order_price, create_order_params_location, " +
                      "create_order_params_remark, create_order_params_street, create_order_params_city, create_order_params_province, create_order_params_district, " +
                      "create_order_params_address, create_order_params_service_time, create_order_params_buyer_name) " +
                      $"VALUES ({id}, {action}, {modified}, '13900000001', '330106', 180, 10000, 12000, '30.27,120.15', '带工具', '文三路1号', '杭州市', '浙江省', '西湖区', '3幢101', '2026-12-20 09:00:00', '张三')");
        }

        private static object Action(World world, long id)
        {
            // The value comes back boxed from the database, so the tests compare it with long
            // literals such as 3L; a boxed int would not be equal.
            return world.Scalar($"SELECT order_action_type FROM TaolifeOrders WHERE taobao_order_id = {id}");
        }

        [Fact]
        public void BackgroundLoopReplaysTodaysPaidOrdersWithoutServiceOrderOfToday()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                // 6201 is accepted today and already has today's service order. 6202 was paid
                // yesterday, and 6203 is only created. Only 6209, paid today with no service
                // order, should be replayed.
                StoredOrder(world, 6201, 3);
                world.Sql("INSERT INTO ServiceOrders (OrderCode, CreateTime) VALUES ('6201', datetime('now','localtime'))");
                StoredOrder(world, 6202, 2, "datetime('now','localtime','-1 day')");
                StoredOrder(world, 6203, 1);
                StoredOrder(world, 6209, 2);
                // Every order has a marketplace copy, so the call-log check below shows that the
                // loop itself skipped 6201 to 6203.
                foreach (var id in new[] { 6201, 6202, 6203, 6209 }) world.MarketplaceOrder(id, World.OrderInfo(22));
                var timer = new Timer();
                timer.Start();
                try
                {
                    Assert.True(World.WaitFor(() => world.Count("ServiceOrders", "OrderCode = '6209' AND Agent_Id = 1") == 1));
                }
                finally
                {
                    timer.Stop();
                    // Gives a pass already under way time to end before the asserts run and the
                    // world is disposed.
                    Thread.Sleep(1500);
                }
                // Replayed as paid: accepted on the marketplace and stored as 3.
                Assert.Equal(3L, Action(world, 6209));
                Assert.Equal(3, (long)JObject.Parse(world.Read("marketplace/orders/6209.json"))["sellerResponses"].Single()["orderActionType"]);
                // Two service orders: the one inserted for 6201 and the one the replay made for
                // 6209.
                Assert.Equal(2, world.Count("ServiceOrders"));
                foreach (var id in new[] { 6201, 6202, 6203 }) Assert.DoesNotContain($"\"MainOrderId\":{id}", world.CallsLog);
            }
        }

        [Fact]
        public void CreateLostTaolifeOrderThrowsForAnUnknownOrderAndNeverDuplicatesAServiceOrder()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                // Neither a stored row nor a marketplace copy exists for 6301, so the call throws.
                Assert.ThrowsAny<Exception>(() => timer.CreateLostTaolifeOrder(6301));

                // Accepted today, but its service order was created yesterday: the loop replays it.
                StoredOrder(world, 6302, 3);
                world.Sql("INSERT INTO ServiceOrders (OrderCode, CreateTime) VALUES ('6302', datetime('now','localtime','-1 day'))");
                world.MarketplaceOrder(6302, World.OrderInfo(22));
                timer.CreateLostTaolifeOrder(6302);

                // Still one service order and no seller response. The existing service order stops
                // the creation even though it was created yesterday.
                Assert.Equal(1, world.Count("ServiceOrders"));
                Assert.DoesNotContain("sellerResponses", world.Read("marketplace/orders/6302.json"));
            }
        }

        [Fact]
        public void IsChangeTaolifeStatusErrorSendsTheAttributeStoresTheActionAndLogs()
        {
            using (var world = new World())
            {
                StoredOrder(world, 6401, 3);
                world.MarketplaceOrder(6401, World.OrderInfo(31));

                // False means no error. The refusal remark is sent as the attributeParams JSON,
                // and action 8 is stored locally.
                Assert.False(new Timer().IsChangeTaolifeStatusError(8, 6401, new RefuseRemark { refuse_remark = "阿姨已约满" }));

                var sent = JObject.Parse(world.Read("marketplace/orders/6401.json"))["sellerResponses"].Single();
                Assert.Equal(8, (long)sent["orderActionType"]);
                Assert.Equal("{\"refuse_remark\":\"阿姨已约满\"}", (string)sent["attributeParams"]);
                Assert.Equal(8L, Action(world, 6401));
                // The call is logged even on success, with an empty fail reason.
                Assert.Equal(1, world.Count("TaolifeExceptionLogs", "Topic = 'IsChangeTaolifeStatusError' AND TaoOrderId = 6401 AND ActionType = 8 AND FailReason = ''"));
            }
        }

        [Fact]
        public void IsChangeTaolifeStatusErrorAnswersTheMarketplacesRefusalAndLogsEveryFailure()
        {
            using (var world = new World())
            {
                var timer = new Timer();
                StoredOrder(world, 6501, 3);
                // 6501 has no marketplace copy, so the marketplace refuses the change. The answer
                // is true, the stored action stays 3, and the refusal text is logged.
                Assert.True(timer.IsChangeTaolifeStatusError(4, 6501, new ServerInfo { serverName = "李阿姨", serverPhone = "13800000002" }));
                Assert.Equal(3L, Action(world, 6501));
                Assert.Equal(1, world.Count("TaolifeExceptionLogs", "TaoOrderId = 6501 AND FailReason LIKE '%order 6501 does not exist%'"));

                // Accepted by the marketplace but unknown locally: not a refusal, yet logged as a failure.
                world.MarketplaceOrder(6502, World.OrderInfo(31));
                // The marketplace accepts the change, but 6502 has no local row. The answer is
                // false, yet a failure with a reason is logged.
                Assert.False(timer.IsChangeTaolifeStatusError(4, 6502, null));
                Assert.Equal(1, world.Count("TaolifeExceptionLogs", "TaoOrderId = 6502 AND Topic = 'IsChangeTaolifeStatusError' AND FailReason <> ''"));

                // The call itself fails before the marketplace answers: an error.
                File.WriteAllText("marketplace/orders/6503.json", "{");
                Assert.True(timer.IsChangeTaolifeStatusError(4, 6503, null));
            }
        }

        [Fact]
        public void RefreshOrderStatusStoresTheMappedMarketplaceStatus()
        {
            using (var world = new World())
            {
                StoredOrder(world, 6601, 2);
                world.MarketplaceOrder(6601, World.OrderInfo(22));

                // Stored 2 and marketplace status 22 give 3. The call answers true with the
                // previous and new action types and stores the 3.
                Assert.True(new Timer().RefreshOrderStatus(6601, out var prev, out var next));
                Assert.Equal((2L, 3L), (prev, next));
                Assert.Equal(3L, Action(world, 6601));
            }
        }

        [Fact]
        public void RefreshOrderStatusThrowsForAnUnmappedStatusOrAnUnknownOrder()
        {
            using (var world = new World())
            {
                var timer = new Timer();
                StoredOrder(world, 6701, 2);
                world.MarketplaceOrder(6701, World.OrderInfo(21));
                // Status 21 has no mapping, so the call throws and the stored 2 is left alone. An
                // order with no row or marketplace copy throws too.
                Assert.ThrowsAny<Exception>(() => timer.RefreshOrderStatus(6701, out _, out _));
                Assert.Equal(2L, Action(world, 6701));
                Assert.ThrowsAny<Exception>(() => timer.RefreshOrderStatus(6702, out _, out _));
            }
        }

        [Fact]
        public void OrderInfoQueriesAnswerTheModelAndReportUnknownOrders()
        {
            using (var world = new World())
            {
                var timer = new Timer();
                world.MarketplaceOrder(6801, World.OrderInfo(33, "延安路9号"));

                // The marketplace status comes back as it is, here 33.
                Assert.Equal(33, timer.GetTaolifeOrderStatus(6801));
                Assert.Contains("延安路9号", timer.QueryOrderInfo(6801).Model);
                // For an unknown order, GetTaolifeOrderStatus throws with the marketplace's
                // message, while QueryOrderInfo answers with IsError set instead.
                Assert.Contains("order 6802 does not exist", Assert.ThrowsAny<Exception>(() => timer.GetTaolifeOrderStatus(6802)).Message);
                Assert.True(timer.QueryOrderInfo(6802).IsError);
            }
        }
    }
}
