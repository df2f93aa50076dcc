using System;


namespace YaRpc.InternalUtils
{
    /// <summary>
    /// Node of a LinkedListEx. The fields are internal so the owning list can relink them directly;
    /// a null _owner is what marks an item as belonging to no list.
    /// </summary>
    internal
    sealed class LinkedListItem<T>
    {
        #region Private data.
        internal T _data;
        /// <summary>
        /// _previous is null for the first item and _next for the last. An unlinked item also has
        /// both null, which is why the Is*Item checks test _owner first.
        /// </summary>
        internal LinkedListItem<T> _previous;
        internal LinkedListItem<T> _next;
        internal LinkedListEx<T> _owner;
        #endregion


        #region Public properties.

        /// <summary>
        ///   The Data property gets or sets the value of the node.
        /// </summary>
        public T Data
        {
            get { return _data; }
            set { _data = value;}
        }//end of Data
        

        /// <summary>
        ///   Returns the LinkedListEx that the LinkedListItem belongs to.
        /// </summary>
        /// <value>
        ///   The LinkedListEx object that the LinkedListItem belongs to.
        /// </value>
        public LinkedListEx<T> Owner
        {
            get { return _owner; }
        }//end of Owner


        /// <summary>
        ///   The Previous property returns the previous node,
        ///   or a null reference if this is the first item.
        /// </summary>
        public LinkedListItem<T> Previous
        {
            get { return _previous; }
        }//end of Previous


        /// <summary>
        ///   The Next property returns the next node, or a null reference
        ///   if this is the last node.
        /// </summary>
        public LinkedListItem<T> Next
        {
            get { return _next; }
        }//end of Next


        /// <summary>
        ///   The IsFirstItem property indicates whether an item is the first item in a LinkedList.
        /// </summary>
        /// <value>
        ///   Returns <see langword="true" /> if this item is the first item
        ///   in a LinkedListEx, otherwise it returns <see langword="false" />.
        /// </value>
        /// <remarks>
        ///   Property allows you to determine whether an item is the first item in a LinkedListEx.
        /// </remarks>
        /// <exception cref="T:System.InvalidOperationException">
        ///   If the item is not a part of LinkedListEx.
        /// </exception>
        public bool IsFirstItem
        {
            get
            {
                // Without this check an unlinked item would report true, since its links are null.
                if (_owner == null)
                    throw new InvalidOperationException("This item doesn't belong to any list.");
                return _previous == null;
            }
        }//end of IsFirstItem


        /// <summary>
        ///   The IsLastItem property indicates whether an item is the last item in a LinkedList.
        /// </summary>
        /// <value>
        ///   Returns <see langword="true" /> if this item is the last item
        ///   in a LinkedListEx, otherwise it returns <see langword="false" />.
        /// </value>
        /// <remarks>
        ///   Property allows you to determine whether an item is the last item in a LinkedList.
        /// </remarks>
        /// <exception cref="T:System.InvalidOperationException">
        ///   If the item is not a part of LinkedListEx.
        /// </exception>
        public bool IsLastItem
        {
            get
            {
                if (_owner == null)
                    throw new InvalidOperationException("This item doesn't belong to any list.");
                return _next == null;
            }
        }//end of IsLastItem


        /// <summary>
        ///   The IsLinked property indicates whether the item belongs to a LinkedListEx.
        /// </summary>
        public bool IsLinked
        {
            get { return _owner != null; }
        }//end of IsLinked
        #endregion


        //*******************************************************************************************************************************************************************************


        #region Public methods.

        /// <summary>
        ///   Removes the current item from the LinkedListEx.
        /// </summary>
        public void Remove()
        {
            // RemoveItem is called on _owner, so an unlinked item is refused here instead of
            // failing on a null owner.
            if (_owner == null)
                throw new InvalidOperationException("This item doesn't belong to any list.");

            _owner.RemoveItem(this);
        }//end of Remove
        #endregion
    }//end of class LinkedListItem<T>
}//end of namespace YaRpc.InternalUtils
