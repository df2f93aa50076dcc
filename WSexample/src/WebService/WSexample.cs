/*
 * Exposes three SOAP web methods: a greeting built from the caller's name, a sum of two integers
 * and a reversed string list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;

namespace WebService
{
    [WebService(Namespace = "http://yarpc.example.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class WSexample : System.Web.Services.WebService
    {
        [WebMethod]
        public string SayHelloWorld(string clientName)
        {

            return "Hello World from " + clientName;
        }

        [WebMethod]
        public long GetSum(int a, int b)
        {
            // Widening a to long first keeps the sum from overflowing int, so int.MaxValue + 1
            // returns 2147483648.
            return (long)a + b;
        }

        [WebMethod]
        public List<string> ReverseArray(List<string> array)
        {
            // List<T>.Reverse reorders the received list in place, so the same instance is
            // returned.
            array.Reverse();
            return array;
        }
    }
}
