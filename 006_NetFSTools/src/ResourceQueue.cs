using System;
using System.Collections.Generic;
using System.Threading;

namespace NetFSTools
{
	/// <summary>
	/// A thread-safe FIFO that hands items (null included) from one thread to another.
	/// </summary>
	public class ResourceQueue<T>
	{
		const int DequeueWaitMs = 100;

		Queue<T> __Items;
		object __Sync = new object();

		public ResourceQueue(uint Capacity)
		{
			__Items = new Queue<T>((int)Capacity);
		}

		public int Count
		{
			get
			{
				lock (__Sync)
					return __Items.Count;
			}
		}

		/// <summary>
		/// Never blocks: the queue grows past its capacity if needed.
		/// </summary>
		public void Enqueue(T Item)
		{
			lock (__Sync)
			{
				__Items.Enqueue(Item);
				Monitor.Pulse(__Sync);
			}
		}

		/// <summary>
		/// Waits a short while for an item and returns default(T) when none came.
		/// </summary>
		public T Dequeue()
		{
			lock (__Sync)
			{
				if (__Items.Count == 0)
					Monitor.Wait(__Sync, DequeueWaitMs);

				if (__Items.Count == 0)
					return default(T);

				return __Items.Dequeue();
			}
		}
	}
}
