namespace ProcessorTaolifeSync.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsCitiesBySqlAndRunsTheBackgroundLoopUntilStop()
        {
            using (var world = new World())
            {
                world.SeedBackOffice();
                var timer = new Timer();
                timer.Start();
                try
                {
                    // The loop's first pass pulls refunds and pushes a schedule for each city of
                    // the list the given SQL loaded: cities with boundary points only.
                    Assert.True(World.WaitFor(() => world.CallsLog.Contains("\"CustomId\":\"3101\"")));
                    Assert.Contains("\"CustomId\":\"3301\"", world.CallsLog);
                    Assert.DoesNotContain("\"CustomId\":\"4401\"", world.CallsLog);
                    Assert.Contains("RefundsReceiveGetRequest", world.CallsLog);
                }
                finally
                {
                    timer.Stop();
                    Thread.Sleep(1500);
                }
            }
        }
    }
}
