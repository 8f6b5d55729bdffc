// Stand-in for the native layer of the mixed native/managed build: the C++ module's functions
// (Module1) that the managed code calls, and the std::string (std.basic_string) and
// std::vector<unsigned char> (std.vector) that it hands over. No native code can be had in this build,
// so this is plain C#; the bytes are kept in unmanaged memory (Marshal.AllocHGlobal) so that the
// addresses the helpers copy to and from stay valid. The three cache functions act on BrowserStore,
// the stand-in browser's store.
using System;
using System.Runtime.InteropServices;

namespace std
{
	/// <summary>
	/// A native UTF-8 string: size bytes at data, with no terminator counted.
	/// </summary>
	public unsafe struct basic_string
	{
		public byte* data;
		public ulong size;
	}

	/// <summary>
	/// A native byte vector: size bytes at data.
	/// </summary>
	public unsafe struct vector
	{
		public byte* data;
		public ulong size;
	}
}

unsafe static class Module1
{
	internal static bool StringIsEmpty (std.basic_string* str)
	{
		return str->size == 0;
	}
	internal static ulong StringSize (std.basic_string* str)
	{
		return str->size;
	}
	internal static byte* StringAt (std.basic_string* str, ulong index)
	{
		return str->data + index;
	}

	/// <summary>
	/// Resizes to size bytes, keeping the bytes that fit and zeroing the new ones.
	/// </summary>
	internal static void VectorResize (std.vector* vector, ulong size)
	{
		byte* data = (byte*)Marshal.AllocHGlobal ((IntPtr)(long)Math.Max (size, 1UL));
		ulong kept = Math.Min (vector->size, size);
		Buffer.MemoryCopy (vector->data, data, size, kept);
		for (ulong i = kept; i < size; i++)
			data [i] = 0;
		VectorClear (vector);
		vector->data = data;
		vector->size = size;
	}
	internal static ulong VectorSize (std.vector* vector)
	{
		return vector->size;
	}
	internal static byte* VectorAt (std.vector* vector, ulong index)
	{
		return vector->data + index;
	}
	internal static void VectorClear (std.vector* vector)
	{
		if (vector->data != null)
			Marshal.FreeHGlobal ((IntPtr)vector->data);
		vector->data = null;
		vector->size = 0;
	}

	// A NativeBuffer holds its bytes as a std.vector at its start.
	internal static void BufferAssign (std.NativeBuffer* target, std.NativeBuffer* source)
	{
		if (target == source)
			return;
		std.vector* from = (std.vector*)source;
		VectorClear ((std.vector*)target);
		VectorResize ((std.vector*)target, from->size);
		Buffer.MemoryCopy (from->data, ((std.vector*)target)->data, from->size, from->size);
	}
	internal static void BufferRelease (std.NativeBuffer* buffer)
	{
		VectorClear ((std.vector*)buffer);
	}

	// The stand-in browser keeps no cached pages, so there are no cache groups or cached URLs to drop.
	internal static void ClearCacheGroups ()
	{
	}
	internal static void ClearCacheURLs ()
	{
	}
	internal static void ClearSession ()
	{
		BrowserStore.Cookies = new System.Net.CookieContainer ();
	}
}
