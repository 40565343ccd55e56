/*
 * Checks that a second SingleInstance knows it is not the first, and that the arguments it passes
 * reach the first instance unchanged through ArgumentsReceived.
 */
using System.Threading;
using Xunit;

namespace DE.Tests
{
    public class SingleInstanceTests
    {
        [Fact]
        public void SecondStartHandsItsArgumentsToTheFirst()
        {
            SingleInstance first = new SingleInstance();
            string[] received = null;
            ManualResetEvent done = new ManualResetEvent(false);
            first.ArgumentsReceived += (sender, e) => { received = e.Args; done.Set(); };
            // The first instance is listening before the second one sends.
            first.ListenForArgumentsFromSuccessiveInstances();

            SingleInstance second = new SingleInstance();
            Assert.True(first.IsFirstInstance);
            Assert.False(second.IsFirstInstance);
            second.PassArgumentsToFirstInstance(new[] { "/books/a.epub", "/books/b.acsm" });

            // The handler signals the event, and the test waits up to five seconds for it before
            // comparing the arguments.
            Assert.True(done.WaitOne(5000));
            Assert.Equal(new[] { "/books/a.epub", "/books/b.acsm" }, received);
        }
    }
}
