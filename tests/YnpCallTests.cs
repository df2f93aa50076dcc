/*
 * Tests calls over YNP against a CallsStub that YnpServer serves on loopback. The calls cover an
 * out parameter and a method taking every supported native type by ref, including nulls, nested
 * arrays and a self-referencing Item. Other tests cover refused arguments, the binary reader and
 * writer in both byte orders, and bad message headers that must make the server drop the socket.
 * Item shows a type that serializes itself field by field through the native serializer. Each test
 * uses its own port.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using YaRpc.Connections.Native;
using YaRpc.Core;
using YaRpc.Tools;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YaRpc.Tests
{
  public class Item : IYaRpcNativeSerializable
  {
    public int Number;
    public string Name;
    public Item Next;

    /// <summary>
    /// ReadFrom must read the fields in exactly the order WriteTo writes them. Name and Next go
    /// through the serializer, which accepts null and, as the round-trip test shows, keeps an Item
    /// that refers to itself as one object.
    /// </summary>
    public void WriteTo(YaRpcNativeSerializationContext context)
    {
      context.Writer.Write(Number);
      YaRpcNativeSerializer.Serialize(context, Name);
      YaRpcNativeSerializer.Serialize(context, Next);
    }

    public void ReadFrom(YaRpcNativeDeserializationContext context)
    {
      Number = context.Reader.ReadInt32();
      Name = YaRpcNativeSerializer.Deserialize<string>(context);
      Next = YaRpcNativeSerializer.Deserialize<Item>(context);
    }
  }

  public interface ICalls
  {
    [YaRpcMethod]
    long Sum(long[] values, out string text);

    [YaRpcMethod]
    string RoundTrip(ref bool b, ref byte by, ref sbyte sb, ref short s, ref ushort us, ref int i, ref uint ui,
      ref long l, ref ulong ul, ref float f, ref double d, ref decimal m, ref DateTime dt, ref TimeSpan ts,
      ref Guid g, ref char c, ref string s1, ref string s2, ref string s3, ref string[] strings,
      ref int[][] jagged, ref double[] nullArray, ref DateTime[] dates, ref Item item1, ref Item item2,
      ref Guid[][] guids, ref TimeSpan[][] spans, ref Item[][] items);
  }

  public class CallsStub : YaRpcStub, ICalls
  {
    public CallsStub(string objectKey) : base(objectKey) { }

    public long Sum(long[] values, out string text)
    {
      long sum = 0;
      foreach (long value in values)
        sum += value;
      text = "sum of " + values.Length;
      return sum;
    }

    public string RoundTrip(ref bool b, ref byte by, ref sbyte sb, ref short s, ref ushort us, ref int i, ref uint ui,
      ref long l, ref ulong ul, ref float f, ref double d, ref decimal m, ref DateTime dt, ref TimeSpan ts,
      ref Guid g, ref char c, ref string s1, ref string s2, ref string s3, ref string[] strings,
      ref int[][] jagged, ref double[] nullArray, ref DateTime[] dates, ref Item item1, ref Item item2,
      ref Guid[][] guids, ref TimeSpan[][] spans, ref Item[][] items)
    {
      // The only thing the stub computes: whether both Item arguments arrived as one object that
      // points to itself, which shows that identity survived deserialization.
      return ReferenceEquals(item1, item2) && ReferenceEquals(item1.Next, item1) ? "same item" : "other items";
    }
  }

  public class CallsProxy : YaRpcProxy
  {
    public CallsProxy(IYaRpcConnection connection, string objectKey) : base(connection, objectKey) { }

    [YaRpcMethod]
    public long Sum(long[] values, out string text)
    {
      object[] outputs;
      // outputs holds the return value at index 0, followed by the out and ref values, so text is
      // outputs[1].
      YaRpcRemoteCall("Sum", out outputs, new object[] { values });
      text = (string)outputs[1];
      return (long)outputs[0];
    }

    public object[] Call(string methodKey, params object[] args)
    {
      object[] outputs;
      YaRpcRemoteCall(methodKey, out outputs, args);
      return outputs;
    }

    [YaRpcMethod]
    public string RoundTrip(ref bool b, ref byte by, ref sbyte sb, ref short s, ref ushort us, ref int i, ref uint ui,
      ref long l, ref ulong ul, ref float f, ref double d, ref decimal m, ref DateTime dt, ref TimeSpan ts,
      ref Guid g, ref char c, ref string s1, ref string s2, ref string s3, ref string[] strings,
      ref int[][] jagged, ref double[] nullArray, ref DateTime[] dates, ref Item item1, ref Item item2,
      ref Guid[][] guids, ref TimeSpan[][] spans, ref Item[][] items)
    {
      throw new NotSupportedException("Called through Call().");
    }
  }

  public class UnboundProxy : YaRpcProxy { }

  /// <summary>A YNP server on loopback with a CallsStub registered, and a client connection to it.</summary>
  public sealed class YnpServer : IDisposable
  {
    public readonly string Address;
    /// <summary>
    /// Each server gets a new key, so instances do not share registry entries.
    /// </summary>
    public readonly string ObjectKey = YaRpcManager.NewObjectKey();
    public readonly CallsStub Stub;
    public readonly IYaRpcConnection Connection;
    public readonly CallsProxy Proxy;

    public YnpServer(int port)
    {
      // The server listens first, then registers the stub and connects, so the first call finds
      // both the listener and the object. Dispose closes the connection, unregisters the stub and
      // then stops listening.
      Address = "ynp://127.0.0.1:" + port;
      YaRpcManager.StartListening(Address);
      Stub = new CallsStub(ObjectKey);
      Stub.RegisterToYaRpc();
      Connection = YaRpcManager.Connect(Address);
      Proxy = new CallsProxy(Connection, ObjectKey);
    }

    public void Dispose()
    {
      Connection.Close(false);
      Stub.UnregisterFromYaRpc();
      YaRpcManager.StopListening(Address, false);
    }
  }

  public class YnpCallTests
  {
    [Fact]
    public void SynchronousCallCarriesEveryNativeTypeThereAndBack()
    {
      using (YnpServer server = new YnpServer(17301))
      {
        string text;
        Assert.Equal(6L, server.Proxy.Sum(new long[] { 1, 2, 3 }, out text));
        Assert.Equal("sum of 3", text);

        // A string with characters outside ASCII and a surrogate pair. It is passed several times,
        // so equal strings appear more than once in one message.
        string repeated = "repeated \u017elu\u0165ou\u010dk\u00fd k\u016f\u0148 \ud83d\ude00";
        Item item = new Item { Number = 42, Name = repeated };
        // The item points to itself and is passed as item1, as item2 and inside items. The
        // serializer must keep it as one object and must not copy it or recurse without end.
        item.Next = item;
        object[] args = {
          true, (byte)200, (sbyte)-100, (short)-30000, (ushort)60000, int.MinValue, uint.MaxValue,
          long.MinValue, ulong.MaxValue, 1.5f, Math.PI, 79228162514264337593543950.335m,
          new DateTime(2009, 3, 4, 5, 6, 7, DateTimeKind.Utc), TimeSpan.FromTicks(-123456789), Guid.NewGuid(), '\u010d',
          repeated, repeated, null, new string[] { "a", null, "", repeated },
          new int[][] { new int[] { 1, 2 }, null, new int[0] }, null,
          new DateTime[] { DateTime.MinValue, DateTime.MaxValue }, item, item,
          new Guid[][] { new Guid[] { Guid.NewGuid() }, null }, new TimeSpan[][] { new TimeSpan[] { TimeSpan.MaxValue } },
          new Item[][] { new Item[] { item, null } } };

        object[] outputs = server.Proxy.Call("RoundTrip", args);

        Assert.Equal("same item", outputs[0]);
        // outputs[0] is the returned text and outputs[i + 1] is the ref value of args[i]. The
        // first 19 values (bool through the three strings) compare directly; arrays are cast to
        // their types so their elements are compared.
        for (int i = 0; i < 19; i++)
          Assert.Equal(args[i], outputs[i + 1]);
        Assert.Equal((string[])args[19], (string[])outputs[20]);
        Assert.Equal((int[][])args[20], (int[][])outputs[21]);
        // args[21] is the null double[], and it must come back as null.
        Assert.Null(outputs[22]);
        Assert.Equal((DateTime[])args[22], (DateTime[])outputs[23]);
        Item returned = (Item)outputs[24];
        Assert.Equal(42, returned.Number);
        Assert.Equal(repeated, returned.Name);
        // The returned Item still refers to itself, and the same instance is both item2 and
        // items[0][0], so identity holds across all values of one response.
        Assert.Same(returned, returned.Next);
        Assert.Same(returned, outputs[25]);
        Assert.Equal((Guid[][])args[25], (Guid[][])outputs[26]);
        Assert.Equal((TimeSpan[][])args[26], (TimeSpan[][])outputs[27]);
        Item[][] items = (Item[][])outputs[28];
        Assert.Same(returned, items[0][0]);
        Assert.Null(items[0][1]);
      }
    }

    [Fact]
    public void ProxyRefusesWrongArgumentCountAndType()
    {
      using (YnpServer server = new YnpServer(17302))
      {
        // First no argument, then an int[] where Sum takes long[]; both must be refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => server.Proxy.Call("Sum"));
        Assert.Throws<ArgumentException>(() => server.Proxy.Call("Sum", new object[] { new int[] { 1 } }));
      }
      // A proxy with no connection and no object key prints its type name followed by "(:)".
      Assert.Equal(typeof(UnboundProxy).FullName + "(:)", new UnboundProxy().ToString());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReaderReadsWhatTheWriterWroteInEitherByteOrder(bool bigEndian)
    {
      YaRpc.Serialization.YaRpcSmartStream stream = new YaRpc.Serialization.YaRpcSmartStream();
      YaRpc.Serialization.YaRpcWriter writer = new YaRpc.Serialization.YaRpcWriter(stream, null, bigEndian);
      Guid guid = Guid.NewGuid();
      writer.Write((short)-2);
      writer.Write(0x01020304);
      writer.Write(-5L);
      writer.Write(2.5f);
      writer.Write(-0.125);
      writer.Write(-1.5m);
      writer.Write(guid);
      writer.Write('\u20ac');
      writer.WriteZetCode(long.MinValue);
      writer.WriteString(new string('x', 300));
      writer.WriteString("too long");
      writer.Flush();
      // Byte 2 is the first byte of the int written after the 2-byte short. 0x01020304 puts 1
      // there in big-endian order and 4 in little-endian order.
      Assert.Equal(bigEndian ? 1 : 4, stream.GetFirstBuffer()[2]);

      YaRpc.Serialization.YaRpcReader reader = new YaRpc.Serialization.YaRpcReader(stream, null, bigEndian);
      Assert.Equal((short)-2, reader.ReadInt16());
      Assert.Equal(0x01020304, reader.ReadInt32());
      Assert.Equal(-5L, reader.ReadInt64());
      Assert.Equal(2.5f, reader.ReadSingle());
      Assert.Equal(-0.125, reader.ReadDouble());
      Assert.Equal(-1.5m, reader.ReadDecimal());
      Assert.Equal(guid, reader.ReadGuid());
      Assert.Equal('\u20ac', reader.ReadChar());
      Assert.Equal(long.MinValue, reader.ReadZetCodeAsInt64());
      Assert.Equal(new string('x', 300), reader.ReadString());
      // Reading "too long" with ReadString(3) must raise a serialization error.
      Assert.Throws<YaRpcSerializationException>(() => reader.ReadString(3));
    }

    [Theory]
    [InlineData(new byte[] { (byte)'Y', (byte)'N', (byte)'Q', 2 })]
    [InlineData(new byte[] { (byte)'Y', (byte)'N', (byte)'P', 1 })]
    [InlineData(new byte[] { (byte)'Y', (byte)'N', (byte)'P', 2, 0, 0, 0, 0, 0, 0, 0, 0, 1 })]
    public void MessageWithBadMagicVersionOrLengthClosesTheConnection(byte[] start)
    {
      // The three starts differ as follows: the first has Q as its third magic byte, the second
      // has version 1 instead of 2, and the third keeps version 2 but sets byte 12.
      using (YnpServer server = new YnpServer(17303))
      using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
      {
        socket.Connect("127.0.0.1", 17303);
        byte[] header = new byte[32];
        Array.Copy(start, header, start.Length);
        // Bytes 4, 8 and 16 are set after copying, on top of every start; the rest of the 32-byte
        // header stays zero.
        header[4] = 1;
        header[8] = 1;
        header[16] = 1;
        socket.Send(header);
        socket.ReceiveTimeout = 5000;
        // Receive returning 0 means the server closed the socket without replying. The 5 second
        // timeout makes a server that keeps the socket open raise an exception instead.
        Assert.Equal(0, socket.Receive(new byte[16]));
      }
    }
  }
}
