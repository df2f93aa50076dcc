/*
 * Both methods share the per-size pools under one lock. A size's slot array is created only when a
 * buffer of that size is first reclaimed. GetByteArray hands out the most recently pooled buffer,
 * or allocates a fresh one. ReclaimByteArray returns a buffer to its pool unless it is null, has
 * another length, or the pool already holds eight.
 */
using System;


namespace YaRpc.InternalUtils
{
  /// <summary>
  /// Hands out byte buffers of power-of-two sizes and keeps a few reclaimed ones of each size for reuse.
  /// </summary>
  internal static class Allocator
  {
    private const int MAX_POOLED_PER_SIZE = 8;

    private static readonly byte[][][] _pools = new byte[32][][];
    private static readonly int[] _pooledCounts = new int[32];


    public static byte[] GetByteArray(int sizeLog2)
    {
      lock (_pools)
      {
        int count = _pooledCounts[sizeLog2];
        if (count > 0)
        {
          // Pops from the top and clears the slot so the pool drops its reference; a reused buffer
          // keeps whatever bytes it last held.
          byte[] array = _pools[sizeLog2][--count];
          _pools[sizeLog2][count] = null;
          _pooledCounts[sizeLog2] = count;
          return array;
        }
      }

      // Allocated outside the lock; sizeLog2 10 gives 1024 bytes.
      return new byte[1 << sizeLog2];
    }


    public static void ReclaimByteArray(int sizeLog2, byte[] array)
    {
      // Only arrays of exactly 2^sizeLog2 bytes are accepted, so every pool holds one size; past
      // eight per size, extra buffers are left to the garbage collector.
      if (array == null || array.Length != 1 << sizeLog2) return;

      lock (_pools)
      {
        int count = _pooledCounts[sizeLog2];
        if (count == MAX_POOLED_PER_SIZE) return;

        if (_pools[sizeLog2] == null) _pools[sizeLog2] = new byte[MAX_POOLED_PER_SIZE][];
        _pools[sizeLog2][count] = array;
        _pooledCounts[sizeLog2] = count + 1;
      }
    }
  }
}
