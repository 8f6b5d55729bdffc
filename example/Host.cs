// The host's part, as a native host does it: a parent window, the sign-in call, the result.
//   Host.exe SIGN_IN_URL RESPONSE_URL EMAIL
using System;
using System.Runtime.InteropServices;
using System.Text;

public static class Host
{
	// A native UTF-8 string, as the host's own code builds one.
	public unsafe static std.basic_string NativeString (string text)
	{
		byte [] bytes = Encoding.UTF8.GetBytes (text);
		std.basic_string str = new std.basic_string ();
		str.data = (byte*)Marshal.AllocHGlobal (bytes.Length + 1);
		str.size = (ulong)bytes.Length;
		Marshal.Copy (bytes, 0, (IntPtr)str.data, bytes.Length);
		return str;
	}

	[STAThread]
	unsafe static void Main (string [] args)
	{
		System.Windows.Forms.Form parent = new System.Windows.Forms.Form ();
		std.basic_string url = NativeString (args [0]), urlResponse = NativeString (args [1]), email = NativeString (args.Length > 2 ? args [2] : "");
		LoginHandler loginHandler = new LoginHandler ();
		using (BIMxLogin.ManagedCommon.NativeReference parentWindow = BIMxLogin.ManagedCommon.ConvertObjectToVoidPtr (parent)) {
			Console.WriteLine (LoginHandler.DoUnifiedLogin (&loginHandler, parentWindow.ptr, &url, &urlResponse, &email));
		}
	}
}
