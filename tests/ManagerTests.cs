/*
 * Checks host registration and local auto switching when no registered host answers: a reversed
 * address range and a network whose hosts all fail to connect. Each asynchronous test subscribes
 * Events collectors filtered on its own state object, starts the job, reads the raised events in
 * order and then unsubscribes.
 */
using System.ComponentModel;
using System.Net;
using Xunit;

namespace NGCommRSM.Tests
{
    public class ManagerTests
    {
        private readonly RsmCommunicationManager manager = RsmCommunicationManager.Instance();

        [Fact]
        public void StartsWithCoreScannerOpen()
        {
            // Auto switching is turned on and then off again, so the local host is left with it
            // off; both calls must return Success.
            Assert.Equal(ResponseStatusValues.Success, manager.SetLocalHostAutoSwitching(true));
            Assert.Equal(ResponseStatusValues.Success, manager.SetLocalHostAutoSwitching(false));
        }

        [Fact]
        public void RegisteringARangeThatEndsBeforeItStartsFails()
        {
            object state = new object();
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.RegisterHostsCompleted += completed.Handler;

            // The start address (.20) is above the end address (.10), so the job is expected to
            // complete with the range error as its Error.
            manager.RegisterHostsAsync(IPAddress.Parse("192.0.2.20"), IPAddress.Parse("192.0.2.10"), state);

            Assert.Equal(RsmCommunicationManager.INVALID_IP_ADDRESS_RANGE, completed.Next().Error.Message);
            manager.RegisterHostsCompleted -= completed.Handler;
        }

        [Fact]
        public void RegisteringANetworkTriesEachHostAddress()
        {
            object state = new object();
            Events<RegisterHostsProgressChangedEventArgs> progress = new Events<RegisterHostsProgressChangedEventArgs>(e => e.UserState == state);
            Events<AsyncCompletedEventArgs> completed = new Events<AsyncCompletedEventArgs>(e => e.UserState == state);
            manager.RegisterHostsProgressChanged += progress.Handler;
            manager.RegisterHostsCompleted += completed.Handler;

            manager.RegisterHostsAsync("192.0.2.8/30", state);

            // A /30 network spans four addresses. Progress is expected only for .9 and .10, the
            // two between the network and broadcast addresses, each failing to connect. The job as
            // a whole still completes with no error.
            foreach (string host in new[] { "192.0.2.9", "192.0.2.10" })
            {
                RegisterHostsProgressChangedEventArgs e = progress.Next();
                Assert.Equal(host, e.Host);
                Assert.Equal(RsmCommunicationManager.CONNECTION_FAILURE, e.Error.Message);
            }
            Assert.Null(completed.Next().Error);
            manager.RegisterHostsProgressChanged -= progress.Handler;
            manager.RegisterHostsCompleted -= completed.Handler;
        }
    }
}
