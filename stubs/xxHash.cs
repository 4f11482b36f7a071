// Stand-in for the xxHashSharp library, which no registry serves: the members that the plugin
// calls, handing on to System.IO.Hashing's XxHash64 seeded with the constructor's number.
using System.IO.Hashing;

namespace xxHashSharp
{
    public class xxHash
    {
        private readonly XxHash64 hash;

        public xxHash(uint seed) => hash = new XxHash64(seed);

        public void update(byte[] buffer, int offset, int count) => hash.Append(new System.ReadOnlySpan<byte>(buffer, offset, count));

        public void digest(byte[] buffer, int offset) => hash.GetCurrentHash(new System.Span<byte>(buffer, offset, hash.HashLengthInBytes));
    }
}
