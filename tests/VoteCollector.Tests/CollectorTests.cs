using System;
using Xunit;

namespace VoteCollector.Tests
{
    public class CollectorTests
    {
        [Fact]
        public void SimulatorConnectsAndReportsStatus()
        {
            UI.Run(() =>
            {
                var collector = UI.Collector();
                collector.Connect("Simulator", null);
                Assert.True(collector.IsDeviceConnected);
                Assert.Equal("Device: Voting Simulator. Status: Connected. Secret Key: No", collector.GetDeviceStatus());
                collector.Disconnect();
                Assert.Equal("Device: Voting Simulator. Status: Disconnected. Secret Key: No", collector.GetDeviceStatus());
                collector.Close();
            });
        }
    }
}
