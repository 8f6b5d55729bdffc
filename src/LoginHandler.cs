using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace UIInterface
{
	public enum AccountLoginResultCode
	{
		ALR_Succeeded,
		ALR_SucceededButNoGSProfile,
		ALR_Failed,
	};
}

namespace BIMxLogin
{
	public partial class ManagedCommon
	{
		private static System.Resources.ResourceManager strings = new System.Resources.ResourceManager ("BIMxLogin.Strings", typeof (ManagedCommon).Assembly);

		/// <summary>
		/// Returns the string idStr of the login handler's string table (src/Strings.restext), or ""
		/// when it has none. With removeMnemonics the '&amp;' that marks a menu or button mnemonic is
		/// dropped ("&amp;&amp;" stays as one '&amp;'), for text shown where no mnemonic is drawn, such
		/// as a window title.
		/// </summary>
		public unsafe static string GetLocalizedString (LoginHandler* loginHandler, int idStr, [MarshalAs (UnmanagedType.U1)] bool removeMnemonics)
		{
			string str = strings.GetString (idStr.ToString ()) ?? "";
			if (!removeMnemonics)
				return str;
			return str.Replace ("&&", "\0").Replace ("&", "").Replace ("\0", "&");
		}
	}

	public partial class BrowserWindow
	{
		public unsafe BrowserWindow (Modes mode, LoginHandler* loginHandler, int titleId)
		{
			InitializeComponent ();
			this.mode = mode;
			this.loginHandler = loginHandler;
			// A window that is closed before any result reports a failure.
			this.LoginResult = UIInterface.AccountLoginResultCode.ALR_Failed;
			this.Text = ManagedCommon.GetLocalizedString (loginHandler, titleId);
			indicatorImage = Image.FromStream (typeof (BrowserWindow).Assembly.GetManifestResourceStream ("BIMxLogin.Progress.gif"));
			// The spinner stands left of labelProgress, centred on it.
			indicatorPosition = new PointF (labelProgress.Left - indicatorImage.Width - 8, labelProgress.Top + (labelProgress.Height - indicatorImage.Height) / 2f);
		}

		/// <summary>
		/// The completed page reports the sign-in as a JSON object: {"success": true} for a success.
		/// Anything else, or a page that is not such an object, is a failure.
		/// </summary>
		private bool ParseLoginResult ()
		{
			try {
				Dictionary<string, object> report = new System.Web.Script.Serialization.JavaScriptSerializer ().Deserialize<Dictionary<string, object>> (browser.DocumentText);
				object success;
				return report.TryGetValue ("success", out success) && true.Equals (success);
			} catch (Exception) {
			}
			return false;
		}
	}
}

public unsafe partial struct LoginHandler
{
	/// <summary>
	/// The host's call: signs the user in through UnifiedLoginWindow and returns how it ended.
	/// parentWindow is the ptr of a NativeReference that wraps the host's Form, or null; then the
	/// dialog runs on a thread of its own.
	/// </summary>
	public static UIInterface.AccountLoginResultCode DoUnifiedLogin (LoginHandler* loginHandler, void* parentWindow, std.basic_string* url, std.basic_string* urlResponse, std.basic_string* email)
	{
		UIInterface.DoUnifiedLoginHandler handler = new UIInterface.DoUnifiedLoginHandler (loginHandler, url, urlResponse, email);
		if (parentWindow != null) {
			handler.ShowWindowWithParent (parentWindow);
		} else {
			handler.ShowWindow ();
		}
		return handler.wnd.LoginResult;
	}
}
