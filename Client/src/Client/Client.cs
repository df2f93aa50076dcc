/*
 * Loads .NET Remoting settings from a config file, then calls three methods on an RObjects.RObject
 * instance and prints each result to the console. The calls run in order: a greeting carrying the
 * machine name, a sum of two random integers, and a reversal of a four-item string list.
 */
using System;
using System.Collections.Generic;
namespace Client
{
    class Client
    {
        static void Main(string[] args)
        {
            try
            {
                // This must run before RObject is constructed, because a type registered here only
                // affects later `new` calls.
                System.Runtime.Remoting.RemotingConfiguration.Configure(
                    "Client.exe.config", false);

                RObjects.RObject remoteObject = new RObjects.RObject();
                remoteObject.SayHelloWorld(Environment.MachineName);
                Console.WriteLine("Remote procedure 'SayHelloWorld' called.");
                Random random = new Random();

                int rand1 = random.Next();
                int rand2 = random.Next();

                Console.WriteLine("Remote procedure 'GetSum({0}, {1})' returns: {2}",
                    rand1, 
                    rand2, 
                    remoteObject.GetSum(rand1, rand2));

                List<String> stringCollection = new List<string>();
                stringCollection.Add("first");
                stringCollection.Add("second");
                stringCollection.Add("third");
                stringCollection.Add("last");

                // The list is printed before the call so the console shows the original order next
                // to the returned sequence.
                Console.WriteLine("Array before transform by remote procedure: ");
                foreach (var tmp in stringCollection)
                    Console.WriteLine(tmp);
                Console.WriteLine("Remote procedure 'reverseArray' returns: ");

                foreach (var tmp in remoteObject.ReverseArray(stringCollection))
                    Console.WriteLine(tmp);
             

            }
            catch (Exception ex)
            {
                // Any failure in configuration or a remote call ends up here, printed with its
                // type, message and stack trace.
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
