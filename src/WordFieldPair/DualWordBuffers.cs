/*
 * Holds two word-array buffers, PrimaryWords and SecondaryWords, both allocated in the constructor
 * with the same arguments from nwords_field.
 */
namespace WordFieldPair {
	internal sealed class DualWordBuffers {
		internal ulong [][] PrimaryWords;
		internal ulong [][] SecondaryWords;
		internal DualWordBuffers (uint nwords_field)
		{
			PrimaryWords = MultiPrecision.WordArrays.Allocate (2, nwords_field);
			SecondaryWords = MultiPrecision.WordArrays.Allocate (2, nwords_field);
		}
	}
}
