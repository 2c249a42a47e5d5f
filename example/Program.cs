/*
 * Prints how NamedService instances compare: two built from the same name test equal through the
 * Service equality operator and a different name tests unequal. It then prints one instance's text
 * and checks that DefaultServiceFlags.All covers a combined pair of flags.
 */
using System;
using Autofac;
using Autofac.Core;

namespace Example
{
    /// <summary>
    /// A service named by a string, equal to any other with the same name.
    /// </summary>
    public sealed class NamedService : Service
    {
        private readonly string _name;

        public NamedService(string name)
        {
            _name = name;
        }

        public override string Description => "Named service '" + _name + "'";

        /// <summary>
        /// Matches only another NamedService whose name is equal by ordinal string comparison, so
        /// null or any other Service type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is NamedService other && other._name == _name;
        }

        /// <summary>
        /// Hashing the same name that Equals compares keeps equal services on equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return _name.GetHashCode();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var first = new NamedService("logger");
            var second = new NamedService("logger");
            var other = new NamedService("cache");

            Console.WriteLine($"logger == logger: {first == second}");
            Console.WriteLine($"logger != cache: {first != other}");
            Console.WriteLine($"ToString: {first}");

            var flags = DefaultServiceFlags.Lazy | DefaultServiceFlags.Owned;
            // The mask test is true exactly when every bit set in flags is also set in All.
            Console.WriteLine($"Flags: {flags}; All holds them: {(DefaultServiceFlags.All & flags) == flags}");
        }
    }
}
