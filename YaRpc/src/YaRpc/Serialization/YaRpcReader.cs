/*
 * Reads the binary form YaRpcWriter produces from a YaRpcSmartStream. Fixed-size primitives are
 * read with their bytes swapped when the wire order differs from the machine's. Strings and chars
 * go through the encoding's decoder, and signed lengths are read as zet-codes. Arrays for native
 * serialization pass through ReadArrayInternal, which checks the tag byte, then ReadArrayCore,
 * which registers the array as a back-reference before filling it and recurses for jagged levels.
 * One decoder, made on first use, serves every text read of the reader.
 */
using System;
using System.Text;
using YaRpc.InternalUtils;
using YaRpc.Connections.Native;
using YaRpc.Core;

namespace YaRpc.Serialization
{
	/// <summary>
	/// Provides convenient low-level routines for reading yarpc-formatted binary data from a stream
	/// (the reading twin of <see cref="YaRpcWriter"/>).
	/// </summary>
	public partial class YaRpcReader
	{
		/// <summary>
		/// Fixed behaviour constructor.
		/// </summary>
		///
		/// <param name="stream">
		///	The <see cref="YaRpcSmartStream"/> from which the <see cref="YaRpcReader"/> reads.</param>
		///
		/// <param name="encoding">
		/// The encoding of textual data in <paramref name="stream"/>.
		/// </param>
		///
		/// <param name="bigEndian">
		/// Value specifying whether the serialized data are presented in CPU's native endiannes (false) or in MSB->LSB order (true).
		/// </param>
		public YaRpcReader(YaRpcSmartStream stream, Encoding encoding, bool bigEndian)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			// Validated by YaRpcWriter.CheckEncoding, so reader and writer accept the same
			// encodings.
			_encoding = YaRpcWriter.CheckEncoding(encoding);
			_stream = stream;
			// True only when the wire order differs from the hardware order, e.g. big-endian data
			// read on a little-endian machine.
			_reorderBytes = (bigEndian != YaRpcWriter.HW_IS_BIG_ENDIAN);
		}

		#region props

		public YaRpcSmartStream Stream
		{
			get { return _stream; }
		}

		#endregion props
		#region data members

		YaRpcSmartStream _stream;

		Encoding _encoding;
		Decoder _decoder;

		bool _reorderBytes;
		#endregion data members

		#region primitive Read methods

		public bool ReadBoolean()
		{
			// Any non-zero byte reads as true.
			return _stream.Read_GetByte() != 0;
		}

		public byte ReadByte()
		{
			return _stream.Read_GetByte();
		}

		public sbyte ReadSByte()
		{
			return (sbyte)_stream.Read_GetByte();
		}

		public unsafe short ReadInt16()
		{
			short value;
			// The two bytes are copied straight into the local's memory, then swapped if needed.
			_stream.Read_GetBytesMax8(&value, 2);
			if (_reorderBytes)
				YaRpcWriter.ReorderInt16(&value);
			return value;
		}

		public unsafe ushort ReadUInt16()
		{
			ushort value;
			_stream.Read_GetBytesMax8(&value, 2);
			if (_reorderBytes)
				YaRpcWriter.ReorderInt16(&value);
			return value;
		}

		public unsafe char ReadChar()
		{
			char ch;
			// Even one char goes through the decoder, so depending on the encoding it may take
			// more than one byte.
			ReadCharsInternal(&ch, 1);
			return ch;
		}

		public unsafe int ReadInt32()
		{
			int value;
			_stream.Read_GetBytesMax8(&value, 4);
			if (_reorderBytes)
				YaRpcWriter.ReorderInt32(&value);
			return value;
		}

		public unsafe uint ReadUInt32()
		{
			uint value;
			_stream.Read_GetBytesMax8(&value, 4);
			if (_reorderBytes)
				YaRpcWriter.ReorderInt32(&value);
			return value;
		}

		public unsafe long ReadInt64()
		{
			long value;
			_stream.Read_GetBytesMax8(&value, 8);
			if (_reorderBytes)
				YaRpcWriter.ReorderInt64(&value);
			return value;
		}

		public unsafe ulong ReadUInt64()
		{
			ulong value;
			_stream.Read_GetBytesMax8(&value, 8);
			if (_reorderBytes)
				YaRpcWriter.ReorderInt64(&value);
			return value;
		}

		public unsafe float ReadSingle()
		{
			float value;
			_stream.Read_GetBytesMax8(&value, 4);
			// A float's four bytes are reordered the same way as an int's.
			if (_reorderBytes)
				YaRpcWriter.ReorderInt32(&value);
			return value;
		}

		public unsafe double ReadDouble()
		{
			double value;
			_stream.Read_GetBytesMax8(&value, 8);
			if (_reorderBytes)
				YaRpcWriter.ReorderInt64(&value);
			// On hardware whose doubles keep their two 32-bit halves swapped, the halves are
			// exchanged after any byte reorder.
			if (YaRpcWriter.HW_DOUBLE_WORDS_ARE_SWAPPED)
			{
				int* d = (int*)&value;
				int tmp = *d;
				*d = *(d + 1);
				*(d + 1) = tmp;
			}
			return value;
		}

		public decimal ReadDecimal()
		{
			// Four Int32 values in the order the decimal(int[]) constructor takes them: low,
			// middle, high, then flags.
			int[] bits = new int[4];
			for (int i = 0; i < bits.Length; i++)
				bits[i] = ReadInt32();
			return new decimal(bits);
		}

		public DateTime ReadDateTime()
		{
			// The Int64 packs ticks and kind as DateTime.ToBinary does.
			return DateTime.FromBinary(ReadInt64());
		}

		public TimeSpan ReadTimeSpan()
		{
			// Stored as ticks.
			return new TimeSpan(ReadInt64());
		}

		public unsafe Guid ReadGuid()
		{
			Guid guid;
			// A Guid starts with a 4-byte field and two 2-byte fields; only these are reordered,
			// and its last 8 bytes stay as read.
			_stream.Read_GetBytesInternal(&guid, 16);
			if (_reorderBytes)
			{
				byte* e = (byte*)&guid;
				YaRpcWriter.ReorderInt32(e);
				YaRpcWriter.ReorderInt16(e + 4);
				YaRpcWriter.ReorderInt16(e + 6);
			}
			return guid;
		}

		#endregion primitive Read methods
		#region ReadString method

		public string ReadString()
		{
			// No cap on the length.
			return ReadString(int.MaxValue);
		}

		public unsafe string ReadString(int maxLength)
		{
			if (maxLength < 0)
				throw ThrowHelper.Reader_MaxLengthNegative();
			// A length of -1 marks a null string and 0 an empty one; any other negative length is
			// refused as corrupt.
			int length = ReadZetCodeAsInt32();
			if (length == -1)
				return null;
			if (length < 0)
				throw new YaRpcSerializationException("The length of the string is negative ({0}).", length);
			// Checked before allocating, so an oversized declared length fails without allocating
			// anything.
			if (length > maxLength)
				throw ThrowHelper.Reader_MaxLengthExceeded();
			if (length == 0)
				return String.Empty;
			// The string is allocated first and its characters are decoded in place through a
			// fixed pointer, with no separate char buffer.
			string str = new string('\0', length);
			fixed (char* chars = str)
				ReadCharsInternal(chars, length);
			return str;
		}

		#endregion ReadString method

		/// <summary>
		/// Decodes exactly <paramref name="charsCount"/> characters, as WriteStringInternal wrote them.
		/// </summary>
		internal unsafe void ReadCharsInternal(char* chars, int charsCount)
		{
			// Created once and kept, so decoder state carries across calls.
			if (_decoder == null)
				_decoder = _encoding.GetDecoder();
			try
			{
				while (charsCount > 0)
				{
					int bufIdx, bufCount, bytesUsed, charsUsed;
					bool completed;
					// Each pass takes the stream's current block; bufIdx and bufCount mark the
					// unread bytes in it.
					byte[] buf = _stream.Read_GetBlock(out bufIdx, out bufCount);
					// no more bytes than characters wanted, so the decoder never decodes past them
					if (bufCount > charsCount)
						bufCount = charsCount;
					fixed (byte* bufPtr = buf)
						_decoder.Convert(bufPtr + bufIdx, bufCount, chars, charsCount, false, out bytesUsed, out charsUsed, out completed);
					// A pass with no progress means the bytes cannot form a character; without
					// this check the loop would never end.
					if (bytesUsed == 0 && charsUsed == 0)
						throw new YaRpcSerializationException("The characters cannot be decoded (stream position {0}).", _stream.Read_Position);
					// Advances the stream by only the bytes the decoder consumed.
					_stream.Read_FinalizeBlockInternal(bytesUsed);
					chars += charsUsed;
					charsCount -= charsUsed;
				}
			}
			catch
			{
				// Drops any partial sequence held in the decoder, so the next read starts clean.
				_decoder.Reset();
				throw;
			}
		}

		#region ReadArray with his InternalArray

		/// <summary>
		/// Reads an array written by <see cref="YaRpcWriter.WriteArrayInternal"/> for native serialization, the tag
		/// <paramref name="signature"/> of which has been read already.
		/// </summary>
		/// <returns>The number of elements read, -1 for a null array, less than -1 when the signature does not describe an array of <paramref name="arrayType"/>.</returns>
		internal int ReadArrayInternal(ref Array array, int offset, Type arrayType,
			YaRpcNativeDeserializationContext context, byte signature)
		{
			byte jaggedDim;
			Type arrayElementType;
			ElementTypeCode rootTypeCode;
			YaRpcNativeCommonType rootCommonType;
			//
			string err = YaRpcWriter.GetArrayInfo(arrayType, out arrayElementType,
				out jaggedDim, out rootTypeCode, out rootCommonType);
			// An error means arrayType is not an array this format supports; -2 tells the caller
			// the signature is not such an array.
			if (err != null)
				return -2;
			//
			long tagPosition = _stream.Read_Position - 1;
			// The common type goes from bit 3 up and the jagged depth in the low three bits, with
			// 0x80 marking null; e.g. common type 2 at depth 1 gives 0x11, and its null form is
			// 0x91.
			byte tag = (byte)(((byte)rootCommonType << 3) | jaggedDim);
			if (signature == (byte)(0x80 | tag))
			{
				array = null;
				return -1;
			}
			if (signature != tag)
				return -2;
			return ReadArrayCore(ref array, offset, arrayType, context, tagPosition, jaggedDim, rootTypeCode, rootCommonType);
		}

		private unsafe int ReadArrayCore(ref Array array, int offset, Type arrayType,
			YaRpcNativeDeserializationContext context, long tagPosition,
			byte jaggedDim, ElementTypeCode elementTypeCode, YaRpcNativeCommonType commonType)
		{
			int count = ReadZetCodeAsInt32();
			if (count < 0)
				throw ThrowHelper.NativeSerializer_LengthNegative(arrayType, tagPosition, jaggedDim);
			Type elementType = arrayType.GetElementType();
			// With no array given, one is created with offset empty slots in front; a given array
			// must have room for count elements from offset.
			if (array == null)
				array = Array.CreateInstance(elementType, offset + count);
			else if (array.Length - offset < count)
				throw ThrowHelper.OffsetPlusCountGreaterThanBufferLength(offset, count, array.Length);
			//Back-reference
			context.AddBackReference(tagPosition, array);
			int endIndex = offset + count;

			if (count > 0)
			{
				// Depth 1 is read flat, and a string array is read flat at depth 1 or depth 2.
				if (jaggedDim == 1 || (jaggedDim == 2 && elementTypeCode == ElementTypeCode.String))
				{
					switch (elementTypeCode)
					{
						case ElementTypeCode.Boolean:
							bool[] boolArray = (bool[])array;
							for (int i = offset; i < endIndex; i++)
								boolArray[i] = ReadBoolean();
							break;
						case ElementTypeCode.Byte:
							byte[] byteArray = (byte[])array;
							// Bytes are copied as one run instead of one read per element.
							fixed (byte* byteArrayPtr = byteArray)
								_stream.Read_GetBytesInternal(byteArrayPtr + offset, count);
							break;
						case ElementTypeCode.SByte:
							sbyte[] sbyteArray = (sbyte[])array;
							for (int i = offset; i < endIndex; i++)
								sbyteArray[i] = ReadSByte();
							break;
						case ElementTypeCode.Int16:
							short[] shortArray = (short[])array;
							for (int i = offset; i < endIndex; i++)
								shortArray[i] = ReadInt16();
							break;
						case ElementTypeCode.UInt16:
							ushort[] ushortArray = (ushort[])array;
							for (int i = offset; i < endIndex; i++)
								ushortArray[i] = ReadUInt16();
							break;
						case ElementTypeCode.Int32:
							int[] intArray = (int[])array;
							for (int i = offset; i < endIndex; i++)
								intArray[i] = ReadInt32();
							break;
						case ElementTypeCode.UInt32:
							uint[] uintArray = (uint[])array;
							for (int i = offset; i < endIndex; i++)
								uintArray[i] = ReadUInt32();
							break;
						case ElementTypeCode.Int64:
							long[] longArray = (long[])array;
							for (int i = offset; i < endIndex; i++)
								longArray[i] = ReadInt64();
							break;
						case ElementTypeCode.UInt64:
							ulong[] ulongArray = (ulong[])array;
							for (int i = offset; i < endIndex; i++)
								ulongArray[i] = ReadUInt64();
							break;
						case ElementTypeCode.Single:
							float[] floatArray = (float[])array;
							for (int i = offset; i < endIndex; i++)
								floatArray[i] = ReadSingle();
							break;
						case ElementTypeCode.Double:
							double[] doubleArray = (double[])array;
							for (int i = offset; i < endIndex; i++)
								doubleArray[i] = ReadDouble();
							break;
						case ElementTypeCode.Decimal:
							decimal[] decimalArray = (decimal[])array;
							for (int i = offset; i < endIndex; i++)
								decimalArray[i] = ReadDecimal();
							break;
						case ElementTypeCode.DateTime:
							DateTime[] dateTimeArray = (DateTime[])array;
							for (int i = offset; i < endIndex; i++)
								dateTimeArray[i] = ReadDateTime();
							break;
						case ElementTypeCode.TimeSpan:
							TimeSpan[] timeSpanArray = (TimeSpan[])array;
							for (int i = offset; i < endIndex; i++)
								timeSpanArray[i] = ReadTimeSpan();
							break;
						case ElementTypeCode.Guid:
							Guid[] guidArray = (Guid[])array;
							for (int i = offset; i < endIndex; i++)
								guidArray[i] = ReadGuid();
							break;
						case ElementTypeCode.Char:
							char[] charArray = (char[])array;
							// Chars are decoded as one run, like a string body.
							fixed (char* pCharArray = charArray)
								ReadCharsInternal(pCharArray + offset, count);
							break;
						case ElementTypeCode.String:
							string[] stringArray = (string[])array;
							for (int i = offset; i < endIndex; i++)
							{
								// Each string is read through the native serializer rather than
								// ReadString.
								stringArray[i] = (string)YaRpcNativeSerializer.DeserializeInternal(context, Utils.TYPE_STRING, true);
							}
							break;
						case ElementTypeCode.IYaRpcNativeSerializable:
							// SetValue is used because the element type is known only at run time.
							for (int i = offset; i < endIndex; i++)
								array.SetValue(YaRpcNativeSerializer.DeserializeInternal(context, elementType, true), i);
							break;
						default: throw new ArgumentException("Unsup ElementTypeCode!");
					}
				}
				else // jaggedDim > 1
				{
					Array[] arrayOfArrays = (Array[])array;
					// Elements are one level shallower, so their tag uses the depth minus one with
					// the same common type.
					jaggedDim--;
					byte tag = (byte)(((byte)commonType << 3) | jaggedDim);
					for (int i = offset; i < endIndex; i++)
					{
						Array arrayElement = null;
						// Each element's signature position is the base for its relative
						// back-reference offset and is also its own back-reference key.
						long elementPosition = _stream.Read_Position;
						byte signature = ReadByte();
						if (signature == 0)
						{
							// Signature 0 is a back-reference: a zet-code offset from this
							// element's position, e.g. an element at 120 with offset -40 points to
							// 80; the object found there must be an array of the element type.
							long backRefPosition = elementPosition + ReadZetCodeAsInt64();
							arrayElement = context.GetBackReference(backRefPosition) as Array;
							if (arrayElement == null || !elementType.IsInstanceOfType(arrayElement))
								throw ThrowHelper.NativeSerializer_BackRefNotFound(elementType, elementPosition, signature, backRefPosition);
							arrayOfArrays[i] = arrayElement;
							continue;
						}
						// A null element leaves its slot null.
						if (signature == (byte)(0x80 | tag))
							continue;
						if (signature != tag)
							throw ThrowHelper.NativeSerializer_SignatureInvalid(elementType, elementPosition, signature);
						// Nested arrays are read from index 0 into a fresh array and registered
						// under their own position.
						ReadArrayCore(ref arrayElement, 0, elementType, context, elementPosition, jaggedDim, elementTypeCode, commonType);
						arrayOfArrays[i] = arrayElement;
					}
				}
			}
			// Returns count only, not offset plus count.
			return count;
		}
		#endregion ReadArray with his InternalArray

		#region method READ: ReadZETCode

		public int ReadZetCodeAsInt32()
		{
			long value = ReadZetCodeAsInt64();
			// Values outside the int range are refused rather than truncated.
			if (value < int.MinValue || value > int.MaxValue)
				throw new YaRpcSerializationException("The zet-code value does not fit into 32 bits ({0}).", value);
			return (int)value;
		}

		/// <summary>
		/// Decodes a base-128 varint: 7 bits per byte, lowest group first, with the high bit set on
		/// every byte but the last.
		/// </summary>
		public long ReadZetCodeAsInt64()
		{
			ulong v = 0;
			int shift = 0;
			while (true)
			{
				byte b = _stream.Read_GetByte();
				// At shift 63 only one bit still fits in 64 bits, so a larger byte, or one asking
				// for another byte, is refused.
				if (shift == 63 && b > 1)
					throw new YaRpcSerializationException("The zet-code value is too long (stream position {0}).", _stream.Read_Position);
				v |= (ulong)(b & 0x7F) << shift;
				if ((b & 0x80) == 0)
					break;
				shift += 7;
			}
			// Zigzag: even codes are non-negative and odd codes negative; e.g. 0 gives 0, 1 gives
			// -1, 2 gives 1 and 3 gives -2, so the null-string length -1 is the single byte 0x01.
			if ((v & 1) == 0)
				return (long)(v >> 1);
			return -(long)(v >> 1) - 1;
		}

		#endregion method READ: ReadZETCode
	}
}
