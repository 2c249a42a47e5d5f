/*
 * Pins down what the Service base class gives its subclasses: equality operators that go through
 * the overridden Equals, ToString that returns Description, and Equals and GetHashCode that throw
 * with resource messages when not overridden. NamedService supplies value equality. BareService
 * overrides only Description, so any call that reaches the base members throws.
 */
using System;
using Autofac.Core;
using Xunit;

namespace Autofac.Tests.Core
{
    public class ServiceTests
    {
        [Fact]
        public void ServicesCompareByValue()
        {
            var first = new NamedService("a");
            var equal = new NamedService("a");
            var other = new NamedService("b");

            Assert.True(first == equal);
            Assert.False(first != equal);
            Assert.False(first == other);
            Assert.True(first != other);
        }

        [Fact]
        public void NullsAndSameInstanceAreSettledWithoutTheOverride()
        {
            var service = new BareService();
            var same = service;

            // BareService throws if Equals is called, so these passing comparisons show that nulls
            // and a shared reference are decided before Equals runs.
            Assert.True((Service)null == (Service)null);
            Assert.False(service == null);
            Assert.True(null != service);
            Assert.True(service == same);
        }

        [Fact]
        public void ToStringGivesDescription()
        {
            Assert.Equal("a", new NamedService("a").ToString());
        }

        [Fact]
        public void MissingOverridesThrowWithTheirMessages()
        {
            var service = new BareService();

            var equals = Assert.Throws<NotImplementedException>(() => service.Equals(new BareService()));
            Assert.Equal(ServiceResources.MustOverrideEquals, equals.Message);
            var hash = Assert.Throws<NotImplementedException>(() => service.GetHashCode());
            Assert.Equal(ServiceResources.MustOverrideGetHashCode, hash.Message);
            // Two distinct non-null instances leave the operator no shortcut, so it reaches Equals
            // and throws.
            Assert.Throws<NotImplementedException>(() => service == new BareService());
        }

        private sealed class NamedService : Service
        {
            private readonly string _name;

            public NamedService(string name)
            {
                _name = name;
            }

            /// <summary>
            /// Returning the bare name lets the ToString test compare against "a" directly.
            /// </summary>
            public override string Description => _name;

            public override bool Equals(object obj)
            {
                return obj is NamedService other && other._name == _name;
            }

            public override int GetHashCode()
            {
                return _name.GetHashCode();
            }
        }

        private sealed class BareService : Service
        {
            public override string Description => "bare";
        }
    }
}
