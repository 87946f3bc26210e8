/*
 * Keeps the most recent Capacity values in a fixed array and overwrites the oldest once it is
 * full. Add writes at a moving position, and the indexer reads relative to the oldest slot, so
 * index 0 is the oldest value held.
 */
using System;

namespace NetFSTools
{
    /// <summary>
    /// Fixed-size queue that overwrites its oldest elements once it is full
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class CircularQueue<T>
    {
        T[] __Elements;
        int __CurrentAddPosition;
        int __ElementCount;
        
        /// <summary>
        /// Array slot of the oldest element. It stays 0 until the first wrap, then follows the add
        /// position.
        /// </summary>
        int __Shift;
        bool __Shifting;

        public CircularQueue(int Size)
        {
            __Elements = new T[Size];
            __CurrentAddPosition = 0;
            __ElementCount = 0;
            __Shift = 0;
            __Shifting = false;
        }

        /// <summary>
        /// Fills circular queue with the same item (useful values)
        /// </summary>
        /// <param name="DefElement">Element taken as prototype</param>
        public void Fill(T DefElement)
        {
            for (int i = 0; i < __Elements.Length; i++)
                Add(DefElement);
        }

        /// <summary>
        /// Example with Capacity 3: adding a, b and c wraps the position to 0 and turns shifting
        /// on. Adding d then gives [d, b, c] with shift 1, so this[0] reads b.
        /// </summary>
        public void Add(T Value)
        {
            __Elements[__CurrentAddPosition] = Value;
            __CurrentAddPosition++;
            if (__ElementCount < __Elements.Length)
                __ElementCount++;

            if (__CurrentAddPosition >= __Elements.Length)
            {
                __CurrentAddPosition = 0;
                __Shifting = true;
            }

            if (__Shifting)
            {
                __Shift = __CurrentAddPosition;
            }
        }

        /// <summary>
        /// Reads slot (index + shift) modulo Capacity.
        /// </summary>
        public T this[int index]
        {
            get
            {
                if (index < __Elements.Length)
                {
                    int effec_index = index + __Shift;
                    effec_index %= __Elements.Length;
                    return __Elements[effec_index];
                }
                else
                    throw new IndexOutOfRangeException();
            }
        }

        public int ElementCount
        {
            get
            {
                return __ElementCount;
            }
        }

        public int Capacity
        {
            get
            {
                return __Elements.Length;
            }
        }
    }
}
