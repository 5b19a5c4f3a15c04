/*
 * Checks RMSTask's contract: a null delegate is refused with a plain Exception carrying a fixed
 * message, and Start runs the body exactly once before it returns.
 */
using System;
using WINDOW_TEST;
using Xunit;

namespace Tests
{
    public class RMSTaskTests
    {
        [Fact]
        public void NullDelegateIsRefused()
        {
            Exception ex = Assert.Throws<Exception>(() => new RMSTask(null));
            Assert.Equal("Task Delegate Should Not Blank.", ex.Message);
        }

        [Fact]
        public void StartRunsTheBodyOnceWithItsCallback()
        {
            int runs = 0;
            new RMSTask(end => { runs++; end(); }).Start();
            Assert.Equal(1, runs);
        }
    }
}
