using System;

namespace Autofac.Core
{
    /// <summary>
    /// A service is an identifier of a behavior provided by a component. 
    /// Services carry an optional contract name used to select
    /// particular implementations of the service.
    /// </summary>
    public abstract class Service
    {
        /// <summary>
        /// Human-readable description of the service.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Compares two services for equality.
        /// </summary>
        /// <param name="left">The left service operand.</param>
        /// <param name="right">The right service operand.</param>
        /// <returns><see langword="true"/> if the expression <paramref name="left"/> and <paramref name="right"/> are considered equal.</returns>
        public static bool operator ==(Service left, Service right)
        {
            // object.Equals settles same-reference and null cases first. Two nulls compare equal,
            // and null never reaches the override.
            return Equals(left, right);
        }

        /// <summary>
        /// Compares two services for inequality.
        /// </summary>
        /// <param name="left">The left service operand.</param>
        /// <param name="right">The right service operand.</param>
        /// <returns><see langword="true"/> if the expression <paramref name="left"/> and <paramref name="right"/> are not considered equal.</returns>
        public static bool operator !=(Service left, Service right)
        {
            // ReSharper disable once ArrangeRedundantParentheses
            return !(left == right);
        }

        /// <summary>
        /// The description of the service.
        /// </summary>
        /// <returns>The service's description.</returns>
        /// <seealso cref="Description" />
        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Compares two services for equality.
        /// </summary>
        /// <param name="obj">Object to compare to.</param>
        /// <returns>True if the objects are the same service.</returns>
        public override bool Equals(object obj)
        {
            // Throwing forces every subclass to supply value equality. Otherwise == on two
            // distinct non-null services fails here.
            throw new NotImplementedException(ServiceResources.MustOverrideEquals);
        }

        /// <summary>
        /// Gets a hash code for the service.
        /// </summary>
        /// <returns>Service's hash code.</returns>
        public override int GetHashCode()
        {
            // Throws unless overridden, so a subclass must define hashing consistent with its
            // Equals before being used as a key.
            throw new NotImplementedException(ServiceResources.MustOverrideGetHashCode);
        }
    }
}
