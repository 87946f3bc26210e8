using System;
using System.Collections.Generic;

namespace NetFSTools
{
	/// <summary>
	/// A growing list kept in fixed-size pools, so adding never moves the items already stored.
	/// Items can be enumerated on one thread while another adds them.
	/// </summary>
	[Serializable]
	public class PooledStorage<T>
	{
		int __PoolSize;
		int __Count;
		List<T[]> __Pools = new List<T[]>();

		public PooledStorage(int PoolSize)
		{
			__PoolSize = PoolSize;
		}

		public int Count
		{
			get { return __Count; }
		}

		public T this[int Index]
		{
			get
			{
				lock (__Pools)
					return __Pools[Index / __PoolSize][Index % __PoolSize];
			}
		}

		public void AddItem(T Item)
		{
			lock (__Pools)
			{
				if (__Count % __PoolSize == 0)
					__Pools.Add(new T[__PoolSize]);

				__Pools[__Count / __PoolSize][__Count % __PoolSize] = Item;
				__Count++;
			}
		}

		/// <summary>
		/// Yields the items in insertion order, including those added during the enumeration.
		/// </summary>
		public IEnumerable<T> EnumItems()
		{
			for (int i = 0; i < __Count; i++)
				yield return this[i];
		}
	}
}
