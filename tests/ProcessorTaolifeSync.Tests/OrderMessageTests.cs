/*
 * Drives the Taolife order Timer with marketplace order messages and checks what they leave
 * behind. Each test builds a World, seeds it, and feeds messages either through
 * SimulateOnMessageEvent or, by reflection, to the private OrderProcess and PaidToPaid methods. It
 * then counts database rows and reads the marketplace order files, the call log and the outbox. In
 * these tests, action 1 stores the order and registers the buyer, and action 2 settles it into a
 * paid service order. Actions 7, 8 and 10 lead to skipped, refused or cancelled orders. orderCache
 * and taoorderidList are static and read with no timer, so they outlive a test; the tests that use
 * them remove or clear their entries.
 */
using System.Reflection;
using DomainModel.Aggregate.Taolife;

namespace ProcessorTaolifeSync.Tests
{
    public class OrderMessageTests
    {
        /// <summary>
        /// Covers both instance and static non-public members. One lookup therefore finds the
        /// timer's own fields and methods as well as the static lists that are read with no timer.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Calls a private method of the timer; a message is parsed as OnMessage does, without its wait.
        /// </summary>
        private static object Call(Timer timer, string method, object arg)
        {
            // A string is taken as raw message content. Every backslash is dropped, then quoted
            // objects are unwrapped, before FastJSON builds a TaolifeOrder. For example,
            // "{\"a\":1}" becomes {"a":1}. Any other argument, such as the long order id that
            // PaidToPaid takes, is passed on unchanged.
            if (arg is string message)
            {
                arg = FastJSON.JSON.ToObject<TaolifeOrder>(message.Replace("\\", "").Replace("\"{", "{").Replace("}\"", "}"));
            }
            // GetMethod looks up by name alone, so an overloaded name would throw an
            // ambiguous-match exception. An exception thrown by the method itself arrives wrapped
            // in a TargetInvocationException. A bool result comes back boxed, which is why callers
            // cast it.
            return typeof(Timer).GetMethod(method, Private).Invoke(timer, new[] { arg });
        }

        private static T Field<T>(string name, Timer timer = null)
        {
            // With no timer this reads a static field, because GetValue ignores the target for
            // static fields. Lists come back as the same object the timer holds, so adding to or
            // clearing them changes what the timer sees.
            return (T)typeof(Timer).GetField(name, Private).GetValue(timer);
        }

        private static decimal Money(World world, string sql)
        {
            // Converts the query's single value so that money columns can be compared with decimal
            // literals such as 120m, whatever numeric type the provider hands back.
            return Convert.ToDecimal(world.Scalar(sql));
        }

        [Fact]
        public void CreatedMessageStoresOrderWithItemsOnceAndRegistersTheBuyerOnce()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                // The same created message is sent twice. The asserts below require the order, its
                // one sub-order, the user and the client to each exist once.
                timer.SimulateOnMessageEvent(World.Message(910001, 1, DateTime.Now));
                timer.SimulateOnMessageEvent(World.Message(910001, 1, DateTime.Now));

                Assert.Equal(1, world.Count("TaolifeOrders", "taobao_order_id = 910001 AND order_action_type = 1 AND create_order_params_city_id = '330106'"));
                Assert.Equal(1, world.Count("TaolifeSubOrders"));
                Assert.Equal(1, world.Count("TaolifeSubOrders", "taobao_sub_order_id = 9100010 AND TaolifeOrder_Id = (SELECT Id FROM TaolifeOrders)"));
                Assert.Equal(1, world.Count("Users", "LoginName = '13900000001'"));
                // The client must carry the buyer's phone and nickname and be linked both to the
                // user and to the logon that have the phone as login name.
                Assert.Equal(1, world.Count("Clients", "PhoneNumber = '13900000001' AND NickName = '张三' AND UserId = (SELECT UserId FROM Users WHERE LoginName = '13900000001') AND Logon_Id IN (SELECT Id FROM Logons WHERE LoginName = '13900000001')"));

                // Another order of the same buyer is stored, but the login name is taken: no second account.
                timer.SimulateOnMessageEvent(World.Message(910002, 1, DateTime.Now));
                Assert.Equal(2, world.Count("TaolifeOrders"));
                Assert.Equal(1, world.Count("Users", "LoginName = '13900000001'"));
                Assert.Equal(1, world.Count("Clients", "PhoneNumber = '13900000001'"));
            }
        }

        [Fact]
        public void PaidOrderIsSettledWithTopUpAcceptedPooledAndAnnounced()
        {
            // Started before the world so that background jobs can run. The push text and the
            // address details are checked with WaitFor at the end, not at once.
            World.StartJobServer();
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                // Puts a marketplace copy of the order in place, so the seller response sent after
                // payment has an order to answer.
                world.MarketplaceOrder(910003, World.OrderInfo(31, "文二路2号"));
                timer.SimulateOnMessageEvent(World.Message(910003, 1, DateTime.Now));
                // The paid message goes straight to OrderProcess, so the test does not sit through
                // the wait that OnMessage has.
                Call(timer, "OrderProcess", World.Message(910003, 2, DateTime.Now));

                // 3 hours at 40 = 120; the marketplace paid 100, so 20 is topped up by 支付宝支付.
                Assert.Equal(1, world.Count("ServiceOrders", "OrderCode = '910003' AND Status = 2 AND IsPayOff = 1 AND Agent_Id = 1"));
                Assert.Equal(120m, Money(world, "SELECT TotalPrice FROM ServiceOrders"));
                Assert.Equal(120m, Money(world, "SELECT PaidAmount FROM ServiceOrders"));
                // The payment record's code is TLS followed by the marketplace order id, and it is
                // the record the service order points to.
                Assert.Equal(1, world.Count("PaymentRecords", "IsSuccess = 1 AND PayCode = 'TLS910003' AND Id = (SELECT PaymentRecord_Id FROM ServiceOrders)"));
                // Mode 1 holds the marketplace's 100 and Mode 2 the 20 topped up. 100 + 20 gives
                // the 120 paid amount, and both payments have Startus 1.
                Assert.Equal(100m, Money(world, "SELECT AmountPaid FROM Payments WHERE Mode = 1 AND Startus = 1"));
                Assert.Equal(20m, Money(world, "SELECT AmountPaid FROM Payments WHERE Mode = 2 AND Startus = 1"));
                Assert.Equal(2, world.Count("Payments"));

                // Action 3 is sent to the marketplace, as the order file and the call log show,
                // and the stored order is moved to 3 as well.
                Assert.Contains("\"orderActionType\": 3", world.Read("marketplace/orders/910003.json"));
                Assert.Contains("LocalOrderSellerresponseRequest", world.CallsLog);
                Assert.Equal(1, world.Count("TaolifeOrders", "order_action_type = 3"));
                // After the payment, the service order enters the scramble pool, an SMS goes to
                // the buyer's phone, and one notification row is written for the order.
                Assert.Equal(1, world.Count("ScrambleOrders", "OrderId = (SELECT Id FROM ServiceOrders)"));
                Assert.Contains("13900000001", world.Read("outbox/sms.txt"));
                Assert.Equal(1, world.Count("MessageNotifiys", "OrderCode = '910003'"));

                Assert.True(World.WaitFor(() => world.Read("outbox/push.txt").Contains("订单910003")));
                Assert.True(World.WaitFor(() => world.Count("ServiceOrders", "ServiceAddress1_OneTime LIKE '%文二路2号' AND ServiceAddressLat = '30.28'") == 1));
            }
        }

        [Fact]
        public void PaidAboveTotalPriceAddsCashbackAndARepeatedPaidMessageChangesNothing()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                world.MarketplaceOrder(910004, World.OrderInfo(31));
                // A price of 15000 is the 150 of the comment below, so this field is in
                // hundredths. The default gives the 100 paid in the test above.
                timer.SimulateOnMessageEvent(World.Message(910004, 1, DateTime.Now, price: 15000));
                Call(timer, "OrderProcess", World.Message(910004, 2, DateTime.Now, price: 15000));
                // The second paid message must change nothing: one service order, one payment
                // record and a single seller response in the call log.
                Call(timer, "OrderProcess", World.Message(910004, 2, DateTime.Now, price: 15000));

                // Paid 150 for 120: 30 goes back as 钱包返现, which counts against the paid amount.
                Assert.Equal(1, world.Count("ServiceOrders"));
                Assert.Equal(1, world.Count("ServiceOrders", "Status = 2 AND IsPayOff = 1"));
                Assert.Equal(120m, Money(world, "SELECT PaidAmount FROM ServiceOrders"));
                Assert.Equal(1, world.Count("PaymentRecords", "IsSuccess = 1"));
                // 150 − 120 = 30 in Mode 3. No Mode 2 top-up is made because 150 covers the 120,
                // so the two payments are the marketplace's and the cashback.
                Assert.Equal(30m, Money(world, "SELECT AmountPaid FROM Payments WHERE Mode = 3"));
                Assert.Equal(0, world.Count("Payments", "Mode = 2"));
                Assert.Equal(2, world.Count("Payments"));
                Assert.Equal(1, world.Count("ScrambleOrders"));
                Assert.Single(world.CallsLog.Split('\n'), l => l.Contains("LocalOrderSellerresponseRequest"));
            }
        }

        [Fact]
        public void PaidMessageBeforeCreatedWaitsInCacheUntilPaidToPaidFinishesIt()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                // orderCache is static, so the finally block removes this test's id to keep it out
                // of other tests.
                var cache = Field<List<long>>("orderCache");
                world.MarketplaceOrder(910005, World.OrderInfo(31));
                try
                {
                    // Paid before any created message: the id is parked in the cache and no
                    // service order is made yet.
                    Call(timer, "OrderProcess", World.Message(910005, 2, DateTime.Now));
                    Assert.Contains(910005L, cache);
                    Assert.Equal(0, world.Count("ServiceOrders"));

                    timer.SimulateOnMessageEvent(World.Message(910005, 1, DateTime.Now));
                    // Once the created message has stored the order, PaidToPaid for the cached id
                    // builds the paid service order and answers true.
                    Assert.True((bool)Call(timer, "PaidToPaid", 910005L));
                }
                finally
                {
                    cache.Remove(910005L);
                }

                Assert.Equal(1, world.Count("ServiceOrders", "OrderCode = '910005' AND Status = 2 AND IsPayOff = 1"));
                Assert.Equal(1, world.Count("PaymentRecords", "IsSuccess = 1"));
                Assert.Equal(1, world.Count("TaolifeOrders", "order_action_type = 3"));
                Assert.Contains("\"orderActionType\": 3", world.Read("marketplace/orders/910005.json"));
            }
        }

        [Fact]
        public void PaidToPaidServesAnUnknownBuyerByThePlatformClientAndSkipsServedOrCancelledOrders()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                // The buyer's phone is a login name already, so no client is registered for it.
                world.Sql("INSERT INTO Users (UserId, Name, LoginName, RoleId) VALUES (4, '张三', '13900000001', 1)");
                var timer = new Timer();
                world.MarketplaceOrder(910012, World.OrderInfo(31));
                world.MarketplaceOrder(910013, World.OrderInfo(31));
                timer.SimulateOnMessageEvent(World.Message(910012, 1, DateTime.Now));
                timer.SimulateOnMessageEvent(World.Message(910013, 1, DateTime.Now));
                // Action 7 is stored for 910013 before any payment step, so PaidToPaid must pass
                // it by.
                Call(timer, "OrderProcess", World.Message(910013, 7, DateTime.Now));

                // PaidToPaid answers true each time, even for an order already served and for the
                // one at action 7. Only the first call creates a service order and sends the one
                // seller response.
                Assert.True((bool)Call(timer, "PaidToPaid", 910012L));
                Assert.True((bool)Call(timer, "PaidToPaid", 910012L));
                Assert.True((bool)Call(timer, "PaidToPaid", 910013L));

                Assert.Equal(1, world.Count("ServiceOrders"));
                // With no client of its own, the order goes to the client whose phone is
                // 4000000000.
                Assert.Equal(1, world.Count("ServiceOrders", "OrderCode = '910012' AND Client_Id = (SELECT Id FROM Clients WHERE PhoneNumber = '4000000000')"));
                Assert.Single(world.CallsLog.Split('\n'), l => l.Contains("LocalOrderSellerresponseRequest"));
            }
        }

        [Fact]
        public void PaidOrderThatRollsBackSendsNoSmsOrPopUp()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                world.MarketplaceOrder(910014, World.OrderInfo(31));
                world.MarketplaceOrder(910015, World.OrderInfo(31));
                timer.SimulateOnMessageEvent(World.Message(910014, 1, DateTime.Now));
                timer.SimulateOnMessageEvent(World.Message(910015, 1, DateTime.Now));
                // The database refuses every payment record, so each attempt rolls back.
                world.Sql("CREATE TRIGGER RefusePayments BEFORE INSERT ON PaymentRecords BEGIN SELECT RAISE(ABORT, 'refused'); END;");

                // Both ways of paying must fail cleanly. OrderProcess for 910014 and PaidToPaid
                // for 910015, which answers false, leave no service order, no SMS text and no
                // notification.
                Call(timer, "OrderProcess", World.Message(910014, 2, DateTime.Now));
                Assert.False((bool)Call(timer, "PaidToPaid", 910015L));

                Assert.Equal(0, world.Count("ServiceOrders"));
                Assert.Equal("", world.Read("outbox/sms.txt"));
                Assert.Equal(0, world.Count("MessageNotifiys"));
            }
        }

        [Fact]
        public void TwoHourOrderIsRefusedOutsideTheTwoHourCitiesAndServedInOne()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                // This list belongs to the timer instance. Adding 3301 lets the messages' default
                // city through, while city 310101 is refused.
                Field<List<int>>("twoHourServiceCities", timer).Add(3301);
                world.MarketplaceOrder(910006, World.OrderInfo(31));
                world.MarketplaceOrder(910007, World.OrderInfo(31));
                // The fourth argument, 120, shows up below as Total = 2 and a price of 2 × 40 =
                // 80, against 3 hours and 120 by default.
                timer.SimulateOnMessageEvent(World.Message(910006, 1, DateTime.Now, 120, cityId: "310101"));
                timer.SimulateOnMessageEvent(World.Message(910007, 1, DateTime.Now, 120));
                Call(timer, "OrderProcess", World.Message(910006, 2, DateTime.Now, 120, cityId: "310101"));
                Call(timer, "OrderProcess", World.Message(910007, 2, DateTime.Now, 120));

                var refused = world.Read("marketplace/orders/910006.json");
                // The refused order gets action 8 with a refusal remark and never an accept. It is
                // stored as 8 and gets no service order.
                Assert.Contains("\"orderActionType\": 8", refused);
                Assert.Contains("refuse_remark", refused);
                Assert.DoesNotContain("\"orderActionType\": 3", refused);
                Assert.Equal(1, world.Count("TaolifeOrders", "taobao_order_id = 910006 AND order_action_type = 8"));
                Assert.Equal(0, world.Count("ServiceOrders", "OrderCode = '910006'"));

                Assert.Equal(1, world.Count("ServiceOrders", "OrderCode = '910007' AND Total = 2 AND Status = 2"));
                Assert.Equal(80m, Money(world, "SELECT TotalPrice FROM ServiceOrders WHERE OrderCode = '910007'"));
                Assert.Contains("\"orderActionType\": 3", world.Read("marketplace/orders/910007.json"));
            }
        }

        [Fact]
        public void CancelMessageCancelsTheServiceOrderAndKeepsItsPayments()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                world.MarketplaceOrder(910008, World.OrderInfo(31));
                timer.SimulateOnMessageEvent(World.Message(910008, 1, DateTime.Now));
                Call(timer, "OrderProcess", World.Message(910008, 2, DateTime.Now));
                // Action 10 after payment moves the service order to Status 3 and writes an
                // operating record that names status 10. Both successful payments and the 120 paid
                // amount stay.
                Call(timer, "OrderProcess", World.Message(910008, 10, DateTime.Now));

                Assert.Equal(1, world.Count("ServiceOrders", "OrderCode = '910008' AND Status = 3"));
                Assert.Equal(1, world.Count("OperatingRecords", "Remark = '淘生活状态10变化导致取消订单' AND ServiceOrder_Id = (SELECT Id FROM ServiceOrders)"));
                Assert.Equal(2, world.Count("Payments", "Startus = 1"));
                Assert.Equal(120m, Money(world, "SELECT PaidAmount FROM ServiceOrders"));
            }
        }

        [Fact]
        public void CancelWithoutServiceOrderStoresTheNewActionType()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                timer.SimulateOnMessageEvent(World.Message(910009, 1, DateTime.Now));
                // With no service order, action 8 only overwrites the stored action type; nothing
                // is cancelled or recorded.
                Call(timer, "OrderProcess", World.Message(910009, 8, DateTime.Now));

                Assert.Equal(1, world.Count("TaolifeOrders", "taobao_order_id = 910009 AND order_action_type = 8"));
                Assert.Equal(0, world.Count("ServiceOrders"));
                Assert.Equal(0, world.Count("OperatingRecords"));
            }
        }

        [Fact]
        public void OrderWaitingTenMinutesWithoutServiceOrderSendsOneMail()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                // The list is static and cleared first, because an id already in it gets no mail,
                // as the last check shows.
                Field<List<long>>("taoorderidList").Clear();
                // Counts .eml files in outbox/mail, or 0 while the folder does not exist.
                Func<int> mails = () => Directory.Exists("outbox/mail") ? Directory.GetFiles("outbox/mail", "*.eml").Length : 0;

                // Nine minutes old is still below the limit, so no mail is sent.
                Call(timer, "OrderProcess", World.Message(910010, 1, DateTime.Now.AddMinutes(-9)));
                Assert.Equal(0, mails());

                // Ten minutes old, and slightly more by the time it is handled, gives exactly one
                // mail.
                Call(timer, "OrderProcess", World.Message(910011, 1, DateTime.Now.AddMinutes(-10)));
                Assert.Equal(1, mails());
                // The same order again sends no second mail.
                Call(timer, "OrderProcess", World.Message(910011, 1, DateTime.Now.AddMinutes(-10)));
                Assert.Equal(1, mails());
            }
        }
    }
}
