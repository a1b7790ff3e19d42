/*
 * Fixed-size ring buffer: Put writes at tail and, when the buffer is full, overwrites the oldest
 * item by moving head along with it, while Get removes items from head. head, tail and size are
 * shared by all members and change only under syncRoot, so Put, Get, Clear and the size properties
 * can be called from several threads. Enumeration walks from head for Size items without removing
 * them. Contains, Remove and both CopyTo overloads throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Common
{
    public class CircularBuffer<T> : ICollection<T>, ICollection
    {
        /// <summary>
        /// head indexes the oldest item and tail the slot the next Put writes; size counts stored
        /// items and never exceeds capacity.
        /// </summary>
        protected uint capacity;
        protected uint size;
        protected uint head;
        protected uint tail;
        protected T[] buffer;
        private Object syncRoot = new Object();

        public int Capacity
        {
            get
            {
                Int32 returnValue;
                lock (syncRoot)
                {
                    returnValue = (Int32)capacity;
                }
                return returnValue;
            }
        }
        public int Size
        {
            get
            {
                Int32 returnValue;
                lock (syncRoot)
                {
                    returnValue = (Int32)size;
                }
                return returnValue;
            }
        }

        public CircularBuffer(int capacity)
        {
            // capacity must be positive: a zero capacity makes the first Put index an empty array,
            // and a negative one makes the array allocation throw.
            this.capacity = (uint)capacity;
            this.buffer = new T[capacity];
        }

        public void Put(T item)
        {
            lock (syncRoot)
            {
                buffer[tail] = item;
                tail++;
                if (tail == capacity)
                {
                    tail = 0;
                }
                size++;
                // Overwrite case with capacity 3: putting 1,2,3,4 leaves buffer {4,2,3}, tail 1,
                // size capped at 3 and head moved to 1, so the oldest remaining item is 2.
                if (size > capacity)
                {
                    size = capacity;
                    head++;
                    if (head == capacity)
                    {
                        head = 0;
                    }
                }
            }
        }

        public T Get()
        {
            T item;

            lock (syncRoot)
            {
                // An empty buffer throws here rather than returning a default value.
                if (size == 0)
                {
                    throw new InvalidOperationException("Buffer is empty.");
                }

                item = buffer[head];
                head++;
                if (head == capacity)
                {
                    head = 0;
                }
                size--;
            }

            return item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // In the capacity 3 example, head 1 yields buffer[1], then buffer[2], then wraps to
            // buffer[0]: 2, 3, 4. Size is read again under the lock on every step.
            for (int bufferIndex = (int)head, i = 0; i < this.Size; i++, bufferIndex++)
            {
                if (bufferIndex == capacity)
                {
                    bufferIndex = 0;
                }
                yield return buffer[bufferIndex];
            }
        }

        #region ICollection<T> Members

        int ICollection<T>.Count
        {
            get
            {
                return Size;
            }
        }

        bool ICollection<T>.IsReadOnly
        {
            get
            {
                return false;
            }
        }

        void ICollection<T>.Add(T item)
        {
            Put(item);
        }

        bool ICollection<T>.Remove(T item)
        {
            throw new NotSupportedException();
        }

        public bool Contains(T item)
        {
            throw new NotSupportedException();
        }

        #endregion


        #region IEnumerable<T> Members

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ICollection Members

        int ICollection.Count
        {
            get
            {
                return Size;
            }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return syncRoot; }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                // The array slots keep their old values; later Puts overwrite them, and they
                // cannot be read while size is zero.
                head = 0;
                tail = 0;
                size = 0;
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region ICollection Members


        public void CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
