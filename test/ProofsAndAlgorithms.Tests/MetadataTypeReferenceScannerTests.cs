/*
 * Tests MetadataTypeReferenceScanner.MayReferenceType against raw metadata bytes: the library's
 * own metadata read from its assembly, damaged copies of it, and a freshly built module with a
 * large string heap. A true result means the type may be referenced, so unreadable input must give
 * true while a clean read can give false. The private helpers encode names as UTF-8 and find
 * stream headers by byte search so that tests can patch single bytes.
 */
using System;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;
using Autofac.Core;
using Xunit;

namespace Autofac.Tests.Core
{
    public class MetadataTypeReferenceScannerTests
    {
        /// <summary>
        /// The library references System.Object, while the partial name Obj and the wrong namespace
        /// Other show that both the namespace and the whole name must match.
        /// </summary>
        [Theory]
        [InlineData("System", "Object", true)]
        [InlineData("Nowhere", "Missing", false)]
        [InlineData("System", "Obj", false)]
        [InlineData("Other", "Object", false)]
        public void AnswersOnTheLibrarysOwnMetadata(string typeNamespace, string typeName, bool expected)
        {
            Assert.Equal(expected, MayReference(LibraryMetadata(), typeNamespace, typeName));
        }

        [Fact]
        public void AnswersMaybeOnWhatItCannotParse()
        {
            // Zero-filled buffers of 10 and 100 bytes are not readable metadata, so the answer
            // must fall back to maybe.
            Assert.True(MayReference(new byte[10], "Nowhere", "Missing"));
            Assert.True(MayReference(new byte[100], "Nowhere", "Missing"));

            var uncompressed = LibraryMetadata();
            // Index plus one is the tilde in "#~"; writing a hyphen renames the stream to "#-",
            // the name of the uncompressed table layout.
            uncompressed[StreamName(uncompressed, "#~") + 1] = (byte)'-';
            Assert.True(MayReference(uncompressed, "Nowhere", "Missing"));

            var unknownHeapSize = LibraryMetadata();
            // Byte 6 of the tables stream header is HeapSizes in ECMA-335; 0x08 sets a bit beyond
            // the three defined heap-size bits.
            unknownHeapSize[TablesOffset(unknownHeapSize) + 6] |= 0x08;
            Assert.True(MayReference(unknownHeapSize, "Nowhere", "Missing"));

            // Module and TypeRef are the first two tables, so the TypeRef row count is the second.
            var rowsPastEnd = LibraryMetadata();
            // Row counts start at byte 24 of the tables header, so the second count sits at 28;
            // 0x00FFFFFF rows cannot fit in the stream.
            BitConverter.TryWriteBytes(rowsPastEnd.AsSpan(TablesOffset(rowsPastEnd) + 28), 0x00FFFFFF);
            Assert.True(MayReference(rowsPastEnd, "Nowhere", "Missing"));
        }

        [Fact]
        public void FindsAndMissesWithFourByteStringIndexes()
        {
            var builder = new MetadataBuilder();
            builder.AddModule(0, builder.GetOrAddString("wide"), builder.GetOrAddGuid(Guid.NewGuid()), default, default);
            // A 70000-character string grows the #Strings heap past 65535 bytes, which makes every
            // string index in the tables four bytes wide.
            builder.GetOrAddString(new string('x', 70000));
            builder.AddTypeReference(EntityHandle.ModuleDefinition, builder.GetOrAddString("Wide.Space"), builder.GetOrAddString("Found"));
            var blob = new BlobBuilder();
            new MetadataRootBuilder(builder).Serialize(blob, 0, 0);
            var metadata = blob.ToArray();

            Assert.True(MayReference(metadata, "Wide.Space", "Found"));
            Assert.False(MayReference(metadata, "Wide.Space", "Lost"));
        }

        private static bool MayReference(byte[] metadata, string typeNamespace, string typeName)
        {
            return MetadataTypeReferenceScanner.MayReferenceType(
                metadata,
                Encoding.UTF8.GetBytes(typeNamespace),
                Encoding.UTF8.GetBytes(typeName));
        }

        private static byte[] LibraryMetadata()
        {
            using var reader = new PEReader(File.OpenRead(typeof(Service).Assembly.Location));
            // Each call copies into a new array, so one test's patches never reach another test's
            // data.
            return reader.GetMetadata().GetContent().AsSpan().ToArray();
        }

        private static int StreamName(byte[] metadata, string name)
        {
            // Stream names end with a NUL in their headers, so the search requires the terminator;
            // the first hit is taken as the header.
            return metadata.AsSpan().IndexOf(Encoding.ASCII.GetBytes(name + "\0"));
        }

        // A stream header holds the stream's offset 8 bytes before its name.
        private static int TablesOffset(byte[] metadata)
        {
            // The offset counts from the metadata root, which is index 0 of this array, so it can
            // index the array directly.
            return BitConverter.ToInt32(metadata, StreamName(metadata, "#~") - 8);
        }
    }
}
