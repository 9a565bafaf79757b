/*
 * Checks the collection and string extension helpers and the parsing of hosted driver directive
 * strings, turning off xUnit's parallel running for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarlaTix.BNCS;
using GarlaTix.Extensions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaTix.Tests
{
    public class HelperTests
    {
        [Fact]
        public void CollectionHelpers_DelimitChunkifyPartitionAndAdd()
        {
            var list = new List<uint> { 1 };
            list.AddRange(new uint[] { 2, 3, 7, 8, 10 });
            // 3 is already present, so AddDeDupe leaves six items.
            list.AddDeDupe(3u);
            Assert.Equal("1,2,3,7,8,10", list.Delimit(','));
            Assert.Equal("", new List<int>().Delimit(','));
            Assert.Equal("", new List<string> { "" }.Delimit(';'));
            // Partition folds consecutive runs into first and last pairs: 1, 2, 3 gives 1-3, 7 and
            // 8 give 7-8, and the lone 10 gives 10-10.
            Assert.Equal(new[] { "1-3", "7-8", "10-10" }, list.Partition().Select(t => t.Item1 + "-" + t.Item2));
            Assert.Empty(new List<uint>().Partition());
            Assert.Equal(new[] { 2, 2, 2 }, list.Chunkify(2).Select(c => c.Length));
            // Six items in chunks of 5 leave only 10 in the last chunk.
            Assert.Equal(new[] { 10u }, list.Chunkify(5).Last());
            // The size check runs only when the chunks are enumerated, hence ToList.
            Assert.Throws<ArgumentOutOfRangeException>(() => list.Chunkify(0).ToList());
        }

        [Fact]
        public void StringExtensions_ContainsFormatAndLastElement()
        {
            Assert.True("Router Take".ContainsExtra("take", StringComparison.OrdinalIgnoreCase));
            Assert.False("Router".ContainsExtra("take", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("dev 7", "dev {0}".FormatWith(7));
            Assert.Throws<ArgumentNullException>(() => ((string)null).FormatWith(1));
            Assert.Equal("c", "a.b.c".LastDottedElement());
            Assert.Equal("", "a.b.".LastDottedElement());
            // Text after the last dot is returned, and empty when the dot is last or absent.
            Assert.Equal("", "abc".LastDottedElement());
        }

        [Fact]
        public void TryParse_ReadsEachDirective()
        {
            BncsDriverDirectiveEventArgs e;
            Assert.True(BncsDriverDirectiveEventArgs.TryParse("RC 12 5 20 ',---' 3", out e));
            // The quoted field ',---' yields mask "---" without its leading comma, and the
            // trailing 3 is the originating workstation.
            Assert.Equal((HostedDriverDirective.Change, HostedDriverType.Grd, 12u, (object)5, 20u, "---", 3u),
                (e.ClientRequest, e.TargetDriverType, e.DriverNumber, e.NewValue, e.Index, e.Mask, e.OriginatingWS));

            // The quoted value keeps its inner apostrophe.
            Assert.True(BncsDriverDirectiveEventArgs.TryParse("IW 40 'it's on' 7 3", out e));
            Assert.Equal((HostedDriverType.Id, 40u, (object)"it's on", 7u, 3u),
                (e.TargetDriverType, e.DriverNumber, e.NewValue, e.Index, e.OriginatingWS));

            Assert.True(BncsDriverDirectiveEventArgs.TryParse("GS 9 1 14 3", out e));
            // GPI value 1 parses as true.
            Assert.Equal((HostedDriverType.Gpid, 9u, (object)true, 14u), (e.TargetDriverType, e.DriverNumber, e.NewValue, e.Index));

            Assert.True(BncsDriverDirectiveEventArgs.TryParse("RQ 12 2 6 3", out e));
            // For a query the first number after the driver is StartIndex and the second is Index.
            Assert.Equal((HostedDriverDirective.Query, HostedDriverType.Grd, 2u, 6u, 3u),
                (e.ClientRequest, e.TargetDriverType, e.StartIndex, e.Index, e.OriginatingWS));
            Assert.True(BncsDriverDirectiveEventArgs.TryParse("IP 40 1 1 3", out e));
            Assert.Equal((HostedDriverDirective.Poll, HostedDriverType.Id), (e.ClientRequest, e.TargetDriverType));

            Assert.False(BncsDriverDirectiveEventArgs.TryParse("XP 12 2 6 3", out e));
            Assert.False(BncsDriverDirectiveEventArgs.TryParse("RC 12 five 20 3", out e));
            // An unknown prefix, a non-numeric value or too few fields all return false.
            Assert.False(BncsDriverDirectiveEventArgs.TryParse("RC 1", out e));
        }
    }
}
