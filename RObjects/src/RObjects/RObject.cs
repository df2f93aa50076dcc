/*
 * Implements a remotable object: deriving from MarshalByRefObject lets callers in another
 * application domain reach this instance through a proxy. Its methods are independent test
 * operations that share no state, and several write one character to the console to mark each
 * call.
 */
namespace RObjects
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    #endregion
    public class RObject :
    #region Implements Interface(s)
    	System.MarshalByRefObject
    #endregion
    {
        #region Properties
        #endregion
        #region Default Constructors
        #endregion
        #region Custom Constructors
        #endregion
        #region Methods
        #region Public Methods
        public Int64 TestMethod(Int64[] array)
        {
            System.Console.Write(".");
            Int64 sum = 0;
            // Addition is unchecked by default, so an overflowing total wraps instead of throwing.
            foreach(Int64 i in array)
                sum += i;
            return  sum;
        }
        public string testString(string input)
        {
            System.Console.Write("s");
            return "Response: " + input;
        }
        public string testStringArray(string[] input)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Response: ");
            // Elements are joined with no separator, so {"a","b"} gives "Response: ab".
            foreach(string s in input)
                sb.Append(s);
            return sb.ToString();
        }
        public double testDouble(double in1, double in2)
        {
          System.Console.Write("d");
          return in1 * in2;
        }
        public void testNothing()
        {
            System.Console.Write("-");
        }
        public string SayHelloWorld(string clientName)
        {
            return "Hello World from " + clientName;
        }
        public Int64 GetSum(int a, int b)
        {
            // Casting a first makes the addition 64-bit, so int.MaxValue + 1 yields 2147483648
            // rather than wrapping.
            return (Int64)a + b;
        }
        public List<string> ReverseArray(List<string> array)
        {
            // Reverses the given list in place and returns that same list.
            array.Reverse();
            return array;
        }
        #endregion
        #region Private Methods
        #endregion
        #endregion
    }
}
