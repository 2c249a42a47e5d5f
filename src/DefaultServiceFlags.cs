/*
 * Bit flags where each named member owns one distinct bit, so values combine with bitwise OR and
 * are tested by masking.
 */
namespace Autofac
{
    using System;

    [Flags]
    public enum DefaultServiceFlags
    {
        None = 0,

        Index = 1 << 0,

        Collections = 1 << 1,

        Owned = 1 << 2,

        Meta = 1 << 3,

        Lazy = 1 << 4,

        LazyWithMeta = 1 << 5,

        StronglyTypedMeta = 1 << 6,

        GeneratedFactory = 1 << 7,

        /// <summary>
        /// Covers the eight single flags, bits 0 through 7, giving 255.
        /// </summary>
        All = Index | Collections | Owned | Meta | Lazy | LazyWithMeta | StronglyTypedMeta | GeneratedFactory,
    }
}
