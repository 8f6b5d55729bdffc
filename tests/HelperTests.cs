using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using BIMxLogin;
using Xunit;

public unsafe class HelperTests
{
	[Fact]
	public void ImageGoesToNativeBytesAndBack ()
	{
		Bitmap bitmap = new Bitmap (3, 2);
		// The far corner gets distinct channel values, so a lost row or column or a swapped
		// channel order fails the checks below.
		bitmap.SetPixel (2, 1, Color.FromArgb (255, 10, 200, 30));
		std.vector bytes = new std.vector ();
		ManagedCommon.ConvertToNativeImage (bitmap, &bytes);
		// Reading starts at the vector's first byte with its byte count, the pointer and length a
		// native caller would pass.
		Bitmap back = (Bitmap)ManagedCommon.ConvertFromNativeImage (Module1.VectorAt (&bytes, 0), (int)Module1.VectorSize (&bytes));
		Assert.Equal (new Size (3, 2), back.Size);
		Assert.Equal (Color.FromArgb (255, 10, 200, 30), back.GetPixel (2, 1));

		// Converting no image must leave the vector empty, even though it held bytes before.
		ManagedCommon.ConvertToNativeImage (null, &bytes);
		Assert.Equal (0UL, Module1.VectorSize (&bytes));
	}

	[Fact]
	public void NoImageFromNullPointerOrEmptySize ()
	{
		// A valid address with a length of zero, so this null result comes from the size alone and
		// not from the pointer.
		byte data = 0;
		Assert.Null (ManagedCommon.ConvertFromNativeImage (null, 10));
		Assert.Null (ManagedCommon.ConvertFromNativeImage (&data, 0));
	}

	[Fact]
	public void NativeUTF8StringIsRead ()
	{
		// ü and ß take two UTF-8 bytes and each CJK character takes three, so the reader must use
		// the stored byte size, not the character count.
		std.basic_string str = Host.NativeString ("Grüße, 東京");
		Assert.Equal ("Grüße, 東京", ManagedCommon.ConvertNativeUTF8ToString (&str));
		std.basic_string empty = new std.basic_string ();
		Assert.Equal ("", ManagedCommon.ConvertNativeUTF8ToString (&empty));
	}

	[Fact]
	public void ObjectPassesAsPointerAndBack ()
	{
		List<int> list = new List<int> ();
		ManagedCommon.NativeReference reference = ManagedCommon.ConvertObjectToVoidPtr (list);
		Assert.Same (list, ManagedCommon.ConvertVoidPtrToObject<List<int>> (reference.ptr));
		// Asking for the wrong type gives null rather than throwing.
		Assert.Null (ManagedCommon.ConvertVoidPtrToObject<string> (reference.ptr));
		// Dispose frees the handle and nulls ptr. (Mono crashes on a stale pointer to a freed handle.)
		reference.Dispose ();
		Assert.Null (ManagedCommon.ConvertVoidPtrToObject<List<int>> (reference.ptr));
	}

	[Fact]
	public void LocalizedStringById ()
	{
		// The two-argument call drops the mnemonic '&', and passing false keeps it; id 1 has no
		// entry and gives "".
		Assert.Equal ("Sign In", ManagedCommon.GetLocalizedString (null, 896));
		Assert.Equal ("&Sign In", ManagedCommon.GetLocalizedString (null, 896, false));
		Assert.Equal ("", ManagedCommon.GetLocalizedString (null, 1));
	}

	[Fact]
	public void NativeBufferAssignCopiesAndReleaseEmpties ()
	{
		std.NativeBuffer source = new std.NativeBuffer (), target = new std.NativeBuffer ();
		// The buffer is handled through a std.vector cast, since its bytes sit at its start.
		Module1.VectorResize ((std.vector*)&source, 2);
		*Module1.VectorAt ((std.vector*)&source, 1) = 7;
		std.NativeBuffer.Assign (&target, &source);
		*Module1.VectorAt ((std.vector*)&source, 1) = 8;
		Assert.Equal (2UL, Module1.VectorSize ((std.vector*)&target));
		Assert.Equal (7, *Module1.VectorAt ((std.vector*)&target, 1));
		std.NativeBuffer.Release (&target);
		Assert.Equal (0UL, Module1.VectorSize ((std.vector*)&target));
	}

	[Fact]
	public void ModuleLoadExceptionTextAndSerialization ()
	{
		CrtImplementationDetails.ModuleLoadExceptionHandlerException ex = new CrtImplementationDetails.ModuleLoadExceptionHandlerException ("load failed", new InvalidOperationException ("primary"), new ArgumentException ("nested"));
		string text = ex.ToString ();
		Assert.Contains ("CrtImplementationDetails.ModuleLoadExceptionHandlerException: load failed\n--- Start of primary exception ---\nSystem.InvalidOperationException: primary", text);
		Assert.Contains ("--- Start of nested exception ---\nSystem.ArgumentException: nested\n--- End of nested exception ---", text);

		MemoryStream stream = new MemoryStream ();
		new BinaryFormatter ().Serialize (stream, ex);
		stream.Position = 0;
		CrtImplementationDetails.ModuleLoadExceptionHandlerException back = (CrtImplementationDetails.ModuleLoadExceptionHandlerException)new BinaryFormatter ().Deserialize (stream);
		Assert.Equal ("nested", back.NestedException.Message);
		Assert.Equal ("primary", back.InnerException.Message);
	}

	[Fact]
	public void ModuleUninitializerRunsHandlersLastInFirstOut ()
	{
		List<string> order = new List<string> ();
		// The singleton is shared across the process and may already hold other handlers, so only
		// the last two entries are checked.
		CrtImplementationDetails.ModuleUninitializer uninitializer = CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer;
		uninitializer.AddHandler ((s, e) => order.Add ("first"));
		uninitializer.AddHandler ((s, e) => order.Add ("second"));
		// The unload handler is non-public, so reflection calls it directly instead of unloading
		// the domain.
		typeof (CrtImplementationDetails.ModuleUninitializer).GetMethod ("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance).Invoke (uninitializer, new object [] { null, EventArgs.Empty });
		Assert.Equal (new [] { "second", "first" }, order.GetRange (order.Count - 2, 2));
	}
}
