/*
 * Proves that DefaultServiceFlags.All is exactly the bitwise OR of every other defined value,
 * folded from None, so a flag left out of All fails this test.
 */
using System;
using System.Linq;
using Xunit;

namespace Autofac.Tests
{
    public class DefaultServiceFlagsTests
    {
        [Fact]
        public void AllIsEveryOtherFlagCombined()
        {
            var combined = Enum.GetValues<DefaultServiceFlags>()
                .Where(flag => flag != DefaultServiceFlags.All)
                .Aggregate(DefaultServiceFlags.None, (all, flag) => all | flag);

            Assert.Equal(DefaultServiceFlags.All, combined);
        }
    }
}
