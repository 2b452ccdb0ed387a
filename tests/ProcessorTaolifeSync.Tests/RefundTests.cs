/*
 * Exercises the refund side of Timer. GetRefunds copies marketplace refunds into
 * TaolifeRefundOrders, and when the Hangfire job server runs, audit forms follow in
 * OrderRefundApplilcationForms. Other tests cover IsOrderRefunded, GetTaolifeOrderRefund, the
 * daily report and failing marketplace calls. Each test writes ServiceOrders rows and refund files
 * into a fresh World, calls one Timer method, then checks the database, the log file or the call
 * log. Tests that depend on background jobs start the server and poll with WaitFor; the others
 * check at once.
 */
namespace ProcessorTaolifeSync.Tests
{
    public class RefundTests
    {
        /// <summary>
        /// Computed once, when the class loads, one minute in the past, so a refund stamped with it
        /// falls inside the one-day window. The skipped refund is stamped a day and five minutes
        /// back instead.
        /// </summary>
        private static readonly string Now = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// created is a SQL expression, not a value. The default stamps the order with the local
        /// time now, and the daily report test passes a day earlier instead. OrderCode is stored as
        /// quoted text.
        /// </summary>
        private static void ServiceOrder(World world, long code, string created = "datetime('now','localtime')")
        {
            world.Sql($"INSERT INTO ServiceOrders (OrderCode, CreateTime, ServiceStartAt) VALUES ('{code}', {created}, '2026-12-20 09:00:00')");
        }

        private static void StoredRefund(World world, long code, long refundId, string fee, string status)
        {
            // status is inserted as raw SQL, so callers pass a quoted literal such as
            // 'WAIT_SELLER_AGREE' or NULL.
            world.Sql($"INSERT INTO TaolifeRefundOrders (Tid, RefundId, RefundFee, Status) VALUES ({code}, {refundId}, '{fee}', {status})");
        }

        private static void AuditForm(World world, long code, long refundId, decimal fee)
        {
            // Opens the form in status 0 and links it to the order through a subquery on
            // OrderCode, so the order must be inserted first or Order_Id stays NULL.
            world.Sql($"INSERT INTO OrderRefundApplilcationForms (RefundId, RefundFee, ApplicationFormsStatus, CreateTime, Order_Id) " +
                      $"VALUES ({refundId}, {fee}, 0, datetime('now','localtime'), (SELECT Id FROM ServiceOrders WHERE OrderCode = '{code}'))");
        }

        private static object Refund(long code, long refundId, string fee = "50.00", string status = "WAIT_SELLER_AGREE", string modified = null)
        {
            return new { Tid = code, RefundId = refundId, RefundFee = fee, Status = status, Modified = modified ?? Now };
        }

        private static string Forms(World world, long code)
        {
            // Joins the order's forms as RefundId:fee:status. CAST AS REAL turns 50 into 50.0 and
            // 35.50 into 35.5. When there are no forms, group_concat yields NULL, which converts
            // to an empty string.
            return Convert.ToString(world.Scalar("SELECT group_concat(f.RefundId || ':' || CAST(f.RefundFee AS REAL) || ':' || f.ApplicationFormsStatus) " +
                                                 $"FROM OrderRefundApplilcationForms f JOIN ServiceOrders o ON o.Id = f.Order_Id WHERE o.OrderCode = '{code}'"));
        }

        [Fact]
        public void WaitingRefundsAreStoredAndTheRefundJobOpensAnAuditFormPerOrder()
        {
            using (var world = new World())
            {
                // The audit form is opened by a background job, so the server must run and the
                // check below has to poll.
                World.StartJobServer();
                ServiceOrder(world, 5101);
                ServiceOrder(world, 5102);
                // This refund also carries Price and Payment, which the stored row is expected to
                // keep.
                world.MarketplaceRefund(new { Tid = 5101, RefundId = 91011, RefundFee = "50.00", Status = "WAIT_SELLER_AGREE", Modified = Now, Price = "120.00", Payment = "100.00" }, 91011);
                world.MarketplaceRefund(Refund(5102, 91021, "35.50"), 91021);

                new Timer().GetRefunds("WAIT_SELLER_AGREE");

                Assert.Equal(1, world.Count("TaolifeRefundOrders", "Tid = 5101 AND RefundId = 91011 AND RefundFee = '50.00' AND Status = 'WAIT_SELLER_AGREE' AND Price = '120.00' AND Payment = '100.00'"));
                Assert.Equal(1, world.Count("TaolifeRefundOrders", "Tid = 5102 AND RefundId = 91021 AND RefundFee = '35.50'"));
                // Fees stored as text 50.00 and 35.50 come back from the REAL cast as 50.0 and
                // 35.5, each form in status 0.
                Assert.True(World.WaitFor(() => Forms(world, 5101) == "91011:50.0:0" && Forms(world, 5102) == "91021:35.5:0"));
            }
        }

        [Fact]
        public void ClosedRefundsUpdateTheStoredStatusAndTheCloseJobClosesTheFormsInAudit()
        {
            using (var world = new World())
            {
                World.StartJobServer();
                foreach (var (code, refundId) in new[] { (5201L, 92011L), (5202L, 92021L) })
                {
                    ServiceOrder(world, code);
                    StoredRefund(world, code, refundId, "50.00", "'WAIT_SELLER_AGREE'");
                    AuditForm(world, code, refundId, 50);
                    world.MarketplaceRefund(Refund(code, refundId, status: "CLOSED"), refundId);
                }

                new Timer().GetRefunds("CLOSED");

                // Both stored rows move to CLOSED, and the close job is expected to move each form
                // from status 0 to 1.
                Assert.Equal(2, world.Count("TaolifeRefundOrders", "Status = 'CLOSED'"));
                Assert.True(World.WaitFor(() => Forms(world, 5201) == "92011:50.0:1" && Forms(world, 5202) == "92021:50.0:1"));
            }
        }

        [Fact]
        public void RefundSyncFollowsPagesAndSkipsRefundsOfUnknownOrdersOrOlderThanADay()
        {
            using (var world = new World())
            {
                ServiceOrder(world, 5301);
                ServiceOrder(world, 5302);
                // 100 refunds of unknown orders fill the first page; the order's refund is on the second.
                for (long i = 0; i < 100; i++) world.MarketplaceRefund(Refund(5300000 + i, 93000 + i), 93000 + i);
                // Only this refund belongs to a known order, and only reading the second page
                // finds it.
                world.MarketplaceRefund(Refund(5301, 93500), 93500);
                // Modified a day and five minutes ago, just outside the one-day window, so it is
                // expected to be skipped.
                world.MarketplaceRefund(Refund(5302, 93600, modified: DateTime.Now.AddDays(-1).AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss")), 93600);

                new Timer().GetRefunds("WAIT_SELLER_AGREE");

                Assert.Equal(1, world.Count("TaolifeRefundOrders"));
                Assert.Equal(1, world.Count("TaolifeRefundOrders", "Tid = 5301 AND RefundId = 93500"));
            }
        }

        [Fact]
        public void ChangedFeeGoesOnTheOrdersFormsWhileAnUnchangedStoredRefundWritesNothing()
        {
            using (var world = new World())
            {
                ServiceOrder(world, 5401);
                StoredRefund(world, 5401, 94011, "50.00", "'WAIT_SELLER_AGREE'");
                AuditForm(world, 5401, 94011, 50);
                // The fee changed from 50.00 to 30.00, so both the stored row and the audit form
                // are expected to take the new fee.
                world.MarketplaceRefund(Refund(5401, 94011, "30.00"), 94011);
                ServiceOrder(world, 5402);
                // Stored with a NULL status and an unchanged fee, so its row and form are expected
                // to stay as they are, with the status still NULL.
                StoredRefund(world, 5402, 94021, "50.00", "NULL");
                AuditForm(world, 5402, 94021, 50);
                world.MarketplaceRefund(Refund(5402, 94021, "50.00"), 94021);

                new Timer().GetRefunds("WAIT_SELLER_AGREE");

                Assert.Equal(1, world.Count("TaolifeRefundOrders", "RefundId = 94011 AND RefundFee = '30.00'"));
                Assert.Equal("94011:30.0:0", Forms(world, 5401));
                Assert.Equal(1, world.Count("TaolifeRefundOrders", "RefundId = 94021 AND RefundFee = '50.00' AND Status IS NULL"));
                Assert.Equal("94021:50.0:0", Forms(world, 5402));
                Assert.Equal(2, world.Count("TaolifeRefundOrders"));
            }
        }

        [Fact]
        public void SameRefundTwiceIsQueuedOnceAndALoneEntryRunsAtOnce()
        {
            using (var world = new World())
            {
                World.StartJobServer();
                ServiceOrder(world, 5501);
                // The marketplace lists the same refund twice: one entry, a batch of its own.
                world.MarketplaceRefund(Refund(5501, 95011), 95011);
                // The second file holds the same refund, RefundId 95011, under another file name.
                world.MarketplaceRefund(Refund(5501, 95011), 95012);
                new Timer().GetRefunds("WAIT_SELLER_AGREE");

                Assert.Equal(1, world.Count("TaolifeRefundOrders"));
                Assert.True(World.WaitFor(() => Forms(world, 5501) == "95011:50.0:0"));
            }
        }

        [Fact]
        public void IsOrderRefundedLooksThroughEveryPage()
        {
            using (var world = new World())
            {
                for (long i = 0; i < 100; i++) world.MarketplaceRefund(Refund(5600000 + i, 96000 + i, status: "SUCCESS"), 96000 + i);
                world.MarketplaceRefund(Refund(5601, 96500, status: "CLOSED"), 96500);
                var timer = new Timer();

                // Found on the second page even though its status is CLOSED.
                Assert.True(timer.IsOrderRefunded(5601));
                Assert.False(timer.IsOrderRefunded(5602));
            }
        }

        [Fact]
        public void GetTaolifeOrderRefundAnswersTheRefundAndThrowsForAnUnknownId()
        {
            using (var world = new World())
            {
                world.MarketplaceRefund(Refund(5701, 97011, "12.30"), 97011);
                var timer = new Timer();

                Assert.Contains("\"RefundFee\":\"12.30\"", timer.GetTaolifeOrderRefund(97011).Body);
                // An unknown refund id is expected to throw, with a message naming that id.
                Assert.Contains("refund 97099 does not exist", Assert.ThrowsAny<Exception>(() => timer.GetTaolifeOrderRefund(97099)).Message);
            }
        }

        [Fact]
        public void DailyReportListsRefundsOfOrdersCreatedTodayExceptIgnoredCodes()
        {
            using (var world = new World())
            {
                ServiceOrder(world, 5801);
                ServiceOrder(world, 5802);
                // Created a day earlier, so its refund is left out of today's report.
                ServiceOrder(world, 5803, "datetime('now','localtime','-1 day')");
                ServiceOrder(world, 2573252592277644);
                world.MarketplaceRefund(Refund(5801, 98011), 98011);
                world.MarketplaceRefund(Refund(5802, 98021, status: "SUCCESS"), 98021);
                world.MarketplaceRefund(Refund(5803, 98031), 98031);
                world.MarketplaceRefund(Refund(2573252592277644, 98041), 98041);
                // 5804 has no ServiceOrders row at all, so its refund is left out too.
                world.MarketplaceRefund(Refund(5804, 98051), 98051);
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", DateTime.Today.ToString("yyyyMMdd") + ".txt");
                // The report appends to the day's log file, which may already hold earlier lines.
                // They are saved so only the new part is checked and the file can be restored
                // afterwards.
                var before = File.Exists(file) ? File.ReadAllText(file) : null;
                try
                {
                    new Timer().OutputAllAlivedRefunds();

                    var lines = File.ReadAllText(file).Substring(before?.Length ?? 0).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
                    Assert.Equal("========开始========", lines.First());
                    Assert.Equal("========完成========", lines.Last());
                    // Of five refunds, only 5801 and 5802 appear between the start and end
                    // markers, one line each.
                    Assert.Equal(2, lines.Length - 2);
                    Assert.StartsWith("退款申请：订单编号：5801 - 退款状态：等待卖家同意退款 - 服务时间：", lines[1]);
                    Assert.StartsWith("退款申请：订单编号：5802 - 退款状态：退款完成 - ", lines[2]);
                }
                finally
                {
                    if (before == null) File.Delete(file);
                    else File.WriteAllText(file, before);
                }
            }
        }

        [Fact]
        public void RefundCallsThrowAMarketplaceErrorInsteadOfAskingAgain()
        {
            using (var world = new World())
            {
                // A refund file the marketplace cannot read: every refunds page answers an error.
                File.WriteAllText("marketplace/refunds/99001.json", "{");
                var timer = new Timer();
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", DateTime.Today.ToString("yyyyMMdd") + ".txt");
                var before = File.Exists(file) ? File.ReadAllText(file) : null;
                try
                {
                    foreach (var call in new Action[] { () => timer.IsOrderRefunded(5901), timer.OutputAllAlivedRefunds })
                    {
                        // Runs on a task so that a call which kept asking again cannot hang the
                        // test. In that case Wait returns false after 20 seconds and Assert.Throws
                        // fails. A thrown error reaches the test wrapped in an AggregateException.
                        var run = Task.Run(call);
                        Assert.Throws<AggregateException>(() => run.Wait(TimeSpan.FromSeconds(20)));
                    }
                    // Two ERROR lines, one per call, show that neither call asked the marketplace
                    // a second time.
                    Assert.Equal(2, world.CallsLog.Split('\n').Count(l => l.Contains("\tERROR: ")));
                }
                finally
                {
                    if (before == null) File.Delete(file);
                    else File.WriteAllText(file, before);
                }
            }
        }
    }
}
