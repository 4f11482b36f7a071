/*
 * Groups three word-array buffers, Sum, Temp and Result, each allocated once in the constructor
 * from the same field word count.
 */
namespace FieldArithmetic {
	internal sealed class TripleWordBuffers {
		internal ulong [][] Sum;
		internal ulong [][] Temp;
		internal ulong [][] Result;
		internal TripleWordBuffers (uint nwords_field)
		{
			Sum = MultiPrecision.WordArrays.Allocate (2, nwords_field);
			Temp = MultiPrecision.WordArrays.Allocate (2, nwords_field);
			Result = MultiPrecision.WordArrays.Allocate (2, nwords_field);
		}
	}
}
