/*
 * Scans raw CLI metadata to decide whether its TypeRef table could name a given namespace and
 * type. MayReferenceType gets the tables and strings streams from TryFindStreams, uses the
 * heap-size flags and the valid-table mask to find the TypeRef rows, and compares each row's name
 * and namespace against the strings heap with MayEqual. Any header, size or offset it cannot parse
 * or fit makes it return true. So false means only that every TypeRef row was read and none
 * matched.
 */
using System;
using System.Numerics;

namespace Autofac.Core;

internal static class MetadataTypeReferenceScanner
{
    private const uint MetadataSignature = 0x424A5342;
    private const uint TablesStreamName = 0x00007E23;
    private const uint UncompressedTablesStreamName = 0x00002D23;
    /// <summary>
    /// The strings stream name is matched as two consecutive words followed by a zero byte, so a
    /// longer name with the same start is not taken.
    /// </summary>
    private const uint StringsStreamNameStart = 0x72745323;
    private const uint StringsStreamNameEnd = 0x73676E69;

    /// <summary>
    /// Table numbers are bit positions in the valid mask; ModuleRef and AssemblyRef rows matter
    /// only for sizing the resolution-scope index.
    /// </summary>
    private const int ModuleTable = 0x00;
    private const int TypeRefTable = 0x01;
    private const int ModuleRefTable = 0x1A;
    private const int AssemblyRefTable = 0x23;

    /// <summary>
    /// Flag bits in the heap-size byte; any bit outside KnownHeapSizes stops the scan with true.
    /// </summary>
    private const byte LargeStringHeap = 0x01;
    private const byte LargeGuidHeap = 0x02;
    private const byte KnownHeapSizes = 0x07;

    public static bool MayReferenceType(
        ReadOnlySpan<byte> metadata,
        ReadOnlySpan<byte> typeNamespace,
        ReadOnlySpan<byte> typeName)
    {
        // The row counts start at byte 24, after the header that holds the heap sizes at byte 6
        // and the valid mask at byte 8.
        if (!TryFindStreams(metadata, out var tables, out var strings) || tables.Length < 24)
        {
            return true;
        }

        var heapSizes = tables[6];
        if ((heapSizes & ~KnownHeapSizes) != 0)
        {
            return true;
        }

        var valid = ReadUInt64(tables, 8);
        // Each set bit in the mask adds one 4-byte row count, so a mask with 5 bits set gives 24 +
        // 20 = 44.
        var rowCountsEnd = 24L + (4L * BitOperations.PopCount(valid));
        if (rowCountsEnd > tables.Length)
        {
            return true;
        }

        var moduleRows = RowCount(tables, valid, ModuleTable);
        var typeRefRows = RowCount(tables, valid, TypeRefTable);
        var maxTableRows = Math.Max(moduleRows, typeRefRows);
        maxTableRows = Math.Max(maxTableRows, RowCount(tables, valid, ModuleRefTable));
        maxTableRows = Math.Max(maxTableRows, RowCount(tables, valid, AssemblyRefTable));

        var stringIndexSize = (heapSizes & LargeStringHeap) != 0 ? 4 : 2;
        var guidIndexSize = (heapSizes & LargeGuidHeap) != 0 ? 4 : 2;
        // The size covers a 2-byte field, one string index and three guid indices; with small
        // heaps that is 2 + 2 + 6 = 10.
        var moduleRowSize = 2 + stringIndexSize + (3 * guidIndexSize);
        // The coded index keeps two bits for its tag, so 2 bytes hold it only while every target
        // table has fewer than 2^14 rows.
        var resolutionScopeSize = maxTableRows < 1 << 14 ? 2 : 4;
        var typeRefRowSize = resolutionScopeSize + (2 * stringIndexSize);

        // Module rows precede TypeRef rows.
        var typeRefRowsStart = rowCountsEnd + (moduleRows * moduleRowSize);
        var typeRefRowsEnd = typeRefRowsStart + (typeRefRows * typeRefRowSize);
        // Checking the end against tables.Length here lets every read and the int cast in the loop
        // stay in bounds.
        if (typeRefRowsEnd > tables.Length)
        {
            return true;
        }

        for (var row = (int)typeRefRowsStart;
             row < typeRefRowsEnd;
             row += typeRefRowSize)
        {
            // Each row holds the resolution scope, then the name index, then the namespace index.
            var nameIndex = ReadIndex(tables, row + resolutionScopeSize, stringIndexSize);
            var namespaceIndex = ReadIndex(
                tables,
                row + resolutionScopeSize + stringIndexSize,
                stringIndexSize);
            if (MayEqual(strings, nameIndex, typeName) &&
                MayEqual(strings, namespaceIndex, typeNamespace))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryFindStreams(
        ReadOnlySpan<byte> metadata,
        out ReadOnlySpan<byte> tables,
        out ReadOnlySpan<byte> strings)
    {
        tables = default;
        strings = default;

        var hasTables = false;
        var hasStrings = false;

        if (metadata.Length < 20 || ReadUInt32(metadata, 0) != MetadataSignature)
        {
            return false;
        }

        var versionLength = ReadUInt32(metadata, 12);
        if (versionLength > metadata.Length - 20)
        {
            return false;
        }

        // This skips the version string and a 2-byte field to reach the stream count; the check
        // above keeps this read inside the data.
        var position = 16 + (int)versionLength + 2;
        var streamCount = ReadUInt16(metadata, position);
        position += 2;

        for (var i = 0; i < streamCount; i++)
        {
            // Each stream header needs 16 readable bytes: offset, size and two words of name.
            if (position > metadata.Length - 16)
            {
                return false;
            }

            var offset = ReadUInt32(metadata, position);
            var size = ReadUInt32(metadata, position + 4);
            // Writing the test as size > Length - offset avoids unsigned overflow.
            if (offset > metadata.Length || size > metadata.Length - offset)
            {
                return false;
            }

            var nameWord = ReadUInt32(metadata, position + 8);
            if (nameWord is TablesStreamName)
            {
                tables = metadata.Slice((int)offset, (int)size);
                hasTables = true;
            }
            else if (nameWord is StringsStreamNameStart &&
                     ReadUInt32(metadata, position + 12) is StringsStreamNameEnd &&
                     position + 16 < metadata.Length &&
                     metadata[position + 16] is 0)
            {
                strings = metadata.Slice((int)offset, (int)size);
                hasStrings = true;
            }
            else if (nameWord is UncompressedTablesStreamName)
            {
                // The uncompressed tables layout is not handled, so MayReferenceType returns true.
                return false;
            }

            // Each header is 8 bytes of offset and size followed by its padded name; a later
            // stream with the same name replaces the earlier one.
            position += 8 + NameLength(metadata, position + 8);
        }

        return hasTables && hasStrings;
    }

    private static int NameLength(ReadOnlySpan<byte> metadata, int start)
    {
        var end = start;
        while (end < metadata.Length && metadata[end] is not 0)
        {
            end++;
        }

        // The length counts the terminator and rounds up to a multiple of 4: three characters give
        // 7 & ~3 = 4, and four give 8.
        return ((end - start) + 4) & ~3;
    }

    private static uint RowCount(ReadOnlySpan<byte> tables, ulong valid, int table)
    {
        var tableMask = 1UL << table;
        if ((valid & tableMask) is 0)
        {
            return 0;
        }

        // The count's slot equals the number of set bits below this table; with bits 0–2 set,
        // table 2 reads offset 32.
        var previousTables = BitOperations.PopCount(valid & (tableMask - 1));
        return ReadUInt32(tables, 24 + (4 * previousTables));
    }

    private static bool MayEqual(ReadOnlySpan<byte> strings, uint offset, ReadOnlySpan<byte> expected)
    {
        // An index past the heap counts as a possible match, not a miss.
        if (offset >= strings.Length)
        {
            return true;
        }

        var position = (int)offset;
        for (var i = 0; i < expected.Length; i++)
        {
            if (position + i >= strings.Length)
            {
                return true;
            }

            if (strings[position + i] != expected[i])
            {
                return false;
            }
        }

        // The next byte must be a terminator, so "Foo" does not match "FooBar"; reaching the
        // heap's end also counts as a match.
        return position + expected.Length >= strings.Length || strings[position + expected.Length] is 0;
    }

    private static uint ReadIndex(ReadOnlySpan<byte> data, int position, int size)
    {
        return size is 2 ? ReadUInt16(data, position) : ReadUInt32(data, position);
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int position)
    {
        return (ushort)(data[position] | (data[position + 1] << 8));
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int position)
    {
        return data[position]
               | ((uint)data[position + 1] << 8)
               | ((uint)data[position + 2] << 16)
               | ((uint)data[position + 3] << 24);
    }

    private static ulong ReadUInt64(ReadOnlySpan<byte> data, int position)
    {
        return ReadUInt32(data, position) | ((ulong)ReadUInt32(data, position + 4) << 32);
    }
}
