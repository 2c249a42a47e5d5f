namespace Autofac.Core
{
    /// <summary>
    /// Messages used by <see cref="Service"/>.
    /// </summary>
    internal static class ServiceResources
    {
        /// <summary>
        /// Tells that a <see cref="Service"/> subclass did not override <see cref="Service.Equals(object)"/>.
        /// </summary>
        internal const string MustOverrideEquals = "A subclass of Service must override Equals(object).";

        /// <summary>
        /// Tells that a <see cref="Service"/> subclass did not override <see cref="Service.GetHashCode"/>.
        /// </summary>
        internal const string MustOverrideGetHashCode = "A subclass of Service must override GetHashCode().";
    }
}
