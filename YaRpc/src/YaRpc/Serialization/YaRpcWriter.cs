/*
 * Serializes primitives, strings, arrays and variable-length integers into a YaRpcSmartStream,
 * deciding at construction whether multi-byte numbers must be byte-reversed to reach the requested
 * endianness. A static constructor probes the hardware once: its endianness, whether the halves of
 * a double are swapped, and whether unaligned access works. Those flags, together with the
 * per-instance _reorderBytes, steer every numeric Write. Strings go through a lazily created,
 * reused Encoder that fills stream blocks one at a time, prefixed by a zigzag variable-length
 * count from WriteZetCode, with null written as the code for -1. Arrays are described by
 * GetArrayInfo, then WriteArrayInternal and the recursive WriteArrayCore emit counts, elements
 * and, when a serialization context is given, headers and back-references. String writes, and
 * array writes without a context, rewind the stream position when they fail.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using YaRpc.InternalUtils;
using YaRpc.Connections.Native;
using YaRpc.Core;

namespace YaRpc.Serialization
{
	/// <summary>
	/// Provides convenient low-level routines for writing yarpc-formatted binary data to a stream.
	/// </summary>
	public partial class YaRpcWriter
	{
		/// <summary>
		/// Fixed behaviour constructor.
		/// </summary>
		///
		/// <param name="stream">
		///	The <see cref="YaRpcSmartStream"/> in or from which the <see cref="YaRpcWriter"/> reads or writes.</param>
		///
		/// <param name="encoding">
		/// The encoding of textual data in <paramref name="stream"/>.
		/// </param>
		///
		/// <param name="bigEndian">
		/// Value specifying whether the serialized data will be presented in CPU's native endiannes (false) or forcedly in MSB->LSB order (true); always
		/// <c>false</c> for non-numeric-value writes.
		/// </param>
		public YaRpcWriter(YaRpcSmartStream stream, Encoding encoding, bool bigEndian)
		{
			// Only the stream is required; encoding and bigEndian are normalized by CheckEncoding
			// and the hardware comparison below.
			if (stream == null)
				throw new ArgumentNullException("stream");
			_encoding = CheckEncoding(encoding);
			_stream = stream;
			// Reordering is needed only when the requested order differs from the machine's: on
			// little-endian hardware bigEndian true gives true and bigEndian false gives false.
			_reorderBytes = (bigEndian != HW_IS_BIG_ENDIAN);
		}

		/// <summary>
		/// The encoding to use for the given one: UTF-8 for null, the given one when it needs at most 8 bytes per character.
		/// </summary>
		internal static Encoding CheckEncoding(Encoding encoding)
		{
			if (encoding == null)
				return _utf8Encoding;
			// GetMaxByteCount(1) is the worst-case byte count for a single character; encodings
			// whose worst case exceeds 8 bytes are refused.
			if (encoding.GetMaxByteCount(1) > 8)
				throw ThrowHelper.Writer_EncodingMaxByteCountInvalid();
			return encoding;
		}


		/// <summary>
		/// Reduced version of the constructor, embodies the fixed behaviour for parameters 
		/// <paramref name="encoding"/> = <c>null</c> and <paramref name="bigEndian"/> = <c>false</c>.
		/// </summary>
		/// <param name="stream"></param>
		public YaRpcWriter(YaRpcSmartStream stream) : this(stream, null, false)
		{
		}


		#region static helper's( members): BEGIN

		static YaRpcWriter()
		{
			// No byte-order mark is emitted, and invalid surrogates raise an exception instead of
			// being replaced.
			_utf8Encoding = new UTF8Encoding(false, true);

			bool littleEndian;
			// The endianness probe runs first so littleEndian is available for the combined flag;
			// all four flags are computed once per process and are read-only afterwards.
			HW_IS_BIG_ENDIAN = !(littleEndian = IsLittleEndian());
			HW_DOUBLE_WORDS_ARE_SWAPPED = DoubleWordsAreSwapped();
			HW_MAYBE_MISALIGNED = MayBeMisaligned();
			HW_IS_LITTLE_ENDIAN_MAYBE_MISALIGNED = littleEndian && HW_MAYBE_MISALIGNED;
		}

		/// <summary>
		/// The IEEE 754 double 1.0 has zero in all its low-order bytes, so the byte at the lowest
		/// address is zero only when the machine stores the least significant byte first.
		/// </summary>
		internal static bool IsLittleEndian()
		{
			double xy = 1.0;
			unsafe { return *(byte*)&xy == 0; }
		}


		/// <summary>
		/// Writes and reads back 2-, 4- and 8-byte integers and doubles at unaligned offsets in a
		/// 16-byte buffer; returns true only if every round trip matches, and false on the first
		/// mismatch or DataMisalignedException.
		/// </summary>
		internal static bool MayBeMisaligned()
		{
			try
			{
				  // The buffer is held in a static field only while the probe runs and is released
				  // on success.
				  _misalignmentTestBuffer = new byte[16];
				unsafe
				{
					fixed (byte* buf = _misalignmentTestBuffer)
					{
						// Loop bounds keep every access inside the 16 bytes: 2-byte values start
						// at offsets 0 to 14, 4-byte values at 0 to 12 and 8-byte values at 0 to
						// 8.
						for (int i = 0; i < 15; i++)
						{
							*(ushort*)(buf + i) = (ushort)(buf - i);
							if (*(ushort*)(buf + i) != (ushort)(buf - i))
								return false;
						}
						for (int i = 0; i < 13; i++)
						{
							*(uint*)(buf + i) = (uint)(buf - i);
							if (*(uint*)(buf + i) != (uint)(buf - i))
								return false;
						}
						for (int i = 0; i < 9; i++)
						{
							*(ulong*)(buf + i) = (ulong)(buf - i);
							if (*(ulong*)(buf + i) != (ulong)(buf - i))
								return false;
						}
						for (int i = 1; i < 8; i++)
						{
							*(double*)(buf + i) = (ulong)(buf - i);
							if (*(double*)(buf + i) != (ulong)(buf - i))
								return false;
						}
					}
				}
				  _misalignmentTestBuffer = null;
				return true;
			}
			catch (DataMisalignedException)
			{
				return false;
			}
		}

		/// <summary>
		/// Inspects one byte of the representation of 1.0 to detect machines that store the two
		/// 32-bit halves of a double in swapped order; Write(double) uses the result to swap them
		/// back before any byte reordering.
		/// </summary>
		internal static bool DoubleWordsAreSwapped()
		{
			double xy = 1.0;
			unsafe { return *((byte*)&xy + 2) == 0xF0; }
		}

		/// <summary>
		/// Reverses two bytes in place.
		/// </summary>
		internal static unsafe void ReorderInt16(void* ptr)
		{
			byte a;
			byte* b = (byte*)ptr;
			a = *b;
			*b = *(b + 1);
			*(b + 1) = a;
		}

		/// <summary>
		/// Reverses four bytes in place by swapping the outer pair and then the inner pair, so 01
		/// 02 03 04 becomes 04 03 02 01.
		/// </summary>
		internal static unsafe void ReorderInt32(void* ptr)
		{
			byte a, b;
			byte* e = (byte*)ptr;

			a = *e;
			*e = *(e + 3);
			*(e + 3) = a;

			b = *(e + 1);
			*(e + 1) = *(e + 2);
			*(e + 2) = b;
		}

		/// <summary>
		/// Reverses eight bytes in place with four mirrored swaps: 0 with 7, 1 with 6, 2 with 5 and
		/// 3 with 4.
		/// </summary>
		internal static unsafe void ReorderInt64(void* ptr)
		{
			byte a, b;
			byte* e = (byte*)ptr;

			a = *e;
			*e = *(e + 7);
			*(e + 7) = a;

			b = *(e + 1);
			*(e + 1) = *(e + 6);
			*(e + 6) = b;

			a = *(e + 2);
			*(e + 2) = *(e + 5);
			*(e + 5) = a;

			b = *(e + 3);
			*(e + 3) = *(e + 4);
			*(e + 4) = b;
		}

		/// <summary>
		/// Exchanges the two 32-bit halves of an 8-byte value in place, leaving the byte order
		/// within each half unchanged.
		/// </summary>
		internal unsafe void SwapWords(void* data)
		{
			int* d = (int*)data;
			int tmp = *d;
			*d = *(d + 1);
			*(d + 1) = tmp;
		}

		#endregion static helper's( members): END
		#region props

		public YaRpcSmartStream Stream
		{
			get { return _stream; }
		}

		/// <summary>
		/// Recovers the bigEndian argument given to the constructor: _reorderBytes is that argument
		/// compared against the hardware flag, so comparing again undoes it; on little-endian
		/// hardware, _reorderBytes true yields true.
		/// </summary>
		public bool IsBigEndian
		{
			get { return _reorderBytes != HW_IS_BIG_ENDIAN; }
		}

		public Encoding Encoding
		{
			get { return _encoding; }
		}

		#endregion props
		#region data members

		/// <summary>
		/// Size of the shared zero buffer, and therefore the largest chunk WriteZeroBytes passes to
		/// the stream in one call.
		/// </summary>
		const int ZERO_BYTE_ARRAY_LENGTH = 64;
		YaRpcSmartStream _stream;

		Encoding _encoding;
		/// <summary>
		/// Created on the first non-empty string write from _encoding and reused afterwards, so its
		/// state is reset after a failed conversion.
		/// </summary>
		Encoder _encoder;

		/// <summary>
		/// True when multi-byte numbers must be byte-reversed to reach the requested endianness;
		/// fixed for the writer's lifetime.
		/// </summary>
		bool _reorderBytes;
		internal static readonly bool HW_IS_BIG_ENDIAN;

		internal static readonly bool HW_DOUBLE_WORDS_ARE_SWAPPED;
		/// <summary>
		/// True only on little-endian machines that also passed the unaligned-access probe.
		/// </summary>
		internal static readonly bool HW_IS_LITTLE_ENDIAN_MAYBE_MISALIGNED;
		internal static readonly bool HW_MAYBE_MISALIGNED;
		static volatile byte[] _misalignmentTestBuffer;


		/// <summary>
		/// Lazily allocated, shared by all writers, and only read after creation.
		/// </summary>
		static byte[] _zeroByteArray;
		static readonly Encoding _utf8Encoding;
		#endregion data members

		#region primitive Write methods

		/// <summary>
		/// Booleans occupy one byte: 1 for true, 0 for false.
		/// </summary>
		public unsafe void Write(bool value)
		{
			_stream.Write_PutByte(value ? (byte)0x01 : (byte)0x00);
		}

		public void Write(byte value)
		{
			_stream.Write_PutByte(value);
		}

		public void Write(sbyte value)
		{
			_stream.Write_PutByte((byte)value);
		}

		/// <summary>
		/// Numeric writes pass the address of the local parameter copy and its size, choosing the
		/// reordering put routine when the requested endianness differs from the hardware's.
		/// </summary>
		public unsafe void Write(short value)
		{
			if (_reorderBytes)
				_stream.Write_PutBytesMax8Reoder(&value, 2);
			else
				_stream.Write_PutBytesMax8(&value, 2);
		}

		public unsafe void Write(ushort value)
		{
			if (_reorderBytes)
				_stream.Write_PutBytesMax8Reoder(&value, 2);
			else
				_stream.Write_PutBytesMax8(&value, 2);
		}

		/// <summary>
		/// Encodes the single character with the writer's encoding and, unlike WriteString(char),
		/// writes no length prefix, so the byte count depends on the encoding.
		/// </summary>
		public unsafe void Write(char ch)
		{
			WriteStringInternal(&ch, 1, false);
		}

		public unsafe void Write(int value)
		{
			if (_reorderBytes)
				_stream.Write_PutBytesMax8Reoder(&value, 4);
			else
				_stream.Write_PutBytesMax8(&value, 4);
		}

		public unsafe void Write(uint value)
		{
			if (_reorderBytes)
				_stream.Write_PutBytesMax8Reoder(&value, 4);
			else
				_stream.Write_PutBytesMax8(&value, 4);
		}

		public unsafe void Write(long value)
		{
			if (_reorderBytes)
				_stream.Write_PutBytesMax8Reoder(&value, 8);
			else
				_stream.Write_PutBytesMax8(&value, 8);
		}

		public unsafe void Write(ulong value)
		{
			if (_reorderBytes)
				_stream.Write_PutBytesMax8Reoder(&value, 8);
			else
				_stream.Write_PutBytesMax8(&value, 8);
		}

		public unsafe void Write(float value)
		{
			if (_reorderBytes)
				_stream.Write_PutBytesMax8Reoder(&value, 4);
			else
				_stream.Write_PutBytesMax8(&value, 4);
		}

		/// <summary>
		/// The local copy is first corrected for hardware that swaps the halves of a double, then
		/// written like any other 8-byte number; the caller's value is untouched because value is
		/// passed by value.
		/// </summary>
		public unsafe void Write(double value)
		{
			void* ptr = &value;
			if (HW_DOUBLE_WORDS_ARE_SWAPPED)
				SwapWords(ptr);
			//
			if (_reorderBytes)
				_stream.Write_PutBytesMax8Reoder(ptr, 8);
			else
				_stream.Write_PutBytesMax8(ptr, 8);
		}

		/// <summary>
		/// decimal.GetBits yields four 32-bit integers, so a decimal always takes 16 bytes, each
		/// int following the writer's endianness.
		/// </summary>
		public void Write(decimal value)
		{
			int[] bits = decimal.GetBits(value);
			for (int i = 0; i < bits.Length; i++)
				Write(bits[i]);
		}

		/// <summary>
		/// ToBinary packs the ticks and the Kind into one 64-bit value, written with the long
		/// overload.
		/// </summary>
		public void Write(DateTime dateTime)
		{
			Write(dateTime.ToBinary());
		}

		/// <summary>
		/// Only the tick count is stored, as a 64-bit integer.
		/// </summary>
		public void Write(TimeSpan timeSpan)
		{
			Write(timeSpan.Ticks);
		}

		/// <summary>
		/// A Guid is 16 bytes whose first three fields are one 32-bit and two 16-bit integers; only
		/// those fields are reversed when reordering, and the last 8 bytes are copied as they are.
		/// The struct is a local copy, so reversing it in place leaves the caller's value
		/// unchanged.
		/// </summary>
		public unsafe void Write(Guid guid)
		{
			if (_reorderBytes)
			{
				byte* e = (byte*)&guid;
				ReorderInt32(e);
				ReorderInt16(e + 4);
				ReorderInt16(e + 6);
			}
			_stream.Write_PutBytesInternal(&guid, 16);
		}

		#endregion primitive Write methods
		#region WriteString method

		/// <summary>
		/// Writes a zigzag length prefix and then the encoded characters; a null string becomes the
		/// code for -1, which differs from the empty string's prefix of 0.
		/// </summary>
		public unsafe void WriteString(string str)
		{
			if (str != null)
			{
				fixed (char* data = str)
					WriteStringInternal(data, str.Length, true);
				return;
			}
			WriteZetCodeOfMinusOne();
		}

		/// <summary>
		/// Validation runs only for a non-null string; a null string writes the -1 code whatever
		/// offset and count are.
		/// </summary>
		public unsafe void WriteString(string str, int offset, int count)
		{
			if (str != null)
			{
				if (offset < 0)
					throw ThrowHelper.OffsetNegative();
				if (count < 0)
					throw ThrowHelper.CountNegative();
				// Written as a subtraction so offset plus count cannot overflow; for a
				// 10-character string, offset 8 with count 3 fails because 10 - 8 is 2.
				if (str.Length - offset < count)
					throw ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, str.Length);
				fixed (char* data = str)
					WriteStringInternal(data + offset, count, true);
				return;
			}
			WriteZetCodeOfMinusOne();
		}

		/// <summary>
		/// Unlike Write(char), this includes a length prefix of 1.
		/// </summary>
		public unsafe void WriteString(char ch)
		{
			WriteStringInternal(&ch, 1, true);
		}

		public unsafe void WriteString(char[] chars)
		{
			if (chars != null)
			{
				fixed (char* b = chars)
					WriteStringInternal(b, chars.Length, true);
				return;
			}
			WriteZetCodeOfMinusOne();
		}

		public unsafe void WriteString(char[] chars, int offset, int count)
		{
			if (chars != null)
			{
				if (offset < 0)
					throw ThrowHelper.OffsetNegative();
				if (count < 0)
					throw ThrowHelper.CountNegative();
				if (chars.Length - offset < count)
					throw ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, chars.Length);
				fixed (char* b = chars)
					WriteStringInternal(b + offset, count, true);
				return;
			}
			WriteZetCodeOfMinusOne();
		}

		/// <summary>
		/// The caller must keep count characters readable at chars for the duration of the call.
		/// </summary>
		[CLSCompliant(false)]
		public unsafe void WriteString(char* chars, int count)
		{
			if (chars != null)
			{
				if (count < 0)
					throw ThrowHelper.CountNegative();
				WriteStringInternal(chars, count, true);
				return;
			}
			WriteZetCodeOfMinusOne();
		}

		#endregion WriteString method

		/// <summary>
		/// The optional prefix is the character count, not the byte count. Each pass of the loop
		/// asks the stream for its free block, lets the encoder fill it, advances the source
		/// pointer by the characters consumed and commits the bytes produced, until the encoder
		/// reports that all input is converted.
		/// </summary>
		internal unsafe void WriteStringInternal(char* chars, int charsCount, bool writeCharsCount)
		{
			// Saved so that a failure anywhere, including while writing the prefix, leaves the
			// stream where it started.
			long streamPos = _stream.Write_Position;
			try
			{
				if (writeCharsCount)
					WriteZetCode(charsCount);
				// Empty text stops after the prefix without creating an encoder.
				if (charsCount == 0)
					return;
				//
				if (_encoder == null)
					_encoder = _encoding.GetEncoder();
				//
				int charsConverted, blockBytesConverted;
				// Set by Encoder.Convert once every remaining character has been converted; flush
				// is passed as true so no partial character state carries over to the next write.
				bool fill;
				do
				{
					int bufIdx, bufCount;
					byte[] buf = _stream.Write_GetBlock(out bufIdx, out bufCount);
					fixed (byte* bufPtr = buf)
						_encoder.Convert(chars, charsCount, bufPtr + bufIdx, bufCount, true, out charsConverted, out blockBytesConverted, out fill);
					chars += charsConverted;
					charsCount -= charsConverted;
					// Commits only the bytes produced in this pass before the next block is
					// requested.
					_stream.Write_FinalizeBlockInternal(blockBytesConverted);
				} while (!fill);
			}
			catch
			{
				// Rewinding discards the prefix and any committed blocks; resetting the encoder
				// clears partial state before the exception is rethrown.
				_stream.Write_Position = streamPos;
				if (_encoder != null)
					_encoder.Reset();
				throw;
			}
		}

		/// <summary>
		/// The writer adds no length prefix to raw bytes.
		/// </summary>
		public void WriteRaw(byte[] buffer)
		{
			_stream.Write_PutBytes(buffer);
		}

		public void WriteRaw(byte[] buffer, int offset, int count)
		{
			_stream.Write_PutBytes(buffer, offset, count);
		}

		[CLSCompliant(false)]
		public unsafe void WriteRaw(byte* buffer, int count)
		{
			_stream.Write_PutBytes(buffer, count);
		}

		/// <summary>
		/// Encodes the characters with no length prefix; unlike WriteString, a null array throws
		/// instead of writing the -1 code.
		/// </summary>
		public unsafe void WriteRaw(char[] chars, int offset, int count)
		{
			if (chars == null)
				throw new ArgumentNullException("chars");
			if (offset < 0)
				throw ThrowHelper.OffsetNegative();
			if (count < 0)
				throw ThrowHelper.CountNegative();
			if (chars.Length - offset < count)
				throw ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, chars.Length);
			//
			fixed (char* b = chars)
				WriteStringInternal(b + offset, count, false);
		}

		public unsafe void WriteRaw(string str, int offset, int count)
		{
			if (str == null)
				throw new ArgumentNullException("str");
			if (offset < 0)
				throw ThrowHelper.OffsetNegative();
			if (count < 0)
				throw ThrowHelper.CountNegative();
			if (str.Length - offset < count)
				throw ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, str.Length);
			fixed (char* b = str)
				WriteStringInternal(b + offset, count, false);
		}

		[CLSCompliant(false)]
		public unsafe void WriteRaw(char* chars, int count)
		{
			if (chars == null)
				throw new ArgumentNullException("chars");
			if (count < 0)
				throw ThrowHelper.CountNegative();
			WriteStringInternal(chars, count, false);
		}


		#region WriteArray with his InternalArray

		/// <summary>
		/// Uses the context-free path, which throws on unsupported array types; null writes the -1
		/// code.
		/// </summary>
		public void WriteArray(Array array)
		{
			if (array != null)
			{
				WriteArrayInternal(array, 0, array.Length, array.GetType(), null);
			}
			else
			{
				WriteZetCodeOfMinusOne();
			}
		}

		public void WriteArray(Array array, int offset, int count)
		{
			if (array != null)
			{
				if (offset < 0)
					throw ThrowHelper.OffsetNegative();
				if (count < 0)
					throw ThrowHelper.CountNegative();
				if (array.Length - offset < count)
					throw ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, array.Length);
				//
				WriteArrayInternal(array, offset, count, array.GetType(), null);
			}
			else
			{
				WriteZetCodeOfMinusOne();
			}
		}

		/// <summary>
		/// Validates an array type and describes it: jaggedDim counts nesting levels, rootTypeCode
		/// names the innermost element type and rootCommonType its wire category. It returns null
		/// on success or an error message, and callers decide whether to throw. For int[][],
		/// jaggedDim is 2 with Int32; for string[], strings count as an extra level of Char, giving
		/// 2.
		/// </summary>
		internal static string GetArrayInfo(Type arrayType,
			out Type arrayElementType, out byte jaggedDim, out ElementTypeCode rootTypeCode, out YaRpcNativeCommonType rootCommonType)
		{
			// Defaults are set first so every out parameter is assigned even on an error return.
			rootTypeCode = default(ElementTypeCode);
			rootCommonType = YaRpcNativeCommonType.BackReference;
			jaggedDim = 1;
			arrayElementType = null;
			//
			if (!arrayType.IsArray)
			{
				return "The type provided is not an array type";
			}
			if (arrayType.GetArrayRank() != 1)
			{
				return "Multi-dimensional arrays are not supported";
			}
			//
			Type elementType = (arrayElementType = arrayType.GetElementType());
			// Each nested array type adds one level; the cap of 7 lets the level fit in the low
			// three bits of the header byte built by the array writers.
			while (elementType.IsArray)
			{
				jaggedDim++;
				if (jaggedDim > 7)
				{
					return "Jagged array cannot have more than 7 dimensions";
				}
				if (elementType.GetArrayRank() != 1)
				{
					return "Multi-dimensional arrays are not supported";
				}
				elementType = elementType.GetElementType();
			}
			switch (Type.GetTypeCode(elementType))
			{
				case TypeCode.Boolean:
					rootTypeCode = ElementTypeCode.Boolean;
					rootCommonType = YaRpcNativeCommonType.Byte;
					return null;
				case TypeCode.SByte:
					rootTypeCode = ElementTypeCode.SByte;
					rootCommonType = YaRpcNativeCommonType.Byte;
					return null;
				case TypeCode.Byte:
					rootTypeCode = ElementTypeCode.Byte;
					rootCommonType = YaRpcNativeCommonType.Byte;
					return null;
				case TypeCode.Int16:
					rootTypeCode = ElementTypeCode.Int16;
					rootCommonType = YaRpcNativeCommonType.Int16;
					return null;
				case TypeCode.UInt16:
					rootTypeCode = ElementTypeCode.UInt16;
					rootCommonType = YaRpcNativeCommonType.Int16;
					return null;
				case TypeCode.Int32:
					rootTypeCode = ElementTypeCode.Int32;
					rootCommonType = YaRpcNativeCommonType.Int32;
					return null;
				case TypeCode.UInt32:
					rootTypeCode = ElementTypeCode.UInt32;
					rootCommonType = YaRpcNativeCommonType.Int32;
					return null;
				case TypeCode.Int64:
					rootTypeCode = ElementTypeCode.Int64;
					rootCommonType = YaRpcNativeCommonType.Int64;
					return null;
				case TypeCode.UInt64:
					rootTypeCode = ElementTypeCode.UInt64;
					rootCommonType = YaRpcNativeCommonType.Int64;
					return null;
				case TypeCode.Single:
					rootTypeCode = ElementTypeCode.Single;
					rootCommonType = YaRpcNativeCommonType.Single;
					return null;
				case TypeCode.Double:
					rootTypeCode = ElementTypeCode.Double;
					rootCommonType = YaRpcNativeCommonType.Double;
					return null;
				case TypeCode.Decimal:
					rootTypeCode = ElementTypeCode.Decimal;
					rootCommonType = YaRpcNativeCommonType.Decimal;
					return null;
				case TypeCode.DateTime:
					rootTypeCode = ElementTypeCode.DateTime;
					rootCommonType = YaRpcNativeCommonType.DateTime;
					return null;
				case TypeCode.String:
					// Strings take an extra level, so a string array already at 7 levels would
					// reach 8 and is refused.
					if (jaggedDim == 7)
						return "Jagged array of strings cannot have more than 6 dimensions";
					jaggedDim++;
					rootTypeCode = ElementTypeCode.String;
					rootCommonType = YaRpcNativeCommonType.Char;
					return null;
				case TypeCode.Char:
					rootTypeCode = ElementTypeCode.Char;
					rootCommonType = YaRpcNativeCommonType.Char;
					return null;
				// Guid, TimeSpan and IYaRpcNativeSerializable types report TypeCode.Object and are
				// matched explicitly; any other object type is refused.
				case TypeCode.Object:
					if (elementType == Utils.TYPE_GUID)
					{
						rootTypeCode = ElementTypeCode.Guid;
						rootCommonType = YaRpcNativeCommonType.Guid;
						return null;
					}
					if (elementType == Utils.TYPE_TIMESPAN)
					{
						rootTypeCode = ElementTypeCode.TimeSpan;
						rootCommonType = YaRpcNativeCommonType.TimeSpan;
						return null;
					}
					if (Utils.TYPE_IYARPC_NATIVE_SERIALIZABLE.IsAssignableFrom(elementType))
					{
						rootTypeCode = ElementTypeCode.IYaRpcNativeSerializable;
						rootCommonType = YaRpcNativeCommonType.ComplexType;
						return null;
					}
					return "Array element type is not supported";
				default:
					return "Array element type is not supported";
			}
		}

		/// <summary>
		/// Runs in two modes. With a null context, errors throw, native-serializable elements are
		/// refused and a failed write rewinds the stream. With a context, errors return false, no
		/// rewind happens and a null array becomes a single header byte.
		/// </summary>
		internal bool WriteArrayInternal(Array array, int offset, int count,
		   Type arrayType, YaRpcNativeSerializationContext context)
		{
			byte jaggedDim;
			Type arrayElementType;
			ElementTypeCode rootTypeCode;
			YaRpcNativeCommonType rootCommonType;
			//
			string err = GetArrayInfo(arrayType, out arrayElementType,
				out jaggedDim, out rootTypeCode, out rootCommonType);
			if (err != null)
			{
				if (context == null)
				{
					throw new YaRpcSerializationException(
						"Error writing the array: {0} (array type '{1}').", err, arrayType.FullName);
				}
				else
				{
					return false;
				}
			}

			//
			if (context == null)
			{
				if (rootTypeCode == ElementTypeCode.IYaRpcNativeSerializable)
				{
					throw new YaRpcSerializationException(
						"Error writing the array: Array element type is not supported (array type '{0}').", arrayType.FullName);
				}
				if (array != null)
				{
					long streamPos = _stream.Write_Position;
					try
					{
						WriteArrayCore(array, offset, count, context, jaggedDim, rootTypeCode, rootCommonType);
					}
					catch
					{
						_stream.Write_Position = streamPos;
						throw;
					}
					return true;
				}
				//
				WriteZetCodeOfMinusOne();
				return true;
			}
			//for native serialization
			if (array != null)
			{
				WriteArrayCore(array, offset, count, context, jaggedDim, rootTypeCode, rootCommonType);
				return true;
			}
			// Null marker in context mode: the high bit set, the common type shifted left by
			// three, and the level count in the low three bits.
			Write((byte)(0x80 | ((byte)rootCommonType << 3) | jaggedDim));
			return true;
		}

		/// <summary>
		/// Writes one array level: in context mode a header or back-reference first, then the
		/// zigzag element count, then the elements, recursing for jagged arrays with jaggedDim
		/// reduced by one.
		/// </summary>
		private unsafe void WriteArrayCore(Array array, int offset, int count,
			YaRpcNativeSerializationContext context,
			byte jaggedDim, ElementTypeCode elementTypeCode, YaRpcNativeCommonType commonType)
		{
			//Back-reference
			if (context != null)
			{
				// An array already written in this context is replaced by a zero byte and a
				// relative distance: if it began at position 100 and the zero byte lands at 150,
				// the position is then 151 and the code is 100 - 151 + 1 = -50.
				long referencedArrayPos = context.GetBackReference(array);
				if (referencedArrayPos >= 0)
				{
					Write((byte)0);
					WriteZetCode(referencedArrayPos - _stream.Write_Position + 1);
					return;
				}
				// Registered at the position of the header byte written next, so later
				// back-references to this array point at that header.
				context.AddBackReference(array, _stream.Write_Position);
				Write((byte)(((byte)commonType << 3) | jaggedDim));
			}
			// The count is written even when zero; elements follow only for a positive count.
			WriteZetCode(count);
			int endIndex = offset + count;

			if (count > 0)
			{
				// A string array arrives at level 2 because GetArrayInfo counted the strings as a
				// level, so it is handled here as a flat array.
				if (jaggedDim == 1 || (jaggedDim == 2 && elementTypeCode == ElementTypeCode.String))
				{
					switch (elementTypeCode)
					{
						case ElementTypeCode.Boolean:
							bool[] boolArray = (bool[])array;
							for (int iBoolArray = offset; iBoolArray < endIndex; iBoolArray++)
							{
								Write(boolArray[iBoolArray]);
							}
							break;
						case ElementTypeCode.Byte:
							byte[] byteArray = (byte[])array;
							fixed (byte* byteArrayPtr = byteArray)
							{
								// Byte arrays are copied as one block; counts of 8 or fewer use
								// the small-write routine.
								if (count > 8)
								{
									_stream.Write_PutBytesInternal(byteArrayPtr + offset, count);
								}
								else
								{
									_stream.Write_PutBytesMax8(byteArrayPtr + offset, count);
								}
							}
							break;
						case ElementTypeCode.SByte:
							sbyte[] sbyteArray = (sbyte[])array;
							for (int iSbyteArray = offset; iSbyteArray < endIndex; iSbyteArray++)
							{
								Write(sbyteArray[iSbyteArray]);
							}
							break;
						case ElementTypeCode.Int16:
							short[] shortArray = (short[])array;
							for (int iShortArray = offset; iShortArray < endIndex; iShortArray++)
							{
								Write(shortArray[iShortArray]);
							}
							break;
						case ElementTypeCode.UInt16:
							ushort[] ushortArray = (ushort[])array;
							for (int iUshortArray = offset; iUshortArray < endIndex; iUshortArray++)
							{
								Write(ushortArray[iUshortArray]);
							}
							break;
						case ElementTypeCode.Int32:
							int[] intArray = (int[])array;
							for (int iIntArray = offset; iIntArray < endIndex; iIntArray++)
							{
								Write(intArray[iIntArray]);
							}
							break;
						case ElementTypeCode.UInt32:
							uint[] uintArray = (uint[])array;
							for (int iUintArray = offset; iUintArray < endIndex; iUintArray++)
							{
								Write(uintArray[iUintArray]);
							}
							break;
						case ElementTypeCode.Int64:
							long[] longArray = (long[])array;
							for (int iLongArray = offset; iLongArray < endIndex; iLongArray++)
							{
								Write(longArray[iLongArray]);
							}
							break;
						case ElementTypeCode.UInt64:
							ulong[] ulongArray = (ulong[])array;
							for (int iUlongArray = offset; iUlongArray < endIndex; iUlongArray++)
							{
								Write(ulongArray[iUlongArray]);
							}
							break;
						case ElementTypeCode.Single:
							float[] floatArray = (float[])array;
							for (int iFloatArray = offset; iFloatArray < endIndex; iFloatArray++)
							{
								Write(floatArray[iFloatArray]);
							}
							break;
						case ElementTypeCode.Double:
							double[] doubleArray = (double[])array;
							for (int iDoubleArray = offset; iDoubleArray < endIndex; iDoubleArray++)
							{
								Write(doubleArray[iDoubleArray]);
							}
							break;
						case ElementTypeCode.Decimal:
							decimal[] decimalArray = (decimal[])array;
							for (int iDecimalArray = offset; iDecimalArray < endIndex; iDecimalArray++)
							{
								Write(decimalArray[iDecimalArray]);
							}
							break;
						case ElementTypeCode.DateTime:
							DateTime[] dateTimeArray = (DateTime[])array;
							for (int iDateTimeArray = offset; iDateTimeArray < endIndex; iDateTimeArray++)
							{
								Write(dateTimeArray[iDateTimeArray]);
							}
							break;
						case ElementTypeCode.TimeSpan:
							TimeSpan[] timeSpanArray = (TimeSpan[])array;
							for (int iTimeSpanArray = offset; iTimeSpanArray < endIndex; iTimeSpanArray++)
							{
								Write(timeSpanArray[iTimeSpanArray]);
							}
							break;
						case ElementTypeCode.Guid:
							Guid[] guidArray = (Guid[])array;
							for (int iGuidArray = offset; iGuidArray < endIndex; iGuidArray++)
							{
								Write(guidArray[iGuidArray]);
							}
							break;
						case ElementTypeCode.Char:
							char[] charArray = (char[])array;
							// Characters are encoded without an inner prefix because the element
							// count, a count of characters rather than bytes, was already written.
							fixed (char* pCharArray = charArray)
								WriteStringInternal(pCharArray + offset, count, false);
							break;
						case ElementTypeCode.String:
							string[] stringArray = (string[])array;
							// Without a context each string carries its own prefix and null
							// becomes -1; with a context each string goes through the native
							// serializer.
							if (context == null)
							{
								for (int iStringArray = offset; iStringArray < endIndex; iStringArray++)
								{
									WriteString(stringArray[iStringArray]);
								}
							}
							else
							{
								for (int iStringArray = offset; iStringArray < endIndex; iStringArray++)
								{
									YaRpcNativeSerializer.SerializeInternal(context, Utils.TYPE_STRING, stringArray[iStringArray], TypeCode.String, true);
								}
							}
							break;
						case ElementTypeCode.IYaRpcNativeSerializable:
							IYaRpcNativeSerializable[] yarpcSerializableArray = (IYaRpcNativeSerializable[])array;
							for (int iYarpcSerializableArray = offset; iYarpcSerializableArray < endIndex; iYarpcSerializableArray++)
							{
								YaRpcNativeSerializer.SerializeInternal(context, Utils.TYPE_IYARPC_NATIVE_SERIALIZABLE, yarpcSerializableArray[iYarpcSerializableArray], TypeCode.Object, true);
							}
							break;
						default: throw new ArgumentException("Unsup ElementTypeCode!");
					}
				}
				else // jaggedDim > 1
				{
					// Higher levels are arrays of arrays; each inner array is written in full from
					// index 0, and a null inner array becomes the -1 code or, in context mode, a
					// null header byte for the reduced level.
					Array[] arrayOfArrays = (Array[])array;
					jaggedDim--;
					for (int i1Array = offset; i1Array < endIndex; i1Array++)
					{
						Array arrayElement = arrayOfArrays[i1Array];
						if (arrayElement != null)
						{
							WriteArrayCore(arrayElement, 0, arrayElement.Length, context, jaggedDim, elementTypeCode, commonType);
						}
						else if (context == null)
						{
							WriteZetCodeOfMinusOne();
						}
						else
						{
							Write((byte)(0x80 | ((byte)commonType << 3) | jaggedDim));
						}
					}
				}
			}
		}
		#endregion WriteArray with his InternalArray

		#region primitive WRITE methods alias -yarpcWriteMagic-

		/// <summary>
		/// Magic values are written like any ushort or uint, so they follow the writer's
		/// endianness.
		/// </summary>
		public void WriteMagic(ushort magic)
		{
			Write(magic);
		}

		public void WriteMagic(uint magic)
		{
			Write(magic);
		}

		#endregion primitive WRITE methods alias -yarpcWriteMagic-
		#region method WRITE: WriteZETCode

		/// <summary>
		/// Zigzag maps signed to unsigned so small magnitudes stay small: 0 becomes 0, -1 becomes
		/// 1, 1 becomes 2 and -3 becomes 5. The result is emitted seven bits per byte, lowest group
		/// first, with the high bit set on every byte except the last.
		/// </summary>
		public unsafe void WriteZetCode(int value)
		{
			uint v;
			if (value >= 0)
			{
				v = unchecked ((uint)(2 * value));
			}
			else
			{
				// Negating value + 1 avoids negating int.MinValue; for that input the unchecked
				// arithmetic gives 0xFFFFFFFF, the largest code.
				v = unchecked ((uint)(2 * -(value + 1) + 1));
			}
			// Codes below 0x80 fit in one byte with the continuation bit clear.
			if (v < 0x80)
			{
				_stream.Write_PutByte((byte)v);
				return;
			}
			//
			byte* buf = stackalloc byte[5];
			byte* cur = buf;
			do
			{
				*cur++ = (byte)(v | 0x80);
				v = v >> 7;
			} while (v >= 0x80);
			*cur++ = (byte)v;
			_stream.Write_PutBytesMax8(buf, (int)(cur - buf));
		}

		public unsafe void WriteZetCode(long value)
		{
			ulong v;
			if (value >= 0)
			{
				v = unchecked((ulong)(2 * value));
			}
			else
			{
				v = unchecked((ulong)(2 * -(value + 1) + 1));
			}
			if (v < 0x80)
			{
				_stream.Write_PutByte((byte)v);
				return;
			}
			//
			byte* buf = stackalloc byte[10];
			byte* cur = buf;
			do
			{
				*cur++ = (byte)(v | 0x80);
				v = v >> 7;
			} while (v >= 0x80);
			*cur++ = (byte)v;
			int count = (int)(cur - buf);
			if (count <= 8)
				_stream.Write_PutBytesMax8(buf, count);
			else
				_stream.Write_PutBytesInternal(buf, count);
		}

		/// <summary>
		/// Under the zigzag mapping, -1 is the single byte 1.
		/// </summary>
		internal void WriteZetCodeOfMinusOne()
		{
			_stream.Write_PutByte(1);
		}

		#endregion method WRITE: WriteZETCode

		/// <summary>
		/// Pads with zero bytes up to the next multiple of boundary; powers of two up to 16 use
		/// masks, and other values use division. Position 13 with boundary 8 gives 16 and three
		/// zero bytes; with boundary 12 it gives 24 and eleven.
		/// </summary>
		public void Align(int boundary)
		{
			if (boundary <= 0)
				throw new ArgumentOutOfRangeException("boundary", boundary, "The boundary must be a positive value.");
			long posCur = _stream.Write_Position;
			long posAligned;
			switch (boundary)
			{
				case 1: posAligned = posCur; break;
				case 2: posAligned = (posCur + 1) & (~1L); break;
				case 4: posAligned = (posCur + 3) & (~3L); break;
				case 8: posAligned = (posCur + 7) & (~7L); break;
				case 16: posAligned = (posCur + 15) & (~15L); break;
				default: posAligned = (posCur + boundary - 1) / boundary * boundary; break;
			}
			// The padding is always less than boundary, so it fits in an int.
			int diff = (int)(posAligned - posCur);
			if (diff > 0)
				WriteZeroBytes(diff);
		}

		/// <summary>
		/// A count of 150 is written as chunks of 64, 64 and 22 from the shared buffer; zero writes
		/// nothing.
		/// </summary>
		public void WriteZeroBytes(int count)
		{
			if (count < 0)
				throw ThrowHelper.CountNegative();
			if (_zeroByteArray == null)
				_zeroByteArray = new byte[ZERO_BYTE_ARRAY_LENGTH];
			while (count > 0)
			{
				int chunk = Math.Min(count, ZERO_BYTE_ARRAY_LENGTH);
				_stream.Write_PutBytes(_zeroByteArray, 0, chunk);
				count -= chunk;
			}
		}

		/// <summary>
		/// Delegates to the stream's flush.
		/// </summary>
		public void Flush()
		{
			_stream.Write_Flush();
		}
	}


}
