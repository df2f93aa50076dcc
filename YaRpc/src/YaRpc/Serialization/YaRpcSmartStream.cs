/*
 * Implements a growable in-memory byte stream kept as a list of power-of-two arrays taken from a
 * shared allocator, with a write cursor and a read cursor that move independently. Writers copy
 * bytes in with the PutBytes and PutByte methods, or borrow space with Write_GetBlock and then
 * commit it with Write_FinalizeBlock. Bytes written past the old end count toward Length only
 * after Write_Flush runs or writing moves into a newly allocated buffer; the position and length
 * setters and GetArraySegments flush first. Readers are bounded by _readRemainingBytes, which is
 * recomputed whenever the length, the read position or the stack of nested read limits changes.
 * Both block APIs share one 16-byte scratch array for blocks that straddle a buffer boundary, and
 * the filled buffers can be viewed as a read-only list of ArraySegment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security;

namespace YaRpc.Serialization
{
  public partial class YaRpcSmartStream : IList<ArraySegment<byte>>
  {

    //
    //
    // CONSTANTS
    //
    // ************************************************************************

    private const int TEMPORARY_BUFFER_SIZE_LOG2 = 4;
    /// <summary>
    /// Size of the scratch array, 16 bytes. It equals MinBlockSize, so a whole minimum block fits
    /// in it when a block straddles two buffers.
    /// </summary>
    private const int TEMPORARY_BUFFER_SIZE = 1 << TEMPORARY_BUFFER_SIZE_LOG2;

    private const int INITIAL_BUFFER_SIZE_LOG2 = 9;
    /// <summary>
    /// The default constructor starts with one 512-byte buffer, and later buffers normally double
    /// from there.
    /// </summary>
    private const int INITIAL_BUFFER_SIZE = 1 << INITIAL_BUFFER_SIZE_LOG2;

    private const int MAX_BUFFER_SIZE_LOG2 = 30;
    /// <summary>
    /// Upper bound on any single buffer, 2^30 bytes. The constructor, the Length setter and
    /// Write_MoveToNextBuffer all clamp to it, so larger content is spread over several buffers of
    /// this size.
    /// </summary>
    private const int MAX_BUFFER_SIZE = 1 << MAX_BUFFER_SIZE_LOG2;

    /// <summary>
    /// Smallest block the block APIs hand out. A writer always gets at least this much room, using
    /// the scratch array when fewer bytes are left in the current buffer. A reader gets less only
    /// when fewer bytes remain to be read.
    /// </summary>
    public const int MinBlockSize = 1 << 4;

    //
    //
    // READ/WRITE/GENERAL STATE
    //
    // ************************************************************************

    // GENERAL STATE

    private byte[]      _tempBuffer;  // only used when _writeBufferPos is less than 16 from the writing tip

    /// <summary>
    /// Slots from _buffersCount onward are spare capacity. The array doubles with Array.Resize when
    /// full, and removed buffers are set to null.
    /// </summary>
    private byte[][]    _buffers;                 // point to byte buffers
    private int         _buffersCount;            // number of buffers

    /// <summary>
    /// Every buffer but the last counts here in full, so a position p lies in the buffer whose
    /// prefix is the largest one not above p.
    /// </summary>
    private long        _lengthWithoutLastBuffer; // total length minus last buffer length
    /// <summary>
    /// May lag behind the write offset in the last buffer until Write_Flush copies
    /// _writeBufferOffset into it.
    /// </summary>
    private int         _lengthLastBuffer;        // length of last buffer
    /// <summary>
    /// Lets a new buffer's exponent be taken as one more than this. It also lets the last buffer be
    /// handed back to the allocator under the right size class.
    /// </summary>
    private int         _lastBufferSizeLog2;      // shortcut = Log2(Blocks[Length-1])

    /// <summary>
    /// Opaque value owned by the caller; nothing in the stream reads it.
    /// </summary>
    private object      _tag;

    // WRITE STATE
    private byte[]      _writeBuffer;             // just a shortcut = Blocks[_writeBufferOrdinal]
    private int         _writeBufferOrdinal;      // index of write buffer
    private int         _writeBufferOffset;          // offest int the current buffer to put written bytes at
    private long        _writePrevBuffersLength;  // total buffers length before the current write buffer

    // READ STATE
    private byte[]      _readBuffer;          // the byte buffer currently being read
    private int         _readBufferOrdinal;   // index of byte buffer currently being read
    private int         _readBufferOffset;    // read offset of the current buffer
    private long        _readPrevBuffersLength;
                                              // total length of buffers before current buffer

    private long        _readRemainingBytes;  // equals: Length [- start offset]
                                              //                  - Position - [read offset]
                                              //                  - [limit.max]

    private int         _readLimitsCount;
    /// <summary>
    /// Stack of nested limits, with the innermost at index _readLimitsCount-1. Each pushed limit
    /// lies inside the one before it, so only the top entry is consulted for Min and Max. The array
    /// is created lazily with four slots and doubles when full.
    /// </summary>
    private ReadPositionLimit[] _readLimits;


    //
    //
    // INITIALIZE
    //
    // ************************************************************************

    #region INITIALIZE

    public YaRpcSmartStream()
    {
      // Takes a 512-byte array from the shared allocator and makes it the only buffer and the
      // current read and write buffer. Offsets, lengths and _readRemainingBytes keep their default
      // of zero, and no read limit is active.
      byte[] buf1 = InternalUtils.Allocator.GetByteArray(INITIAL_BUFFER_SIZE_LOG2);

      _buffers     = new byte[1][]; _buffers[0]   = buf1;
      _buffersCount= 1;                                       // number of buffers
      _lengthWithoutLastBuffer = 0;                           // total length minus last buffer length
      _lengthLastBuffer        = 0;                           // length of last buffer
      _lastBufferSizeLog2      = INITIAL_BUFFER_SIZE_LOG2;    // shortcut = Log2(_blocks[_blocksCount-1].Length)

      // write state
      _writeBuffer            = buf1;
      _writeBufferOrdinal     = 0;                            // index of write buffer
      _writePrevBuffersLength = 0;                            // total buffers length before the current write buffer

      // read state
      _readBuffer             = buf1;

      _readBufferOrdinal      =  0;    // index of byte buffer currently being read
      _readBufferOffset       =  0;    // read offset of the current buffer
      _readPrevBuffersLength  =  0;    // total length of buffers before current buffer
    }




    public YaRpcSmartStream(int capacity)
    {
      int bufferSizeLog2;

      // Capacities below 16, including zero or negative values, get a single 16-byte buffer.
      if( capacity < TEMPORARY_BUFFER_SIZE)
      {
        bufferSizeLog2 = TEMPORARY_BUFFER_SIZE_LOG2;
      }
      else
      {
        // Rounds capacity up to a power of two, taking Log2 as the floor base-2 logarithm.
        // Capacity 1000 gives Log2(999)+1 = 10, a 1024-byte buffer. Capacity 1024 gives
        // Log2(1023)+1 = 10 too, while 1025 gives 11.
        bufferSizeLog2 = InternalUtils.Utils.Log2( (uint)(capacity -1)) + 1;
        if( bufferSizeLog2 > MAX_BUFFER_SIZE_LOG2)
          bufferSizeLog2 = MAX_BUFFER_SIZE_LOG2;
      }

      // The rest matches the default constructor; only the first buffer's size differs.
      byte[] buf1 = InternalUtils.Allocator.GetByteArray(bufferSizeLog2);

      _buffers     = new byte[1][];  _buffers[0]   = buf1;
      _buffersCount= 1;
      _lengthWithoutLastBuffer = 0;
      _lengthLastBuffer        = 0;
      _lastBufferSizeLog2      = bufferSizeLog2;

      _writeBuffer            = buf1;
      _writeBufferOrdinal     = 0;
      _writePrevBuffersLength = 0;

      _readBuffer             = buf1;
      _readBufferOrdinal      =  0;
      _readBufferOffset       =  0;
      _readPrevBuffersLength  =  0;
    }

    #endregion INITIALIZE


    /// <summary>
    /// Calls to this method are compiled in only when the DEBUG symbol is defined. It walks the
    /// used buffers, the prefix lengths up to the write and read buffers, and the active limits.
    /// </summary>
    [Conditional("DEBUG")]
    private void AssertInvariants()
    {
      long countInBuffers = 0;

      for (int i = 0; i < _buffersCount; ++i)
      {
        countInBuffers += _buffers[i].Length;
      }

      for (int i = _buffersCount; i < _buffers.Length; ++i)
      {
      }

      int sizeLog = (int)Math.Log( _buffers[_buffersCount-1].Length, 2);

      long countTillWriteBuffer = 0;
      for (int i = 0; i < _writeBufferOrdinal; ++i)
      {
        countTillWriteBuffer += _buffers[i].Length;
      }
      countTillWriteBuffer = 0;

      long countTillReadBuffer = 0;
      for (int i = 0; i < _readBufferOrdinal; ++i)
      {
        countTillReadBuffer += _buffers[i].Length;
      }
      countTillReadBuffer = 0;


      if(_readLimitsCount > 0)
      {
        long readLimitMin = 0;
        long readLimitMax = long.MaxValue;
        for(int i=0; i< _readLimitsCount; ++i)
        {
          ReadPositionLimit limit = _readLimits[i];
          readLimitMin = Math.Max(readLimitMin, limit.Min);
          readLimitMax = Math.Min(readLimitMax, limit.Max);
        }
      }

      long writeLimit = _readLimitsCount > 0 ? _readLimits[_readLimitsCount - 1].Max : long.MaxValue;
    }



    //
    //
    // GENERAL
    //
    // ************************************************************************

    #region GENERAL

    public long Length
    {
      // Counts only recorded bytes; a write cursor past the end shows up here after the next
      // Write_Flush.
      get { return _lengthWithoutLastBuffer + _lengthLastBuffer; }
      set
      {
        // Flushing first makes oldLength include bytes written past the old end. Growing then
        // keeps them, and shrinking compares against the real size.
        Write_Flush();
        long oldLength = _lengthWithoutLastBuffer + _lengthLastBuffer;

        if( value == oldLength)
          return;

        if(value < 0)
          throw new ArgumentException("Stream length cannot be a negative value.");

        if (value > 68719476736) // 64 GB
          throw new ArgumentException("Stream length cannot be greater than 64 GB.");

        // Innermost limit's Max, or unbounded; it caps _readRemainingBytes below.
        long readLimit = _readLimitsCount > 0 ? _readLimits[_readLimitsCount-1].Max : long.MaxValue;

        if( value > oldLength)
        {
          int lastBufferLength = _buffers[_buffersCount-1].Length;
          // Appends buffers until value fits. From a fresh stream (one 512-byte buffer) with value
          // 2000: bytesLeft is 1488, doubling to 1024 falls short, so Log2(1487)+1 = 11 gives a
          // 2048-byte buffer. The prefix becomes 512, 1488 fits in 2048 and the loop ends.
          while( value - _lengthWithoutLastBuffer > lastBufferLength)
          {
            // Bytes still needed beyond the current last buffer, capped at int.MaxValue so the int
            // and uint conversions stay in range.
            int bytesLeft = (int) Math.Min( value - _lengthWithoutLastBuffer - lastBufferLength, int.MaxValue);
            // The default step doubles the last buffer; a larger power of two is taken when
            // doubling would still fall short.
            int SizeLog2 = _lastBufferSizeLog2 + 1;
            if( lastBufferLength * 2 < bytesLeft)
            {
              SizeLog2 = InternalUtils.Utils.Log2( (uint) (bytesLeft - 1)) + 1;
            }

            if(SizeLog2 > MAX_BUFFER_SIZE_LOG2)
              SizeLog2 = MAX_BUFFER_SIZE_LOG2;

            byte[] newBuffer = InternalUtils.Allocator.GetByteArray(SizeLog2);

            if(_buffers.Length == _buffersCount)
              Array.Resize( ref _buffers, _buffers.Length * 2);

            _buffers[_buffersCount] = newBuffer; _buffersCount++;
            // The old last buffer now counts in full toward the prefix, like every buffer before
            // it.
            _lengthWithoutLastBuffer += lastBufferLength;
            _lastBufferSizeLog2 = SizeLog2;
            lastBufferLength = 1 << SizeLog2;
            _lengthLastBuffer = 0;

              _readRemainingBytes = Math.Min( _lengthWithoutLastBuffer, readLimit)
                                    - _readPrevBuffersLength - _readBufferOffset;
          }
        }
        else // value < Length
        {
          // Refuses to put the end of the stream below the lowest position the current limit lets
          // the reader use.
          long readLimitMin = _readLimitsCount > 0 ? _readLimits[_readLimitsCount-1].Min : 0;
          if( value < readLimitMin)
          {
            throw new ArgumentException( "The stream length cannot be less than the minimum read-position limit.");
          }

          // Drops whole buffers while value lies before the last buffer's start, returning each to
          // the allocator under its size class. With buffers of 512 and 2048 and value 300, the
          // 2048 buffer goes, the prefix drops to 0, and the 512 buffer is last again. When value
          // equals the prefix exactly, the last buffer stays with zero length.
          while(value < _lengthWithoutLastBuffer)
          {
            _buffersCount--;
            byte[] lastBuffer = _buffers[_buffersCount];
            // The first buffer's prefix is zero and value is not negative, so the loop stops
            // before this index could drop below zero.
            byte[] nextLastBuffer = _buffers[_buffersCount-1];

            InternalUtils.Allocator.ReclaimByteArray( _lastBufferSizeLog2, lastBuffer);
            _buffers[_buffersCount] = null;

            _lengthWithoutLastBuffer -= nextLastBuffer.Length;
            // Taken from the array's own length because the buffer that becomes last may be of any
            // size class.
            _lastBufferSizeLog2 = InternalUtils.Utils.Log2( (uint)nextLastBuffer.Length);
          }

          // A read cursor past the new end is pulled back to exactly the new end; the write cursor
          // is handled the same way below. Cursors still inside the data keep their place.
          if( _readPrevBuffersLength + _readBufferOffset > value)
          {
            _readBufferOrdinal  = _buffersCount - 1;
            _readBuffer         = _buffers[_readBufferOrdinal];
            _readBufferOffset   = (int) (value - _lengthWithoutLastBuffer);
            _readPrevBuffersLength = _lengthWithoutLastBuffer;
          }

          if( _writePrevBuffersLength + _writeBufferOffset > value)
          {
            _writeBufferOrdinal = _buffersCount - 1;
            _writeBuffer        = _buffers[_writeBufferOrdinal];
            _writeBufferOffset  = (int) (value - _lengthWithoutLastBuffer);
            _writePrevBuffersLength = _lengthWithoutLastBuffer;
          }
        }

        // Both branches leave value inside the last buffer, so the difference fits in an int.
        _lengthLastBuffer  = (int) (value - _lengthWithoutLastBuffer ) ;
        _readRemainingBytes = Math.Min( value, readLimit)
                                - _readPrevBuffersLength - _readBufferOffset;
      }
    }



    public object Tag
    {
      get { return _tag; }
      set { _tag = value; }
    }


    public void Clear()
    {
      _readLimitsCount = 0;
      // Limits are dropped first because shrinking below an active limit's Min throws. Length = 0
      // then returns every buffer but the first to the allocator and puts both cursors at 0.
      this.Length = 0;
    }


    public int BuffersCount
    {
      // Includes a last buffer that may hold zero bytes.
      get { return _buffersCount; }
    }


    public byte[] GetFirstBuffer()
    {
      // Returns the backing array itself. It may be longer than the data, and bytes past Length
      // are not part of the stream.
      return _buffers[0];
    }

    public IList<ArraySegment<byte>> GetArraySegments()
    {
      // Flushing makes the last segment's count include pending writes. The returned list is this
      // stream, so its segments reference the live buffers and follow later changes.
      Write_Flush();
      return this;
    }


    public override string ToString()
    {
      // For example "YaRpcSmartStream[L 10, W 10, R 4]"; L can trail W while writes are unflushed.
      return "YaRpcSmartStream[L "
        + Length
        + ", W " + Write_Position
        + ", R " + Read_Position
        + "]"
        ;
    }


    #endregion GENERAL

    //
    //
    // WRITE METHODS
    //
    // ************************************************************************

    #region WRITE METHODS

    //
    // READ/WRITE POSITION
    //
    #region READ/WRITE POSITION

    public long Write_Position
    {
      get { return _writePrevBuffersLength + _writeBufferOffset; }
      set
      {
        // Flushing before the cursor moves is needed because Write_Flush only extends Length from
        // a cursor in the last buffer. Moving back first would leave the bytes just written
        // outside Length.
        Write_Flush();
        long oldPosition = _writePrevBuffersLength + _writeBufferOffset;

        if ( oldPosition == value ) return;


        long length = _lengthWithoutLastBuffer + _lengthLastBuffer;

        // The position may equal Length, for appending, but not go past it.
        if (value < 0 || value > length)
          throw InternalUtils.ThrowHelper.Stream_PositionOutOfRange (0, length);


        // Moving forward jumps to the last buffer and lets the loop below walk back; moving
        // backward walks back from the current buffer. With buffers of 512 and 2048, moving from 0
        // to 600 jumps to buffer 1 (prefix 512), 600 is not below 512, and the offset becomes 88.
        if( value > oldPosition)
        {
          _writeBufferOrdinal  = _buffersCount-1;
          _writeBuffer         = _buffers[_writeBufferOrdinal];
          _writePrevBuffersLength =  _lengthWithoutLastBuffer;
        }

        while ( value < _writePrevBuffersLength)
        {
          _writeBufferOrdinal--;
          _writeBuffer = _buffers[_writeBufferOrdinal];
          _writePrevBuffersLength -= _writeBuffer.Length;
        }

        // A position on a buffer boundary, such as 512, lands at offset 0 of the later buffer
        // rather than at the end of the earlier one.
        _writeBufferOffset = (int) (value - _writePrevBuffersLength);
      }
    }


    public void Write_Flush()
    {
      // Only a write cursor in the last buffer and beyond the recorded length extends the stream.
      // Overwriting inside existing data leaves Length alone.
      if( _writeBufferOrdinal == _buffersCount-1
          && _writeBufferOffset > _lengthLastBuffer)
      {
        _lengthLastBuffer = _writeBufferOffset;
        // Remaining read bytes are measured from the read cursor to the new end or to the
        // innermost limit's Max, whichever is smaller.
        long readPos = _readPrevBuffersLength + _readBufferOffset;

        if(_readLimitsCount > 0)
        {
          _readRemainingBytes =
            Math.Min( _lengthWithoutLastBuffer + _lengthLastBuffer
                  , _readLimits[_readLimitsCount-1].Max
                    )
            - readPos;
        }
        else
        {
          _readRemainingBytes =
            _lengthWithoutLastBuffer + _lengthLastBuffer - readPos;
        }
      }
    }

    #endregion READ/WRITE POSITION



    //
    // WRITE
    //
    #region WRITE

    public byte[] Write_GetBlock (out int offset, out int maxBytes)
    {
      // Hands out writable space in one of three ways. Write_FinalizeBlock re-derives which one
      // from the same cursor state, so no other write or seek may happen between the two calls.
      int bytesInThisBuffer = _writeBuffer.Length - _writeBufferOffset;

      // At least 16 bytes are left, so the caller writes straight into the live buffer at the
      // cursor.
      if (bytesInThisBuffer >= MinBlockSize)
      {
        offset    = _writeBufferOffset;
        maxBytes  = bytesInThisBuffer;
        return _writeBuffer;
      }

      // Between 1 and 15 bytes are left, so the caller gets the scratch array, and finalizing
      // copies through Write_PutBytes so the bytes spill into the next buffer. Read_GetBlock uses
      // the same scratch array, so a write block must be finalized before a read block is taken.
      if ( bytesInThisBuffer > 0)
      {
        offset    =  0;
        maxBytes  =  MinBlockSize;

        if(_tempBuffer == null)
          _tempBuffer = new byte[TEMPORARY_BUFFER_SIZE];

        return _tempBuffer;
      }

      // The current buffer is full: advance, allocating if it was the last, and return the whole
      // next buffer.
      Write_MoveToNextBuffer(1);
      offset    =  0;
      maxBytes  =  _writeBuffer.Length;
      return _writeBuffer;
    }


    public void Write_FinalizeBlock (int bytes)
    {
      if (bytes < 0 || bytes > int.MaxValue)
        throw InternalUtils.ThrowHelper.Stream_BlockSizeOutOfRange (0, int.MaxValue);

      // Same test as Write_GetBlock, so bytes is checked against the room actually handed out: the
      // rest of the live buffer or the 16-byte scratch block.
      int bytesInThisBuffer = _writeBuffer.Length - _writeBufferOffset;

      if (bytesInThisBuffer >= MinBlockSize)
      {
        if (bytes > bytesInThisBuffer)
          throw InternalUtils.ThrowHelper.Stream_BlockSizeOutOfRange (0, bytesInThisBuffer);
      }
      else
      {
        if (bytes > MinBlockSize)
          throw InternalUtils.ThrowHelper.Stream_BlockSizeOutOfRange (0, MinBlockSize);
      }

      // Finalizing zero bytes leaves the stream untouched.
      if (bytes > 0)
        Write_FinalizeBlockInternal(bytes);
    }


    internal void Write_FinalizeBlockInternal (int bytes)
    {
      int bytesInThisBuffer = _writeBuffer.Length - _writeBufferOffset;

      // The bytes already sit in the live buffer, so only the cursor moves; Length catches up at
      // the next Write_Flush.
      if ( bytesInThisBuffer >= MinBlockSize)
      {
        _writeBufferOffset += bytes;
      }
      else
      {
        // The bytes are in the scratch array and are copied in here, filling the rest of this
        // buffer and continuing in the next.
        Write_PutBytes( _tempBuffer, 0, bytes);
      }
    }


    private void Write_MoveToNextBuffer(int sizeHint)
    {
      // A cursor in the last buffer gets a new buffer allocated. Otherwise writing moves into the
      // next existing buffer and overwrites it from its start.
      if(_writeBufferOrdinal == _buffersCount-1)
      {
        int lastBufferSize = _writeBuffer.Length;
        int newBufferSizeLog2 = _lastBufferSizeLog2 + 1;
        // With a 512-byte last buffer and sizeHint 1 the new buffer is 1024 bytes. With sizeHint
        // 5000, doubling falls short, so Log2(4999)+1 = 13 gives 8192 bytes. The long cast keeps
        // the doubling from overflowing int when the last buffer is 2^30.
        if( (long) lastBufferSize * 2 < sizeHint)
        {
          newBufferSizeLog2 = InternalUtils.Utils.Log2( (uint) (sizeHint - 1)) + 1;
        }

        if (newBufferSizeLog2 > MAX_BUFFER_SIZE_LOG2)
          newBufferSizeLog2 = MAX_BUFFER_SIZE_LOG2;

        byte[] newBuffer = InternalUtils.Allocator.GetByteArray( newBufferSizeLog2);

        if (_buffers.Length == _buffersCount)
          Array.Resize( ref _buffers, _buffers.Length * 2);

        _buffers[_buffersCount] = newBuffer; _buffersCount++;
        // The whole old buffer joins the prefix; each caller moves on only once the write cursor
        // has reached the end of its buffer.
        _lengthWithoutLastBuffer +=  lastBufferSize;
        _lastBufferSizeLog2 = newBufferSizeLog2;
        _writePrevBuffersLength += lastBufferSize;
        _writeBuffer = newBuffer; _writeBufferOffset = 0;
        _writeBufferOrdinal++;
        // Setting -1 makes the Write_Flush test (offset 0 > -1) pass, so the flush records the new
        // last length as 0 and refreshes _readRemainingBytes for the longer prefix.
        _lengthLastBuffer = -1;

        Write_Flush();
      }
      else
      {
        _writePrevBuffersLength += _writeBuffer.Length;
        _writeBufferOrdinal++;
        _writeBufferOffset = 0;
        _writeBuffer = _buffers[_writeBufferOrdinal];
      }
    }

    /// <summary>
    /// Copies count bytes from source to the write cursor, crossing into following buffers as
    /// needed; Length is updated only by buffer moves and Write_Flush.
    /// </summary>
    internal unsafe void Write_PutBytesInternal (void* source, int count)
    {
      byte* srcPointer = (byte*) source;

      int buffSizeLeft = _writeBuffer.Length - _writeBufferOffset;

      // A full buffer is left before copying. Passing count as the size hint lets a new buffer
      // take the whole copy when doubling would be too small.
      if(buffSizeLeft == 0)
      {
        Write_MoveToNextBuffer(count);
        buffSizeLeft = _writeBuffer.Length;
      }

      for(;;)
      {
        // Each pass copies whatever fits in the current buffer. For 100 bytes with 30 left, 30 go
        // here and the remaining 70 go into the next buffer.
        if(count < buffSizeLeft) buffSizeLeft = count;

        // Pins the array only for the copy so MemoryCopy can work on raw pointers.
        fixed( byte* blockPointer = &_writeBuffer[0])
        {
          MemoryCopy( srcPointer, blockPointer + _writeBufferOffset, buffSizeLeft);
        }

        _writeBufferOffset += buffSizeLeft;
        count -= buffSizeLeft;
        if (count == 0) break;

        srcPointer += buffSizeLeft;

        Write_MoveToNextBuffer(count);

        buffSizeLeft = _writeBuffer.Length;
      }
    }

    //
    // WRITE METHODS FOR UNSAFE/HELPER CLASSES
    //
    public unsafe void Write_PutBytes( byte* buffer, int count)
    {
      if(buffer == null)
        throw new ArgumentNullException("buffer");

      if(count < 0)
        throw InternalUtils.ThrowHelper.CountNegative();

      // Runs of up to 8 bytes take the simple byte loop; longer runs use the word-wise MemoryCopy
      // path.
      if(count > 8)
      {
        Write_PutBytesInternal( buffer, count);
      }
      else
        Write_PutBytesMax8( buffer, count);
    }

    public unsafe void Write_PutBytes( byte[] buffer)
    {
      if(buffer == null)
        throw new ArgumentNullException("buffer");

      Write_PutBytes( buffer, 0, buffer.Length);
    }

    public unsafe void Write_PutBytes( byte[] buffer, int offset, int count)
    {
      if(buffer == null)
        throw new ArgumentNullException("buffer");
      if(offset < 0)
        throw InternalUtils.ThrowHelper.OffsetNegative();
      if(count < 0)
        throw InternalUtils.ThrowHelper.CountNegative();
      if(buffer.Length - offset < count)
        throw InternalUtils.ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, buffer.Length);

      // Returning on zero also keeps &buffer[offset] from being taken when offset equals
      // buffer.Length. The checks above allow that case, and indexing there would throw.
      if(count == 0)
        return;

      fixed( byte* bufferPointer = &buffer[offset])
      {
        Write_PutBytesInternal( bufferPointer, count);
      }
    }

    public unsafe void Write_PutBytesMax8( void* source, int count)
    {
      // Checks no arguments. It uses one tight loop when all bytes fit in the current buffer, and
      // otherwise goes byte by byte through Write_PutByte so the run can cross into the next
      // buffer.
      byte* srcPointer = (byte*) source;

      if(_writeBuffer.Length - _writeBufferOffset >= count)
      {
        for(int i = 0; i < count; i++)
          _writeBuffer[_writeBufferOffset++] = srcPointer[i];
        return;
      }

      for(int i = 0; i < count; i++)
        Write_PutByte( srcPointer[i]);
    }

    // puts the bytes in the reverse order (changes the endianness of a value)
    public unsafe void Write_PutBytesMax8Reoder( void* source, int count)
    {
      // On a little-endian machine, a 4-byte value 0x01020304 held in memory as 04 03 02 01
      // reaches the stream as 01 02 03 04.
      byte* srcPointer = (byte*) source;

      for(int i = count - 1; i >= 0; i--)
        Write_PutByte( srcPointer[i]);
    }

    public void Write_PutByte( byte value)
    {
      while(true)
      {
        // Runs at most twice, because the buffer reached after a move always has room.
        if(_writeBufferOffset < _writeBuffer.Length)
        {
          _writeBuffer[_writeBufferOffset++] = value;
          return;
        }

        Write_MoveToNextBuffer(1);
      }
    }

    public unsafe void Write_FromStream( YaRpcSmartStream source, long offset, long count)
    {
      // Copies count bytes of source, starting at its absolute position offset, to this stream's
      // write cursor; source's cursors are not moved.
      if(source == null)
        throw new ArgumentNullException("source");

      // Flushed first so source.Length includes its pending writes before the range check.
      source.Write_Flush();

      if(offset < 0)
        throw InternalUtils.ThrowHelper.OffsetNegative();
      if(count < 0)
        throw InternalUtils.ThrowHelper.CountNegative();

      // Written as a subtraction so offset + count cannot overflow.
      if(source.Length - count < offset)
        throw InternalUtils.ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, source.Length);

      if(count == 0)
        return;

      int ordinalInSource = source._buffersCount - 1;
      byte[] sourceBuffer = source._buffers[ordinalInSource];
      long cumLengthInSource = source._lengthWithoutLastBuffer;

      // Walks back from the last buffer to the one holding offset. With source buffers of 512 and
      // 1024, offset 500 and count 100, buffer 0 is found, 12 bytes come from its tail, then 88
      // from the start of buffer 1.
      while( offset < cumLengthInSource)
      {
        ordinalInSource--; sourceBuffer = source._buffers[ordinalInSource];
        cumLengthInSource -= sourceBuffer.Length;
      }

      while(true)
      {
        int inSourceOffset = (int)(offset - cumLengthInSource);
        int bytesToCopy = (int) Math.Min( count, (long)(sourceBuffer.Length - inSourceOffset));

        fixed(byte* srcBuffPtr = &sourceBuffer[0])
        {
          Write_PutBytesInternal( srcBuffPtr + inSourceOffset, bytesToCopy);
        }

        count -= bytesToCopy;
        offset += bytesToCopy;

        if(count == 0)
          return;

        ordinalInSource++;
        cumLengthInSource += sourceBuffer.Length;
        // The range check guarantees count reaches zero before the index passes source's last
        // buffer.
        sourceBuffer = source._buffers[ordinalInSource];
      }
    }

    #endregion WRITE



    #endregion WRITE TO STREAM METHODS



    //
    //
    // READ METHODS
    //
    // ************************************************************************

    #region READ METHODS


    //
    // READ/WRITE POSITION
    //
    #region READ/WRITE POSITION

    public long Read_Position
    {
      get
      {
        return _readPrevBuffersLength + _readBufferOffset;
      }

      set
      {
        // Flushing makes pending writes readable before the bounds are computed.
        Write_Flush();
        long oldPosition = _readPrevBuffersLength + _readBufferOffset;

        if ( oldPosition == value ) return;

        // The lower bound is the innermost limit's Min, or 0.
        long min = 0;
        if(_readLimitsCount > 0)
        {
          min = Math.Max( min, _readLimits[_readLimitsCount-1].Min);
        }

        // The upper bound is the end of readable data, Length or the innermost limit's Max, since
        // _readRemainingBytes already measures the distance to it.
        long end = oldPosition + _readRemainingBytes;

        if (value < min || value > end)
          throw InternalUtils.ThrowHelper.Stream_PositionOutOfRange (min, end);

        // Same walk as Write_Position: moving forward jumps to the last buffer and walks back from
        // there.
        if( value > oldPosition)
        {
          _readBufferOrdinal  = _buffersCount-1;
          _readBuffer         = _buffers[_readBufferOrdinal];
          _readPrevBuffersLength =  _lengthWithoutLastBuffer;
        }

        while ( value < _readPrevBuffersLength)
        {
          _readBufferOrdinal--;
          _readBuffer = _buffers[_readBufferOrdinal];
          _readPrevBuffersLength -= _readBuffer.Length;
        }

        _readBufferOffset = (int) (value - _readPrevBuffersLength);
        // The end has not changed, so the remaining count follows without another limit lookup.
        _readRemainingBytes = end - value;
      }
    }


    #endregion READ/WRITE POSITION



    //
    // READ
    //
    #region READ

    public byte[] Read_GetBlock (out int offset, out int maxBytes)
    {
      // Lends readable bytes without copying where possible. The caller then reports how many it
      // consumed through Read_FinalizeBlock, which must follow before any other read or seek.
      if (_readRemainingBytes == 0)
        throw InternalUtils.ThrowHelper.Stream_EndOfStream();

      int bytesInThisBuffer = _readBuffer.Length - _readBufferOffset;

      // A cursor at the end of a buffer moves on lazily; since data remains, a next buffer exists.
      if( bytesInThisBuffer == 0)
      {
        Read_MoveToNextBuffer();
        bytesInThisBuffer = _readBuffer.Length;
      }

      // Everything left to read lies in this buffer, so exactly that much is handed out, which may
      // be under 16 bytes.
      if (bytesInThisBuffer >= _readRemainingBytes)
      {
        offset    = _readBufferOffset;
        maxBytes  = (int)_readRemainingBytes;
        return _readBuffer;
      }
      // Enough for a minimum block here, with more data in later buffers.
      if (bytesInThisBuffer >= MinBlockSize)
      {
        offset    =  _readBufferOffset;
        maxBytes  =  bytesInThisBuffer;
        return _readBuffer;
      }

      // Fewer than 16 bytes here but more readable data beyond, so the block is assembled in the
      // scratch array from this buffer's tail and the next one's head. With 5 bytes left here and
      // 100 remaining, maxBytes is 16: 5 bytes come from here and 11 from the next buffer. The
      // cursor does not move yet.
      if(_tempBuffer == null)
        _tempBuffer =  new byte[TEMPORARY_BUFFER_SIZE];

      offset = 0;
      maxBytes = (int) Math.Min( _readRemainingBytes, MinBlockSize);

      unsafe
      {
        fixed( byte* tmpPointer = &_tempBuffer[0])
        {
          fixed( byte* srcPointer_1 = &_readBuffer[ _readBufferOffset])
          {
            MemoryCopy( srcPointer_1, tmpPointer, bytesInThisBuffer);
          }

          // Every buffer after the first holds at least 32 bytes, more than the at most 15 taken
          // from it.
          fixed( byte* srcPointer_2 = &_buffers[_readBufferOrdinal+1][0])
          {
            MemoryCopy( srcPointer_2, tmpPointer + bytesInThisBuffer, maxBytes - bytesInThisBuffer);
          }
        }
      }

      return _tempBuffer;
   }


    public void Read_FinalizeBlock (int bytes)
    {
      // Re-derives which Read_GetBlock case applied and checks bytes against the size handed out.
      // If Read_GetBlock stepped to a new buffer, _readBuffer already points there, so the cases
      // still match.
      int bytesInThisBuffer = _readBuffer.Length - _readBufferOffset;

      if( bytesInThisBuffer >= _readRemainingBytes)
      {
        if (bytes < 0 || bytes > _readRemainingBytes)
          throw InternalUtils.ThrowHelper.Stream_BlockSizeOutOfRange (0, (int)_readRemainingBytes);
      }
      else
      {
        if( bytesInThisBuffer >= MinBlockSize)
        {
          if(bytes < 0 || bytes > bytesInThisBuffer)
            throw InternalUtils.ThrowHelper.Stream_BlockSizeOutOfRange (0, bytesInThisBuffer);
        }
        else
        {
          int sizeLimit = (int) Math.Min( _readRemainingBytes, MinBlockSize);
          if (bytes < 0 || bytes > sizeLimit)
            throw InternalUtils.ThrowHelper.Stream_BlockSizeOutOfRange (0, sizeLimit);
        }
      }

      Read_FinalizeBlockInternal (bytes);
    }


    internal void Read_FinalizeBlockInternal (int bytes)
    {
      int bytesInThisBuffer = _readBuffer.Length - _readBufferOffset;

      if( bytes <= bytesInThisBuffer)
      {
        _readBufferOffset += bytes;
        _readRemainingBytes -= bytes;
      }
      else
      {
        // A scratch block that spilled over leaves the cursor in the next buffer. With 5 bytes
        // left here and 9 consumed, the cursor ends at offset 4 of the next buffer.
        _readBufferOffset = bytes - bytesInThisBuffer;
        _readPrevBuffersLength += _readBuffer.Length;

        _readBufferOrdinal++;
        _readBuffer = _buffers[_readBufferOrdinal];

        _readRemainingBytes -= bytes;
      }
    }

    private void Read_MoveToNextBuffer()
    {
      // Has no bounds check of its own; it relies on the caller having checked
      // _readRemainingBytes.
      _readPrevBuffersLength += _readBuffer.Length;
      _readBufferOrdinal++;
      _readBufferOffset = 0;
      _readBuffer = _buffers[_readBufferOrdinal];
    }


    //
    // READ METHODS FOR UNSAFE/HELPER CLASSES
    //
    public unsafe void Read_GetBytes( byte* buffer, int count)
    {
      if(buffer == null)
        throw new ArgumentNullException("buffer");

      if(count < 0)
        throw InternalUtils.ThrowHelper.CountNegative();

      // Same split as Write_PutBytes: short runs use a byte loop, longer ones MemoryCopy.
      if(count > 8)
        Read_GetBytesInternal( buffer, count);
      else
        Read_GetBytesMax8( buffer, count);
    }

    internal unsafe void Read_GetBytesInternal( void* destination, int count)
    {
      // Checked once up front, so a request longer than the readable data throws before any byte
      // is consumed and the loop never runs past the end.
      if (count <= _readRemainingBytes)
      {
        byte* trgPointer = (byte*) destination;

        int buffSizeLeft = _readBuffer.Length - _readBufferOffset;

        if(buffSizeLeft == 0)
        {
          Read_MoveToNextBuffer();
          buffSizeLeft = _readBuffer.Length;
        }

        for(;;)
        {
          // Each pass takes whatever this buffer still holds of the request, then moves to the
          // next buffer for the rest.
          if(count < buffSizeLeft) buffSizeLeft = count;

          fixed( byte* blockPointer = &_readBuffer[0])
          {
            MemoryCopy( blockPointer + _readBufferOffset, trgPointer, buffSizeLeft);
          }

          _readBufferOffset += buffSizeLeft;
          _readRemainingBytes -= buffSizeLeft;
          count -= buffSizeLeft;
          if (count == 0) break;

          trgPointer += buffSizeLeft;

          Read_MoveToNextBuffer();

          buffSizeLeft = _readBuffer.Length;
        }
      }
      else
      {
        throw InternalUtils.ThrowHelper.Stream_EndOfStream();
      }
    }

    public unsafe void Read_GetBytesMax8( void* destination, int count)
    {
      // Checks the whole count first. It then copies in one tight loop within a buffer, or byte by
      // byte through Read_GetByte, which crosses buffers and keeps the remaining count itself.
      if(count > _readRemainingBytes)
        throw InternalUtils.ThrowHelper.Stream_EndOfStream();

      byte* trgPointer = (byte*) destination;

      if(_readBuffer.Length - _readBufferOffset >= count)
      {
        for(int i = 0; i < count; i++)
          trgPointer[i] = _readBuffer[_readBufferOffset++];
        _readRemainingBytes -= count;
        return;
      }

      for(int i = 0; i < count; i++)
        trgPointer[i] = Read_GetByte();
    }

    // compares the next bytes of the stream with the buffer as MemoryCompare does, without moving the read position
    internal unsafe int Read_CompareInternal( byte* buffer, int count)
    {
      if(count > _readRemainingBytes)
        throw InternalUtils.ThrowHelper.Stream_EndOfStream();

      // Works on local copies of the cursor, so the stream's read state is untouched.
      int ordinal = _readBufferOrdinal;
      int offset = _readBufferOffset;

      while(count > 0)
      {
        byte[] current = _buffers[ordinal];
        // size is 0 when the cursor sits at a buffer's end. The fixed block is then skipped, since
        // &current[offset] would be out of range, and the walk just moves on.
        int size = Math.Min( count, current.Length - offset);

        if(size > 0)
        {
          fixed( byte* currentPointer = &current[offset])
          {
            // Gives stream byte minus buffer byte at the first difference, so a positive result
            // means the stream's byte is larger.
            int result = MemoryCompare( currentPointer, buffer, size);
            if(result != 0)
              return result;
          }
        }

        buffer += size;
        count -= size;
        ordinal++;
        offset = 0;
      }

      return 0;
    }

    public byte Read_GetByte()
    {
      if(_readRemainingBytes > 0)
      {
        while(true)
        {
          // Runs at most twice: a cursor at a buffer's end moves once, and remaining data
          // guarantees the next buffer has a byte.
          if(_readBufferOffset < _readBuffer.Length)
          {
            byte value = _readBuffer[_readBufferOffset];
            _readRemainingBytes--;
            _readBufferOffset++;
            return value;
          }

          Read_MoveToNextBuffer();
        }
      }
      throw InternalUtils.ThrowHelper.Stream_EndOfStream();
    }



    public long Read_RemainingBytes
    {
      get
      {
        // Bytes readable from the cursor up to Length or the innermost limit's Max, whichever is
        // smaller.
        return _readRemainingBytes;
      }
    }

    public void Read_EnsureRemainingBytes( int count)
    {
      // Throws end-of-stream without consuming anything; a zero or negative count never throws.
      if(_readRemainingBytes < count)
        throw InternalUtils.ThrowHelper.Stream_EndOfStream();
    }

    #endregion READ

    #region LIMITS

    public void Read_PushLimit(long min, long max)
    {
      // Narrows reading to absolute positions from min to max: Max shortens _readRemainingBytes,
      // and Min bounds Read_Position and the Length setter from below. For example, with Length
      // 100 and the cursor at 10, pushing (10, 40) leaves min(100, 40) - 10 = 30 bytes readable.
      if(min < 0)
        throw new ArgumentException("Minimum must greater than zero.");

      if(min > max)
        throw new ArgumentException("Maximum must greater than or equal to minimum.");

      long pos = _readPrevBuffersLength + _readBufferOffset;

      if( pos < min || pos > max)
        throw new ArgumentException("The current read position must be inside the pushed limit.");

      if(_readLimitsCount == 0)
      {
        if(_readLimits == null)
          _readLimits = new ReadPositionLimit[4];
        _readLimits[0] = new ReadPositionLimit(min, max);
        _readLimitsCount = 1;
      }
      else
      {
        ReadPositionLimit prevLimit = _readLimits[_readLimitsCount-1];
        // A nested limit must fit inside the current top, which keeps the stack ordered so only
        // its top needs checking elsewhere.
        if(min < prevLimit.Min || max > prevLimit.Max)
          throw new ArgumentException("The limit must be inside the previous limit.");

        if(_readLimits.Length == _readLimitsCount)
          Array.Resize( ref _readLimits, _readLimitsCount * 2);

        _readLimits[_readLimitsCount] = new ReadPositionLimit(min, max);
        _readLimitsCount++;
      }

      _readRemainingBytes = Math.Min( _lengthWithoutLastBuffer + _lengthLastBuffer, max) - pos;
    }

    public void Read_PopLimit()
    {
      // Removes the innermost limit and widens _readRemainingBytes back to the next limit's Max,
      // or to Length when none is left.
      if (_readLimitsCount == 0)
        throw new InvalidOperationException("There is no stream limit to pop.");

      long pos = _readPrevBuffersLength + _readBufferOffset;
      _readLimitsCount--;

      if(_readLimitsCount > 0)
      {
        _readRemainingBytes = Math.Min(  _lengthWithoutLastBuffer + _lengthLastBuffer
                                       , _readLimits[_readLimitsCount-1].Max) - pos;
      }
      else
      {
        _readRemainingBytes = _lengthWithoutLastBuffer + _lengthLastBuffer - pos;
      }
    }

    #endregion LIMITS

    public unsafe int Read_Compare( byte[] buffer, int offset, int count)
    {
      // Compares the next count stream bytes with buffer from offset without moving the cursor. It
      // returns 0 when they match or when count is 0, otherwise stream byte minus buffer byte at
      // the first difference. Fewer readable bytes than count throws end-of-stream.
      int result = 0;

      if(buffer == null)
        throw new ArgumentNullException("buffer");

      if(offset < 0)
        throw InternalUtils.ThrowHelper.OffsetNegative();

      if(count < 0)
        throw InternalUtils.ThrowHelper.CountNegative();

      if(buffer.Length - offset < count)
        throw InternalUtils.ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, buffer.Length);

      if (count > 0)
      {
        fixed( byte* tmpPointer = &buffer[offset])
        {
          result = Read_CompareInternal( tmpPointer, count);
        }
      }

      return result;
    }

    #endregion READ


    //
    //
    // PRIVATE STATIC UTILS
    //
    // ************************************************************************
    //

    internal static unsafe void MemoryCopy( byte* src, byte* dest, int size)
    {
      // Picks the widest word both pointers can be aligned to together. It uses 8 bytes when their
      // low three address bits match, or when YaRpcWriter.HW_MAYBE_MISALIGNED is set in a 64-bit
      // process, then falls back to 4, 2 and single bytes. Leading bytes go one at a time until
      // dest is aligned, an unrolled loop moves 64 bytes per pass, and the tail is copied by
      // testing bits of size.
      if( (YaRpcWriter.HW_MAYBE_MISALIGNED && IntPtr.Size == 8)
        || ((int)src & 7) == ((int)dest & 7))
      {
        // Returns as soon as size reaches zero, so short copies can finish while aligning.
        if(((int)dest & 7) != 0)
        {
          do
          {
            *dest = *src;
            if((--size) == 0) return;
            dest++; src++;
          }while (((int)dest & 7) != 0);
        }

        if( size >= 64)
        {
          // size is pre-reduced by 64 so the loop can test size >= 0. Afterwards size lies in
          // -64..-1 and its low six bits still equal the bytes left. For size 150: 86, then 22,
          // then -42 after two passes, and -42 & 63 = 22, which the checks below copy as 16 + 4 +
          // 2.
          size -= 64;
          do
          {
            *((long*)dest) = *((long*)src);
            *((long*)(dest + 8)) = *((long*)(src+8));
            *((long*)(dest+16)) = *((long*)(src+16));
            *((long*)(dest+24)) = *((long*)(src+24));
            *((long*)(dest+32)) = *((long*)(src+32));
            *((long*)(dest+40)) = *((long*)(src+40));
            *((long*)(dest+48)) = *((long*)(src+48));
            *((long*)(dest+56)) = *((long*)(src+56));
            src += 64; dest += 64; size -= 64;
          }while (size >= 0);

          if((size & 63) == 0) return;
        }

        // Each set bit of the remaining count selects one chunk; the early returns stop once no
        // lower bits are set.
        if( (size & 32) != 0)
        {
          *((long*)dest) = *((long*)src);
          *((long*)(dest + 8)) = *((long*)(src+8));
          *((long*)(dest+16)) = *((long*)(src+16));
          *((long*)(dest+24)) = *((long*)(src+24));
          src += 32; dest += 32;

          if((size & 31) == 0) return;
        }

        if( (size & 16) != 0)
        {
          *((long*)dest) = *((long*)src);
          *((long*)(dest + 8)) = *((long*)(src+8));
          src += 16; dest += 16;

          if((size & 15) == 0) return;
        }

        if( (size & 8) != 0)
        {
          *((long*)dest) = *((long*)src);
          src += 8; dest += 8;

          if((size & 7) == 0) return;
        }

        if( (size & 4) != 0)
        {
          *((int*)dest) = *((int*)src);
          src += 4; dest += 4;
          if((size & 3) == 0) return;
        }

        if( (size & 2) != 0)
        {
          *((short*)dest) = *((short*)src);
          src += 2; dest += 2;
        }

        if( (size & 1) != 0)
        {
          *dest = *src;
        }
      }
      else if ((YaRpcWriter.HW_MAYBE_MISALIGNED && IntPtr.Size == 4)
        || ((int)src & 3) == ((int)dest & 3))
      {
        // Same scheme with 4-byte words, used when the low two address bits match.
        if(((int)dest & 3) != 0)
        {
          do
          {
            *dest = *src;
            if((--size) == 0) return;
            dest++; src++;
          }while (((int)dest & 3) != 0);
        }

        if( size >= 32)
        {
          // The loop leaves size in -32..-1, with the bytes left in its low five bits.
          size -= 32;
          do
          {
            *((int*)dest) = *((int*)src);
            *((int*)(dest + 4)) = *((int*)(src+4));
            *((int*)(dest+8)) = *((int*)(src+8));
            *((int*)(dest+12)) = *((int*)(src+12));
            *((int*)(dest+16)) = *((int*)(src+16));
            *((int*)(dest+20)) = *((int*)(src+20));
            *((int*)(dest+24)) = *((int*)(src+24));
            *((int*)(dest+28)) = *((int*)(src+28));
            src += 32; dest += 32; size -= 32;
          }while (size >= 0);

          if((size & 31) == 0) return;
        }

        if( (size & 16) != 0)
        {
          *((int*)dest) = *((int*)src);
          *((int*)(dest + 4)) = *((int*)(src+4));
          *((int*)(dest+8)) = *((int*)(src+8));
          *((int*)(dest+12)) = *((int*)(src+12));
          src += 16; dest += 16;

          if((size & 15) == 0) return;
        }

        if( (size & 8) != 0)
        {
          *((int*)dest) = *((int*)src);
          *((int*)(dest + 4)) = *((int*)(src+4));
          src += 8; dest += 8;

          if((size & 7) == 0) return;
        }

        if( (size & 4) != 0)
        {
          *((int*)dest) = *((int*)src);
          src += 4; dest += 4;
          if((size & 3) == 0) return;
        }

        if( (size & 2) != 0)
        {
          *((short*)dest) = *((short*)src);
          src += 2; dest += 2;
        }

        if( (size & 1) != 0)
        {
          *dest = *src;
        }
      }
      else if(((int)src & 1) == ((int)dest & 1))
      {
        // One byte is enough to bring dest to an even address when both share parity.
        if(((int)dest & 1) != 0)
        {
          *dest = *src;
          if((--size) == 0) return;
          src++; dest++;
        }

        if( size >= 16)
        {
          size -= 16;
          do
          {
            *((short*)dest) = *((short*)src);
            *((short*)(dest + 2)) = *((short*)(src+2));
            *((short*)(dest+4)) = *((short*)(src+4));
            *((short*)(dest+6)) = *((short*)(src+6));
            *((short*)(dest+8)) = *((short*)(src+8));
            *((short*)(dest+10)) = *((short*)(src+10));
            *((short*)(dest+12)) = *((short*)(src+12));
            *((short*)(dest+14)) = *((short*)(src+14));
            src += 16; dest += 16; size -= 16;
          }while (size >= 0);

          if((size & 15) == 0) return;
        }

        if( (size & 8) != 0)
        {
          *((short*)dest) = *((short*)src);
          *((short*)(dest + 2)) = *((short*)(src+2));
          *((short*)(dest+4)) = *((short*)(src+4));
          *((short*)(dest+6)) = *((short*)(src+6));
          src += 8; dest += 8;

          if((size & 7) == 0) return;
        }

        if( (size & 4) != 0)
        {
          *((short*)dest) = *((short*)src);
          *((short*)(dest + 2)) = *((short*)(src+2));
          src += 4; dest += 4;
          if((size & 3) == 0) return;
        }

        if( (size & 2) != 0)
        {
          *((short*)dest) = *((short*)src);
          src += 2; dest += 2;
        }

        if( (size & 1) != 0)
        {
          *dest = *src;
        }
      }
      else
      {
        // No shared alignment at all, so plain byte copies are unrolled by eight.
        if( size >= 8)
        {
          size -= 8;
          do
          {
            *dest = *src;
            *(dest + 1) = *(src+1);
            *(dest+2) = *(src+2);
            *(dest+3) = *(src+3);
            *(dest+4) = *(src+4);
            *(dest+5) = *(src+5);
            *(dest+6) = *(src+6);
            *(dest+7) = *(src+7);
            src += 8; dest += 8; size -= 8;
          }while (size >= 0);

          if((size & 7) == 0) return;
        }

        if( (size & 4) != 0)
        {
          *dest = *src;
          *(dest + 1) = *(src+1);
          *(dest+2) = *(src+2);
          *(dest+3) = *(src+3);
          src += 4; dest += 4;
          if((size & 3) == 0) return;
        }

        if( (size & 2) != 0)
        {
          *dest = *src;
          *(dest + 1) = *(src+1);
          src += 2; dest += 2;
        }

        if( (size & 1) != 0)
        {
          *dest = *src;
        }
      }
    }

    internal static unsafe int MemoryCompare( byte* src, byte* dest, int size)
    {
      // Compares in groups of eight while more than 8 bytes remain, then the tail. The first
      // difference is returned as src minus dest, in -255..255, or 0 when all match.
      while(size > 8)
      {
        for(int i = 0; i < 8; i++)
        {
          if(*src != *dest) return *src - *dest;
          src++; dest++;
        }
        size -= 8;
      }

      for(; size > 0; size--)
      {
        if(*src != *dest) return *src - *dest;
        src++; dest++;
      }

      return 0;
    }

    //
    //
    // IMPLEMENTING IList<ArraySegment<byte>> and ICollection<ArraySegment<byte>>
    //
    // ************************************************************************
    #region IList<ArraySegment<byte>> IMPLEMENTATION

    int IList<ArraySegment<byte>>.IndexOf(ArraySegment<byte> item)
    {
      // Searches from the last buffer down. ArraySegment equality compares the array reference,
      // offset and count, so only a segment exactly as this list returns it is found.
      for(int i=_buffersCount-1; i >= 0; i--)
      {
        if( item.Equals( ((IList<ArraySegment<byte>>)this)[i]))
          return i;
      }

      return -1;
    }

    void IList<ArraySegment<byte>>.Insert(int index, ArraySegment<byte> item)
    {
      throw new NotSupportedException();
    }

    void IList<ArraySegment<byte>>.RemoveAt(int index)
    {
      throw new NotSupportedException();
    }

    ArraySegment<byte> IList<ArraySegment<byte>>.this[int index]
    {
      get
      {
        // Each segment starts at offset 0. All but the last span their whole array; the last spans
        // _lengthLastBuffer, which includes pending writes only after Write_Flush, as
        // GetArraySegments does.
        if(index >= _buffersCount)
          throw new ArgumentException("The index is greater than or equal to number of buffers.");

        if(index == _buffersCount-1)
          return new ArraySegment<byte> (_buffers[index], 0, _lengthLastBuffer);
        if(index >= 0)
          return new ArraySegment<byte> (_buffers[index], 0, _buffers[index].Length);

        throw new ArgumentException("The index is less than zero.");
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    void ICollection<ArraySegment<byte>>.Add(ArraySegment<byte> item)
    {
      throw new NotSupportedException();
    }

    void ICollection<ArraySegment<byte>>.Clear()
    {
      throw new NotSupportedException();
    }

    bool ICollection<ArraySegment<byte>>.Contains(ArraySegment<byte> item)
    {
      return ((IList<ArraySegment<byte>>)this).IndexOf(item) >= 0;
    }

    void ICollection<ArraySegment<byte>>.CopyTo(ArraySegment<byte>[] array, int arrayIndex)
    {
      throw new NotSupportedException();
    }

    int ICollection<ArraySegment<byte>>.Count
    {
      // Can include a zero-length last segment.
      get { return _buffersCount; }
    }

    bool ICollection<ArraySegment<byte>>.IsReadOnly
    {
        // Every mutating member of this list view throws NotSupportedException.
        get { return true; }
    }

    bool ICollection<ArraySegment<byte>>.Remove(ArraySegment<byte> item)
    {
      throw new NotSupportedException();
    }

    #endregion IList<ArraySegment<byte>> IMPLEMENTATION

    //
    //
    // IMPLEMENTING IEnumerable<ArraySegment<byte>>
    //
    // ************************************************************************
    #region IEnumerable<ArraySegment<byte>> IMPLEMENTATION

    IEnumerator<ArraySegment<byte>> IEnumerable<ArraySegment<byte>>.GetEnumerator()
    {
      return new MyEnumerator(this);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return new MyEnumerator(this);
    }

    struct MyEnumerator : IEnumerator<ArraySegment<byte>>
    {
      /// <summary>
      /// Walks indices 0 to _buffersCount-1 through the list indexer, reading the owner's live
      /// count on each MoveNext. Buffers added during enumeration are therefore visited.
      /// </summary>
      YaRpcSmartStream _owner;
      int _currentIndex;

      public MyEnumerator(YaRpcSmartStream owner)
      {
        _owner = owner;
        // Starts before the first element, as IEnumerator requires until MoveNext is first called.
        _currentIndex = -1;
      }

      public ArraySegment<byte> Current
      {
        get
        {
          return ((IList<ArraySegment<byte>>)_owner)[_currentIndex];
        }
      }

      object System.Collections.IEnumerator.Current
      {
          get
          {
            return ((IList<ArraySegment<byte>>)_owner)[_currentIndex];
          }
      }

      public bool MoveNext()
      {
        if(_currentIndex < _owner._buffersCount - 1)
        {
          _currentIndex++;
          return true;
        }
        return false;
      }

      public void Reset()
      {
        _currentIndex = -1;
      }

      public void Dispose()
      {
      }
    }
    #endregion IEnumerable<ArraySegment<byte>> IMPLEMENTATION

    //
    //
    // NESTED CLASS ReadPositionLimit
    //
    // ************************************************************************
    struct ReadPositionLimit
    {
      /// <summary>
      /// Absolute stream positions, not offsets from the read cursor.
      /// </summary>
      public long Min;
      public long Max;

      public ReadPositionLimit (long min, long max)
      {
        Min = min;
        Max = max;
      }
    }


  }
}
