using PortableManager.App.Infrastructure;
using Xunit;

namespace PortableManager.Tests
{
    public class UpdateOrderTests
    {
        [Fact]
        public void ScheduledRunOrdersByTrimmedNameIgnoringCaseThenByIndex()
        {
            Assert.True(UpdateOrder.Compare("alpha", 5, "Beta", 0) < 0);
            Assert.True(UpdateOrder.Compare(" BETA ", 0, "alpha", 9) > 0);
            Assert.True(UpdateOrder.Compare("Same", 2, "same", 1) > 0);
            Assert.True(UpdateOrder.Compare(null, 0, "", 1) < 0);
        }
    }
}
