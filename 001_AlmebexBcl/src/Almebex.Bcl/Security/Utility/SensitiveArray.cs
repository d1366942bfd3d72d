using Almebex.Bcl.Utility.Arrays;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Almebex.Bcl.Security.Utility {
	/// <summary>
	/// An array that resides in an unmanaged place in memory, so that the .NET GC does not interfere, and allows the application the freedom to clear it's freed memory at a later time.
	/// </summary>
	public class SensitiveArray : IUnManageableArray {
		public IntPtr UnmanagedPointer {
			get;
		}

		public int AllocatedLength {
			get;
		}

		public int Count {
			get;
			protected set;
		}

		public bool IsDisposed {
			get;
			protected set;
		}

		/// <summary>
		/// There is no separate clear step; clearing is disposing, which wipes and frees the
		/// memory.
		/// </summary>
		public bool IsCleared => IsDisposed;

		public byte this[int i] {
			get {
				// Bounds follow Count, not AllocatedLength, so bytes hidden by a shrinking Resize
				// cannot be reached.
				if (i < 0 || i >= Count) {
					throw new IndexOutOfRangeException();
				} else if (IsDisposed) {
					throw new ObjectDisposedException(nameof(IArray));
				}

				return Marshal.ReadByte(UnmanagedPointer, i);
			}
			set {
				if (i < 0 || i >= Count) {
					throw new IndexOutOfRangeException();
				} else if (IsDisposed) {
					throw new ObjectDisposedException(nameof(IArray));
				}

				Marshal.WriteByte(UnmanagedPointer, i, value);
			}
		}

		public SensitiveArray(int Size) {
			// AllocHGlobal does not zero memory, so the contents are undefined until written.
			UnmanagedPointer = Marshal.AllocHGlobal(Size);
			Count = Size;
			AllocatedLength = Size;
		}

		public IEnumerator<byte> GetEnumerator() {
			for (int I = 0; I < Count; I++) {
				yield return this[I];
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public virtual byte[] ToArray() {
			if (IsDisposed) {
				throw new ObjectDisposedException(nameof(IArray));
			}

			byte[] Array = new byte[Count];
			Marshal.Copy(UnmanagedPointer, Array, 0, Count);
			return Array;
		}

		/// <summary>
		/// Only changes Count within the existing allocation and never reallocates, so growing back
		/// past AllocatedLength throws.
		/// </summary>
		public virtual void Resize(int NewSize) {
			if (NewSize < 0) {
				throw new ArgumentException("Size must not be negative.", nameof(NewSize));
			} else if (NewSize > AllocatedLength) {
				throw new ArgumentException("Size was bigger than the underlying array's size.", nameof(NewSize));
			}

			Count = NewSize;
		}

		public void Clear() {
			Dispose(true);
		}

		/// <summary>
		/// This method makes sure that .NET does not compile the dispose method away due to being too sneaky.
		/// This is a security addition anticipated against non-Microsoft .NET implementations.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoOptimization)]
		protected virtual void Dispose(bool DoActuallyDispose) {
			if (DoActuallyDispose) {
				if (!IsDisposed) {
					// Wipes the whole allocation, not just Count, so bytes hidden by Resize are
					// cleared too. Each byte is written 255 and then 0.
					for (int I = 0; I < AllocatedLength; I++) {
						Marshal.WriteByte(UnmanagedPointer, I, 255);
					}
					for(int I = 0; I < AllocatedLength; I++) {
						Marshal.WriteByte(UnmanagedPointer, I, 0);
					}
					Marshal.FreeHGlobal(UnmanagedPointer);
				}
			}
			// Set even on repeat calls, and the IsDisposed check above skips the wipe and free, so
			// the memory is freed once.
			IsDisposed = true;
			GC.SuppressFinalize(this);
		}

		public void Dispose() {
			Dispose(true);
		}

		/// <summary>
		/// A finalizer still wipes and frees memory the owner never disposed. SuppressFinalize
		/// above keeps it from running after an explicit Dispose.
		/// </summary>
		~SensitiveArray() {
			Dispose(true);
		}
	}
}
