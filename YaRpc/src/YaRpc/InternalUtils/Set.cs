/*
 * HashSet whose ToArray copies the elements, in the set's enumeration order, into a new array
 * sized to Count.
 */
using System;
using System.Collections.Generic;


namespace YaRpc.InternalUtils
{
  internal class Set<T>: HashSet<T>
  {
    public Set()
    {
    }


    public Set(int capacity): base(capacity)
    {
    }


    public T[] ToArray()
    {
      T[] array = new T[Count];
      CopyTo(array);
      return array;
    }
  }
}
