/*
 * Sums an array of longs in an object that remote callers reach by reference, printing a console
 * line on each call.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;

namespace RemoteObject
{
    public class RemotingPerfTest : MarshalByRefObject
    {
        public long TestMethod(long[] array)
        {
            long read = 0;
            Console.WriteLine("prisel pozadavek");

            // An empty array returns 0, and in the default unchecked context an overflowing total
            // wraps around without an error.
            foreach (long l in array)
            {
                read += l;
            }

            return read;
        }
    }
}
