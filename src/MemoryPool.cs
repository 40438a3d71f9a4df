/*
 * Recycles T instances on a stack: Alloc pops a freed object when one is pooled and otherwise
 * builds a new one, counting only new builds.
 */
using Lib.Core;
using System.Collections;
using System.Collections.Generic;

public class MemoryPool<T> : TaldevexObject where T : new() {
	public int TotalAllocatedObjects;
	/// <summary>
	/// Created objects not sitting in the pool: 3 builds and 1 Free give 3 - 1 = 2.
	/// </summary>
	public int TotalActiveObjects { get { return this.TotalAllocatedObjects - this.Count; } }

	private Stack<T> mItems;

	public MemoryPool() {
		this.mItems = new Stack<T>();
	} // Contructor

	public T Alloc() {
		if (this.mItems.Count == 0) {
			this.TotalAllocatedObjects++;
			return new T();
		} else {
			return this.mItems.Pop();
		}
	} // Alloc

	public void Free(T item) {
		this.mItems.Push(item);
	} // Free

	public void Clear() {
		this.mItems = new Stack<T>();
	} // Clear

	public int Count { 
		get { 
			return this.mItems.Count; 
		} 
	} // get Count
} // class MemoryPool
