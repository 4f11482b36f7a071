using System.Collections.Concurrent;
using Xunit;

namespace Syvarix.Tests
{
    [Collection("Plugin")]
    public class HashRulesTests
    {
        private static ConcurrentDictionary<string, string> Map(params string[] pairs)
        {
            var map = new ConcurrentDictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) map[pairs[i]] = pairs[i + 1];
            return map;
        }

        [Fact]
        public void HashDictionaryRoundTripKeepsNullValuesAndNullDictionary()
        {
            // A null hash for a file and a null dictionary must both survive the round trip
            // unchanged.
            var map = Map("/a.dll", "11", "/b.dll", null);

            var back = Verifymatch_CUtils.DeserializeHashDictionary(Verifymatch_CUtils.SerializeHashDictionary(map));

            Assert.Equal(map, back);
            Assert.Null(Verifymatch_CUtils.DeserializeHashDictionary(Verifymatch_CUtils.SerializeHashDictionary(null)));
        }

        [Fact]
        public void CompareMatchesEqualMapsAndRejectsMissingOrChangedFiles()
        {
            var server = Map("/a.dll", "11", "/b.dll", "22");
            var noGreylist = Map();

            Assert.True(Verifymatch_Xh.HashComparer.Compare(Map("/a.dll", "11", "/b.dll", "22"), server, noGreylist));
            Assert.False(Verifymatch_Xh.HashComparer.Compare(Map("/a.dll", "11"), server, noGreylist));
            // A file the server lacks fails the check too, so the comparison works in both
            // directions.
            Assert.False(Verifymatch_Xh.HashComparer.Compare(Map("/a.dll", "11", "/b.dll", "22", "/c.dll", "33"), server, noGreylist));
            Assert.False(Verifymatch_Xh.HashComparer.Compare(Map("/a.dll", "11", "/b.dll", "99"), server, noGreylist));
        }

        [Fact]
        public void CompareLeavesOutGreylistedHashesOnBothSides()
        {
            // Entries are left out by hash value. "/y.cfg" shares no name with the greylist key,
            // yet its hash 77 still drops it.
            var greylist = Map("x.cfg", "77");

            Assert.True(Verifymatch_Xh.HashComparer.Compare(Map("/a.dll", "11", "/x.cfg", "77"), Map("/a.dll", "11"), greylist));
            Assert.True(Verifymatch_Xh.HashComparer.Compare(Map("/a.dll", "11"), Map("/a.dll", "11", "/y.cfg", "77"), greylist));
        }
    }
}
