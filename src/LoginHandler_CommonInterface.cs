/*
 * Connects a native login handler to a managed, browser-based login dialog. ManagedCommon moves
 * images, UTF-8 strings and object handles across the native boundary. DoUnifiedLoginHandler
 * converts native strings into a login URL and builds a UnifiedLoginWindow, which clears cached
 * state and starts navigating in its constructor. BrowserWindow checks each page as it loads: when
 * the URL ends with one of two account-API paths, or equals the response URL set through
 * SetResponseUrl, it stores an AccountLoginResultCode and closes. ShowWindowHandlerBase shows the
 * form modally, either on a new STA thread or on the parent form's thread, and the remaining types
 * are fixed-size layouts plus module-load exception and unload helpers.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices; 
using System.Drawing; 
using System.IO; 

namespace BIMxLogin
{
	public partial class ManagedCommon
	{
		/// <summary>
		/// Copies size bytes out of native memory into a managed array, then decodes them, so the
		/// native buffer is not referenced after the copy. A null pointer or a size of zero or less
		/// returns null without reading anything.
		/// </summary>
		public unsafe static System.Drawing.Image ConvertFromNativeImage (void* data, int size)
		{
			if (data == null)
				return null;
			if (size <= 0)
				return null;
			byte [] imgArr = new byte [size];
			IntPtr dataPtr = new IntPtr (data);
			Marshal.Copy (dataPtr, imgArr, 0, size);

			// The stream is left open because a GDI+ Image built from a stream may read from it
			// for as long as the image lives.
			MemoryStream stream = new MemoryStream (imgArr);
			// Undecodable bytes make FromStream throw, and nothing here catches it, so the
			// exception reaches the caller.
			return Image.FromStream (stream, true, true);
		}

		/// <summary>
		/// Clears the target vector first, so every early exit and every failure leaves it empty
		/// rather than holding stale or partial bytes. A null image produces an empty vector.
		/// </summary>
		public unsafe static void ConvertToNativeImage (System.Drawing.Image img, std.vector* data)
		{
			Module1.VectorClear (data);
			if (img != null) {
				try {
					MemoryStream dataStream = new MemoryStream ();
					// Encodes a Bitmap copy of img, not img itself, as PNG. The copy is disposed
					// right after Save, and only the bytes in dataStream are kept.
					using (Bitmap bitmap = new Bitmap (img))
						bitmap.Save (dataStream, System.Drawing.Imaging.ImageFormat.Png);
					byte [] imgArr = dataStream.ToArray ();
					int size = imgArr.Length;
					if (size <= 0) {
						Module1.VectorClear (data);
						return; 
					}
					// Sizes the vector to the PNG length, then copies VectorSize bytes to the
					// address of element 0, which relies on the storage being contiguous. For
					// example, a 1,024-byte PNG is resized to 1,024 and copied in one call.
					Module1.VectorResize (data, (ulong)size);
					IntPtr dataPtr = new IntPtr (Module1.VectorAt (data, 0));
					Marshal.Copy (imgArr, 0, dataPtr, (int)Module1.VectorSize (data));
				} catch (Exception) {
					// Any exception, from encoding through the copy, leaves the native side with
					// an empty vector.
					Module1.VectorClear (data);
				}
			}
		}

		/// <summary>
		/// Forwards to the three-argument overload with true as its last argument.
		/// </summary>
		public unsafe static string GetLocalizedString (LoginHandler* loginHandler, int idStr)
		{
			return GetLocalizedString (loginHandler, idStr, true);
		}

		/// <summary>
		/// Wraps a GCHandle so native code can hold an opaque pointer to a managed object and pass
		/// it back to ConvertVoidPtrToObject. The handle keeps the object reachable until Dispose,
		/// which frees it and sets ptr to null. After that, any copy of the old pointer value must
		/// no longer be used.
		/// </summary>
		public class NativeReference : IDisposable
		{
			public unsafe void* ptr;
			public GCHandle handle;
			public unsafe NativeReference (object obj)
			{
				ptr = null;
				// If Alloc throws, ptr stays null and handle stays unallocated, so a later Clear
				// does nothing.
				try {
					handle = GCHandle.Alloc (obj);
					ptr = GCHandle.ToIntPtr (handle).ToPointer ();
				} catch (Exception) {
				}
			}
			private unsafe void Clear ()
			{
				// The lock keeps two concurrent Clear calls from freeing the same handle twice.
				// The IsAllocated check makes repeated Dispose calls harmless.
				lock (this) {
					try {
						if (handle.IsAllocated)
							handle.Free ();
						ptr = null;
					} catch (Exception) {
					}
				}
			}
			/// <summary>
			/// Both branches run Clear, so the handle is released the same way whether disposing is
			/// true or false.
			/// </summary>
			[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
			protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
			{
				if (disposing) {
					Clear ();
				} else {
					Clear ();
				}
			}
			public void Dispose ()
			{
				Dispose (true);
				GC.SuppressFinalize (this);
			}
		}
		/// <summary>
		/// The caller owns the returned NativeReference and must dispose it. Its ptr is null if
		/// allocation failed. When T is a value type, obj is boxed, so the handle refers to a boxed
		/// copy and not to the caller's variable.
		/// </summary>
		public static NativeReference ConvertObjectToVoidPtr<T> (T obj)
		{
			return new NativeReference (obj);
		}

		/// <summary>
		/// Reverses ConvertObjectToVoidPtr by rebuilding the GCHandle from the pointer and casting
		/// its Target. A zero pointer (FromIntPtr throws), a freed handle, or a Target of another
		/// type all fall into the catch and return default(T), which is null for reference types.
		/// </summary>
		public unsafe static T ConvertVoidPtrToObject<T> (void* ptr)
		{
			try {
				IntPtr intPtr = new IntPtr (ptr);
				GCHandle handle = GCHandle.FromIntPtr (intPtr);
				return (T)handle.Target;
			} catch (Exception) {
			}
			return default(T); 
		}
		/// <summary>
		/// An empty native string returns "" at once. Otherwise StringSize bytes are copied from
		/// element 0 and decoded as UTF-8; for example, the bytes C3 A9 give "é". The default
		/// UTF8Encoding replaces invalid bytes with U+FFFD instead of throwing, and any other
		/// failure also returns "".
		/// </summary>
		public unsafe static string ConvertNativeUTF8ToString (std.basic_string* str)
		{
			try {
				if (Module1.StringIsEmpty (str))
					return "";
				UTF8Encoding enc = new UTF8Encoding ();
				int size = (int)Module1.StringSize (str);
				byte [] bytes = new byte [size];
				IntPtr intPtr = new IntPtr (Module1.StringAt (str, 0));
				Marshal.Copy (intPtr, bytes, 0, size);
				return enc.GetString (bytes);
			} catch (Exception) {
			}
			return "";
		}

		/// <summary>
		/// Process.Start hands the string to the shell, so a URL opens in its default handler.
		/// Every failure, including a null or empty string, is swallowed.
		/// </summary>
		public static void StartURL (string url)
		{
			try {
				System.Diagnostics.Process.Start (url);
			} catch (Exception) {
			}
		}
		/// <summary>
		/// The string is decoded first. A failed decode gives "", and the exception Process.Start
		/// then raises is swallowed like any other.
		/// </summary>
		public unsafe static void StartURL (std.basic_string* url)
		{
			try {
				System.Diagnostics.Process.Start (ManagedCommon.ConvertNativeUTF8ToString (url));
			} catch (Exception) {
			}
		}
	}

	public partial class BrowserWindow : System.Windows.Forms.Form
	{
		/// <summary>
		/// Unified is the only mode.
		/// </summary>
		public enum Modes
		{
			Unified = 0,
		};

		/// <summary>
		/// Set through SetResponseUrl. A completed page whose full URL equals this value, ignoring
		/// case, ends the login.
		/// </summary>
		private string unifiedEndUrl;

		private Modes mode;
		public Modes Mode {
			get {
				return mode;
			}
			set {
				mode = value;
			}
		}
		// State variables //
		private bool loginInProgress;
		/// <summary>
		/// Set only by ShowLoginProgress in this class. It gates the spinner drawing in OnPaint and
		/// the repaints requested by OnFrameChanged. The U1 marshalling passes the bool as a single
		/// byte.
		/// </summary>
		public bool IsLoginInProgress {
			[return: MarshalAs (UnmanagedType.U1)]
			get {
				return loginInProgress;
			}
			[param: MarshalAs (UnmanagedType.U1)]
			set {
				loginInProgress = value;
			}
		}
		/// <summary>
		/// Written only by LoginSucceeded and LoginFailed, each time just before Close. If the
		/// window closes by any other route, it keeps whatever value it already had.
		/// </summary>
		private UIInterface.AccountLoginResultCode loginResult;
		public UIInterface.AccountLoginResultCode LoginResult {
			get {
				return loginResult;
			}
			set {
				loginResult = value;
			}
		}

		public string UnifiedEndUrl {
			get {
				return unifiedEndUrl;
			}
			set {
				unifiedEndUrl = value;
			}
		}
		/// <summary>
		/// Logs the URL to debug output, then stores it as the URL DocumentCompleted compares
		/// against.
		/// </summary>
		public void SetResponseUrl (string url)
		{
			System.Diagnostics.Debug.WriteLine (String.Format ("******* LoginWindow.SetResponseUrl () url: '{0}' *******", url));
			try {
				this.UnifiedEndUrl = url;
			} catch (Exception) {
			}
		}

		/// <summary>
		/// The finally makes base.Dispose(true) run even if disposing the designer components
		/// throws.
		/// </summary>
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected override void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
		{
			if (disposing) {
				try {
					if (components != null) {
						components.Dispose ();
					}
				} finally {
					base.Dispose (true);
				}
			} else {
				base.Dispose (false);
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent ()
		{
			this.browser = new System.Windows.Forms.WebBrowser ();
			this.labelProgress = new System.Windows.Forms.Label ();
			this.SuspendLayout ();
			// browser
			this.browser.AllowWebBrowserDrop = false;
			this.browser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.browser.IsWebBrowserContextMenuEnabled = false;
			this.browser.Location = new System.Drawing.Point (0, 0);
			this.browser.MinimumSize = new System.Drawing.Size (20, 20);
			this.browser.Name = "browser";
			this.browser.ScriptErrorsSuppressed = true;
			this.browser.ScrollBarsEnabled = false;
			this.browser.Size = new System.Drawing.Size (1084, 765);
			this.browser.TabIndex = 0;
			// Two handlers are wired here: Navigating only shows the spinner, and
			// DocumentCompleted decides the login result.
			this.browser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler (this.browser_DocumentCompleted);
			this.browser.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler (this.browser_Navigating);
			// labelProgress
			this.labelProgress.Location = new System.Drawing.Point (83, 31);
			this.labelProgress.Name = "labelProgress";
			this.labelProgress.Size = new System.Drawing.Size (185, 26);
			this.labelProgress.TabIndex = 2;
			this.labelProgress.Text = "Login in progress...";
			this.labelProgress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// BrowserWindow
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size (1084, 765);
			// labelProgress is added before browser, so it sits above the browser in z-order.
			// BrowserWindow_Load hides it until ShowLoginProgress shows it.
			this.Controls.Add (this.labelProgress);
			this.Controls.Add (this.browser);
			this.Name = "BrowserWindow";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Load += new System.EventHandler (this.BrowserWindow_Load);
			this.Text = "BrowserWindow";
			this.ResumeLayout (false);
		}
		#endregion

		private System.Windows.Forms.WebBrowser browser;
		private System.Windows.Forms.Label labelProgress;

		// State variables //
		private Image indicatorImage;
		/// <summary>
		/// OnPaint unboxes indicatorPosition as a PointF, so it must hold a boxed PointF; otherwise
		/// the cast throws inside OnPaint's catch and nothing is drawn. indicatorImage is both
		/// animated and drawn.
		/// </summary>
		private ValueType indicatorPosition;

		/// <summary>
		/// Disposed in Dispose(true) when it is not null.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private unsafe LoginHandler* loginHandler;

		/// <summary>
		/// UnifiedLoginWindow calls this before its first Navigate, so these three Module1 calls
		/// finish before the login page is requested.
		/// </summary>
		protected void ClearCache ()
		{
			Module1.ClearCacheGroups ();
			Module1.ClearCacheURLs ();
			Module1.ClearSession ();
		}
		/// <summary>
		/// Any exception from browser.Navigate is swallowed, so the window still opens with the
		/// browser wherever it was.
		/// </summary>
		protected void Navigate (string url)
		{
			System.Diagnostics.Debug.WriteLine (String.Format ("******* LoginWindow.Navigate () url: '{0}' *******", url));
			try {
				browser.Navigate (url);
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Sets the progress flag, swaps the browser for the label, and starts the animation whose
		/// frame callback repaints the form. It then shrinks the window around its own centre.
		/// </summary>
		private void ShowLoginProgress ()
		{
			IsLoginInProgress = true;
			browser.Visible = false;
			labelProgress.Enabled = true;
			labelProgress.Visible = true;
			System.Drawing.ImageAnimator.Animate (indicatorImage, new EventHandler (this.OnFrameChanged));

			// Adds the window frame size (Bounds minus ClientSize) to a 250x85 client area.
			// Example: Bounds 1100x804 with ClientSize 1084x765 gives 266x124, placed at X+417 and
			// Y+340, so the centre stays at X+550 and Y+402.
			int width = this.Bounds.Width - ClientSize.Width + 250;		// for the progress spinner with margins 
			int height = this.Bounds.Height - ClientSize.Height + 85;
			int x = this.Bounds.X + (this.Bounds.Width - width) / 2;
			int y = this.Bounds.Y + (this.Bounds.Height - height) / 2;
			this.Location = new System.Drawing.Point (x, y);
			this.Size = new System.Drawing.Size (width, height);
		}
		/// <summary>
		/// Close ends the modal ShowDialog, so whoever showed the window sees LoginResult already
		/// set.
		/// </summary>
		private void LoginSucceeded ()
		{
			LoginResult = UIInterface.AccountLoginResultCode.ALR_Succeeded;
			this.Close ();
		}
		/// <summary>
		/// true is passed only for the rejected-federation path and maps to
		/// ALR_SucceededButNoGSProfile. false maps to ALR_Failed.
		/// </summary>
		private void LoginFailed ([MarshalAs (UnmanagedType.U1)] bool succeededButNoGSProfile)
		{
			if (succeededButNoGSProfile) {
				LoginResult = UIInterface.AccountLoginResultCode.ALR_SucceededButNoGSProfile;
			} else {
				LoginResult = UIInterface.AccountLoginResultCode.ALR_Failed;
			}
			this.Close ();
		}

		/// <summary>
		/// Called whenever the animated image changes frame. Invalidate triggers OnPaint, which
		/// draws the next frame; frame changes are ignored when no login is in progress.
		/// </summary>
		private void OnFrameChanged (object sender, System.EventArgs e)
		{
			if (this.IsLoginInProgress)
				this.Invalidate ();
		}
		/// <summary>
		/// Compares the lower-cased AbsoluteUri with EndsWith. AbsoluteUri includes any query, so a
		/// URL ending in "postloginfederatedfromapp?x=1" does not match. The navigation itself is
		/// not cancelled; only the spinner is shown.
		/// </summary>
		private void browser_Navigating (object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs eventArgs)
		{
			const string urlTag1 = "/api/account/postloginfederatedfromapp";
			const string urlTag2 = "/api/account/postrejectedfederatedfromapp";
			string responseUrl = eventArgs.Url.AbsoluteUri;
			System.Diagnostics.Debug.WriteLine (String.Format ("******* LoginWindow.OnBrowserNavigating () url: '{0}' *******", responseUrl));
			if (responseUrl.ToLower ().EndsWith (urlTag1) || responseUrl.ToLower ().EndsWith (urlTag2)) {
				ShowLoginProgress ();	// make the progress spinner visible
			}
		}
		/// <summary>
		/// The checks run in order: the login path goes to ParseLoginResult, the rejected path
		/// fails with true, and an exact case-insensitive match with UnifiedEndUrl goes to
		/// ParseLoginResult. Every other page is ignored, so the user can keep browsing.
		/// </summary>
		private void browser_DocumentCompleted (object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs eventArgs)
		{
			const string urlTag1 = "/api/account/postloginfederatedfromapp";
			const string urlTag2 = "/api/account/postrejectedfederatedfromapp";
			string responseUrl = eventArgs.Url.AbsoluteUri;
			System.Diagnostics.Debug.WriteLine (String.Format ("******* LoginWindow.OnBrowserLoadCompleted url: '{0}' *******", responseUrl));
			if (responseUrl.ToLower ().EndsWith (urlTag1)) {
				if (ParseLoginResult ()) {
					LoginSucceeded ();
				} else {
					LoginFailed (false);
				}
			} else if (responseUrl.ToLower ().EndsWith (urlTag2)) {
				LoginFailed (true);
			} else if (responseUrl.ToLower ().Equals (this.UnifiedEndUrl.ToLower ())) {
				if (ParseLoginResult ()) {
					LoginSucceeded ();
				} else {
					LoginFailed (false);
				}
			}
		}

		/// <summary>
		/// Runs before the form is first shown, restoring the full browser view and hiding the
		/// progress label.
		/// </summary>
		private void BrowserWindow_Load (object sender, EventArgs e)
		{
			browser.Visible = true;
			labelProgress.Enabled = false;
			labelProgress.Visible = false;
		}
		/// <summary>
		/// Draws only while a login is in progress. UpdateFrames advances every animated image
		/// before drawing. Exceptions, such as an indicatorPosition that does not unbox to PointF,
		/// are swallowed so painting never throws.
		/// </summary>
		protected override void OnPaint (System.Windows.Forms.PaintEventArgs e)
		{
			if (IsLoginInProgress) {
				try {
					ImageAnimator.UpdateFrames (); 		// Get the next frame ready for rendering.
					e.Graphics.DrawImage (indicatorImage, (PointF)indicatorPosition);
				} catch (Exception) {
				}
			}
		}
	}

	public class UnifiedLoginWindow : BrowserWindow
	{
		/// <summary>
		/// Passes Modes.Unified, the handler and 896 to the base constructor, then clears cached
		/// state and navigates. succeeded becomes true only after both steps, so if either throws,
		/// the finally disposes the half-built form before the exception leaves the constructor.
		/// </summary>
		public unsafe UnifiedLoginWindow (LoginHandler* login, string url) : base (BrowserWindow.Modes.Unified, login, 896)
		{
			bool succeeded = false;
			try {
				ClearCache ();
				Navigate (url);
				succeeded = true;
			} finally {
				if (!succeeded) {
					Dispose (true);
				}
			}
		}
	}
}

namespace UIInterface
{
	/// <summary>
	/// Holds a form creator and its optional parent, so the form can be built and shown on
	/// whichever thread runs ShowForm. The dialog result stays in formResult for the thread that
	/// waits on it.
	/// </summary>
	public class FormThreadObject
	{
		public delegate System.Windows.Forms.Form CreateForm ();
		public delegate System.Windows.Forms.Form CreateFormWithParent (System.Windows.Forms.Form parentForm);

		private CreateForm formCreator;	// If this callback is set, then formCreatorWithParent and parentForm must be null
		private CreateFormWithParent formCreatorWithParent;	// If this callback is set, then formCreator must be null
		private System.Windows.Forms.Form parentForm;
		/// <summary>
		/// Stays None until ShowForm stores the ShowDialog result. ShowWindow reads it only after
		/// Join.
		/// </summary>
		private System.Windows.Forms.DialogResult result;
		public System.Windows.Forms.DialogResult formResult {
			get {
				return result;
			}
			set {
				result = value;
			}
		}
		/// <summary>
		/// Each constructor sets exactly one creator; ShowForm uses that choice to decide which one
		/// to call.
		/// </summary>
		public FormThreadObject (CreateFormWithParent formCreatorWithParent, System.Windows.Forms.Form parentForm)
		{
			this.formCreator = null;
			this.formCreatorWithParent = formCreatorWithParent;
			this.parentForm = parentForm;
			this.formResult = System.Windows.Forms.DialogResult.None;
		}
		public FormThreadObject (CreateForm formCreator)
		{
			this.formCreator = formCreator;
			this.formCreatorWithParent = null;
			this.parentForm = null;
			this.formResult = System.Windows.Forms.DialogResult.None;
		}
		/// <summary>
		/// The procedure a form thread runs: builds the form with the creator it holds and shows it
		/// modally, keeping the DialogResult in formResult.
		/// </summary>
		public void ShowForm ()
		{
			// formCreator takes priority when set; otherwise formCreatorWithParent is called with
			// parentForm. Building the form here means its window handles belong to the thread
			// that runs its message loop.
			System.Windows.Forms.Form form = (formCreator != null) ? formCreator () : formCreatorWithParent (parentForm);
			this.formResult = form.ShowDialog ();
		}
	};

	/// <summary>
	/// Subclasses override Creator or CreatorWithParent to build the form, and the base versions
	/// return null. The private handlers and delegates are the targets passed to Control.Invoke, so
	/// those calls run on the form's own thread.
	/// </summary>
	abstract class ShowWindowHandlerBase
	{
		private System.Windows.Forms.DialogResult ShowDialogHandler (System.Windows.Forms.Form form, System.Windows.Forms.Form parentForm)
		{
			return form.ShowDialog (parentForm);
		}
		private delegate System.Windows.Forms.DialogResult ShowDialogDelegate (System.Windows.Forms.Form form, System.Windows.Forms.Form parentForm);

		private delegate void SetEnabledDelegate (System.Windows.Forms.Form form, [MarshalAs (UnmanagedType.U1)] bool enable);
		private void SetEnabledHandler (System.Windows.Forms.Form form, [MarshalAs (UnmanagedType.U1)] bool enable)
		{
			form.Enabled = enable;
		}

		public virtual System.Windows.Forms.Form Creator ()
		{
			return null;
		}
		public virtual System.Windows.Forms.Form CreatorWithParent (System.Windows.Forms.Form parentForm)
		{
			return null;
		}
		/// <summary>
		/// Without a parent window: the dialog runs on a new STA thread, and this waits for it.
		/// </summary>
		public System.Windows.Forms.DialogResult ShowWindow ()
		{
			FormThreadObject formThread = new FormThreadObject (this.Creator);
			System.Threading.Thread thread = new System.Threading.Thread (formThread.ShowForm);
			// WinForms dialogs, and the ActiveX WebBrowser in particular, need a single-threaded
			// apartment; the apartment must be set before Start.
			thread.SetApartmentState (System.Threading.ApartmentState.STA);
			thread.Start ();
			// Join blocks the caller until the dialog closes, so formResult is read only after
			// ShowForm has written it.
			thread.Join ();
			return formThread.formResult;
		}
		/// <summary>
		/// The parent form is recovered from a GCHandle pointer, as made by ConvertObjectToVoidPtr.
		/// If the parent's handle belongs to another thread, ShowDialog is sent there through
		/// Invoke, and this call blocks until the dialog returns; the boxed DialogResult is then
		/// unboxed.
		/// </summary>
		public unsafe System.Windows.Forms.DialogResult ShowWindowWithParent (void* parentWindow)
		{
			System.Windows.Forms.Form parentForm = BIMxLogin.ManagedCommon.ConvertVoidPtrToObject<System.Windows.Forms.Form> (parentWindow);

			System.Windows.Forms.Form form = this.Creator ();

			System.Windows.Forms.DialogResult result;
			if (parentForm.InvokeRequired) {
				ShowDialogDelegate dlg = new ShowDialogDelegate (ShowDialogHandler);
				result = (System.Windows.Forms.DialogResult)parentForm.Invoke (dlg, new object[] { form, parentForm });
			} else {
				result = form.ShowDialog (parentForm);
			}
			return result;
		}

		/// <summary>
		/// Applies Enabled on the form's own thread, going through Invoke when called from
		/// elsewhere. Every exception is swallowed, including the one a null form raises.
		/// </summary>
		public void SetEnabled (System.Windows.Forms.Form form, [MarshalAs (UnmanagedType.U1)] bool enable)
		{
			try {
				if (form.InvokeRequired) {
					SetEnabledDelegate dlg = new SetEnabledDelegate (SetEnabledHandler);
					form.Invoke (dlg, new object[] { form, enable });
				} else {
					form.Enabled = enable;
				}
			} catch (Exception) {
			}
		}
	}
	/// <summary>
	/// Converts the three native strings once, in the constructor, so later Creator calls never
	/// read native memory.
	/// </summary>
	class DoUnifiedLoginHandler : ShowWindowHandlerBase
	{
		/// <summary>
		/// Holds the most recently created window; each Creator or CreatorWithParent call replaces
		/// it.
		/// </summary>
		public BIMxLogin.UnifiedLoginWindow wnd;

		public unsafe DoUnifiedLoginHandler (LoginHandler* loginHandler, std.basic_string* url, std.basic_string* urlResponse, std.basic_string* email)
		{
			this.loginHandler = loginHandler;
			this.urlManaged = BIMxLogin.ManagedCommon.ConvertNativeUTF8ToString (url);
			this.urlResponse = BIMxLogin.ManagedCommon.ConvertNativeUTF8ToString (urlResponse);
			this.emailManaged = BIMxLogin.ManagedCommon.ConvertNativeUTF8ToString (email);
		}

		public override unsafe System.Windows.Forms.Form Creator ()
		{
			this.wnd = new BIMxLogin.UnifiedLoginWindow (this.loginHandler, this.GetFinalURL ());
			this.wnd.SetResponseUrl (urlResponse);
			return this.wnd;
		}
		/// <summary>
		/// Also disables parentForm, so it cannot take input while the login dialog is open.
		/// EnableParent is the matching call that turns it back on.
		/// </summary>
		public override unsafe System.Windows.Forms.Form CreatorWithParent (System.Windows.Forms.Form parentForm)
		{
			this.wnd = new BIMxLogin.UnifiedLoginWindow (this.loginHandler, this.GetFinalURL ());
			this.wnd.SetResponseUrl (urlResponse);

			this.SetEnabled (parentForm, false);
			return this.wnd;
		}
		public void EnableParent (System.Windows.Forms.Form parentForm)
		{
			this.SetEnabled (parentForm, true);
		}


		private string urlManaged;
		private string urlResponse;
		private string emailManaged;

		private unsafe LoginHandler* loginHandler;

		// Returns the login URL, with the user's email address appended when one is known. //
		public string GetFinalURL ()
		{
			if (String.IsNullOrEmpty (emailManaged))
				return this.urlManaged;
			// UrlEncode turns '@' into %40, '+' into %2b and a space into '+'.
			string e = System.Web.HttpUtility.UrlEncode (emailManaged);
			// '&' is appended unconditionally, so the parameter joins correctly only when
			// urlManaged already has a query. For example, "/login?x=1" becomes
			// "/login?x=1&EmailAddress=...".
			return (this.urlManaged + "&EmailAddress=" + e);
		}

	}
}


namespace std
{
	/// <summary>
	/// A 40-byte opaque block handled only through pointers. Assign and Release forward to Module1
	/// and do nothing managed themselves.
	/// </summary>
	[StructLayout (LayoutKind.Sequential, Size = 40)]
	[Microsoft.VisualC.MiscellaneousBits (64)]
	[System.Runtime.CompilerServices.NativeCppClass]
	[Microsoft.VisualC.DebugInfoInPDB]
	unsafe struct NativeBuffer
	{
		private long alignment;

		[System.Runtime.CompilerServices.SpecialName]
		public static void Assign (NativeBuffer* target, NativeBuffer* source)
		{
			Module1.BufferAssign (target, source);
		}

		[System.Runtime.CompilerServices.SpecialName]
		public static void Release (NativeBuffer* buffer)
		{
			Module1.BufferRelease (buffer);
		}
	}
}


namespace CrtImplementationDetails
{
	[Serializable]
	unsafe class ModuleLoadException : Exception
	{
		/// <summary>
		/// Text that describes a second failure raised while handling a module-load failure.
		/// </summary>
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

		protected ModuleLoadException (System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base (info, context)
		{
		}
		public ModuleLoadException (string message, Exception innerException) : base (message, innerException)
		{
		}

		public ModuleLoadException (string message) : base (message)
		{
		}
	}
}

namespace CrtImplementationDetails
{
	[Serializable]
	class ModuleLoadExceptionHandlerException : ModuleLoadException
	{

		/// <summary>
		/// The four slots are type, message, primary exception and nested exception, in that order.
		/// </summary>
		private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
		private Exception nestedException;

		public Exception NestedException {
			get {
				return nestedException;
			}
			set {
				nestedException = value;
			}
		}

		/// <summary>
		/// Reads the same "NestedException" key that GetObjectData writes, so the nested exception
		/// survives serialization.
		/// </summary>
		protected ModuleLoadExceptionHandlerException (System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base (info, context)
		{
			NestedException = (Exception)info.GetValue ("NestedException", typeof (Exception));
		}

		public ModuleLoadExceptionHandlerException (string message, Exception innerException, Exception nestedException) : base (message, innerException)
		{
			NestedException = nestedException;
		}
		/// <summary>
		/// Null inner and nested exceptions, and a null Message, each become empty text. The
		/// primary and nested sections therefore always appear, possibly empty, between their start
		/// and end markers.
		/// </summary>
		public override string ToString ()
		{
			string innerText;
			if (InnerException != null) {
				innerText = InnerException.ToString ();
			} else {
				innerText = string.Empty;
			}
			string nestedText;
			if (NestedException != null) {
				nestedText = NestedException.ToString ();
			} else {
				nestedText = string.Empty;
			}
			object[] args = new object[4];
			args[0] = GetType ();
			string message;
			if (Message != null) {
				message = Message;
			} else {
				message = string.Empty;
			}
			args[1] = message;
			args[2] = ((innerText == null) ? "" : innerText);
			args[3] = ((nestedText == null) ? "" : nestedText);
			return string.Format (formatString, args);
		}

		[System.Security.SecurityCritical]
		public override void GetObjectData (System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData (info, context);
			// Stores the nested exception under the key the serialization constructor reads back.
			info.AddValue ("NestedException", NestedException, typeof (Exception));
		}
	}
}

namespace CrtImplementationDetails
{
	class ModuleUninitializer : System.Collections.Stack
	{
		[System.Security.SecuritySafeCritical]
		internal void AddHandler (EventHandler handler)
		{
			bool lockTaken = false;
			// Marks a constrained execution region, so the finally that releases the lock is
			// prepared ahead of time.
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions ();
			try {
				System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions ();
				System.Threading.Monitor.Enter (@lock, ref lockTaken);
				// Compiles the handler now, so it can run during unload without needing the JIT.
				System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate (handler);
				Push (handler);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit (@lock);
				}
			}
		}

		/// <summary>
		/// Guards the stack in both AddHandler and SingletonDomainUnload.
		/// </summary>
		private static object @lock;
		internal static ModuleUninitializer _ModuleUninitializer;

		[System.Security.SecurityCritical]
		static ModuleUninitializer ()
		{
			@lock = new object ();
			// The static constructor creates the lock before the instance, whose constructor
			// subscribes to the unload events.
			_ModuleUninitializer = new ModuleUninitializer ();
		}

		[System.Security.SecuritySafeCritical]
		private ModuleUninitializer ()
		{
			EventHandler eventHandler = SingletonDomainUnload;
			System.AppDomain.CurrentDomain.DomainUnload += eventHandler;
			System.AppDomain.CurrentDomain.ProcessExit += eventHandler;
		}

		[System.Runtime.ConstrainedExecution.PrePrepareMethod]
		[System.Security.SecurityCritical]
		private void SingletonDomainUnload (object source, EventArgs arguments)
		{
			bool lockTaken = false;
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions ();
			try {
				System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions ();
				System.Threading.Monitor.Enter (@lock, ref lockTaken);
				System.Collections.IEnumerator enumerator = this.GetEnumerator ();
				try {
					while (enumerator.MoveNext ()) {
						((EventHandler)enumerator.Current) (source, arguments);
					}
				} finally {
					// Disposes the enumerator only if it implements IDisposable; the finally
					// ensures this runs even when a handler throws.
					IDisposable disposable = (enumerator as IDisposable);
					if (disposable != null) {
						disposable.Dispose ();
					}
				}
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit (@lock);
				}
			}
		}
	}
}



/// <summary>
/// Opaque fixed-size layout: only the 36 bytes in StructLayout matter. The single field sets the
/// alignment, and the rest is space reached only through pointers.
/// </summary>
[StructLayout (LayoutKind.Sequential, Size = 36)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[System.Runtime.CompilerServices.UnsafeValueType]
[Microsoft.VisualC.MiscellaneousBits (65)]
unsafe struct NativeLongBlock36
{
	private long alignment;
}



/// <summary>
/// Like the other opaque blocks, 20 bytes with int alignment and no readable fields.
/// </summary>
[StructLayout (LayoutKind.Sequential, Size = 20)]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
[System.Runtime.CompilerServices.NativeCppClass]
unsafe struct NativeIntBlock20
{
	private int alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 20)]
[Microsoft.VisualC.MiscellaneousBits (65)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
unsafe struct NativeFlagsBlock20
{
	private int alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 12)]
[Microsoft.VisualC.MiscellaneousBits (65)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
unsafe struct NativeIntBlock12
{
	private int alignment;
}


/// <summary>
/// Four-byte opaque struct that only carries a handle-sized value.
/// </summary>
[StructLayout (LayoutKind.Sequential, Size = 4)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.MiscellaneousBits (65)]
[Microsoft.VisualC.DebugInfoInPDB]
unsafe struct HINSTANCE__
{
	private int alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 4)]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
[System.Runtime.CompilerServices.NativeCppClass]
unsafe struct HRSRC__
{
	private int alignment;
}



/// <summary>
/// Eight-byte opaque struct, used only through pointers.
/// </summary>
[StructLayout (LayoutKind.Sequential, Size = 8)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
unsafe struct ICLRRuntimeHost
{
	private long alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 8)]
[Microsoft.VisualC.MiscellaneousBits (65)]
[Microsoft.VisualC.DebugInfoInPDB]
[System.Runtime.CompilerServices.NativeCppClass]
unsafe struct ICorRuntimeHost
{
	private long alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 8)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
unsafe struct IUnknown
{
	private long alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 16)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (64)]
public unsafe partial struct LoginHandler
{
	/// <summary>
	/// A 16-byte opaque block. Code here handles LoginHandler only as a pointer, passed through
	/// BrowserWindow, UnifiedLoginWindow and DoUnifiedLoginHandler.
	/// </summary>
	private long alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 16)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.MiscellaneousBits (65)]
[Microsoft.VisualC.DebugInfoInPDB]
unsafe struct _EXCEPTION_POINTERS
{
	private long alignment;
}

/// <summary>
/// Sixteen bytes with int alignment and no managed fields.
/// </summary>
[StructLayout (LayoutKind.Sequential, Size = 16)]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
unsafe struct _GUID
{
	private int alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 16)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
unsafe struct __s_GUID
{
	private int alignment;
}

/// <summary>
/// 36-byte opaque layout with int alignment.
/// </summary>
[StructLayout (LayoutKind.Sequential, Size = 36)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
[Microsoft.VisualC.MiscellaneousBits (65)]
[Microsoft.VisualC.DebugInfoInPDB]
unsafe struct _s__RTTIBaseClassDescriptor2
{
	private int alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 20)]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
[System.Runtime.CompilerServices.NativeCppClass]
unsafe struct _s__RTTIClassHierarchyDescriptor
{
	private int alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 36)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
unsafe struct _s__RTTICompleteObjectLocator2
{
	private int alignment;
}

/// <summary>
/// 28-byte opaque layout with int alignment.
/// </summary>
[StructLayout (LayoutKind.Sequential, Size = 28)]
[Microsoft.VisualC.MiscellaneousBits (65)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
unsafe struct _s__ThrowInfo
{
	private int alignment;
}

[StructLayout (LayoutKind.Sequential, Size = 8)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
[Microsoft.VisualC.MiscellaneousBits (65)]
unsafe struct NativePointerBlock8
{
	private long alignment;
}
namespace CrtImplementationDetails
{
	/// <summary>
	/// Eight-byte opaque struct with long alignment.
	/// </summary>
	[StructLayout (LayoutKind.Sequential, Size = 8)]
	[Microsoft.VisualC.DebugInfoInPDB]
	[Microsoft.VisualC.MiscellaneousBits (64)]
	[System.Runtime.CompilerServices.NativeCppClass]
	unsafe struct LanguageSupport
	{
		private long alignment;
	}
}
namespace std
{
	[StructLayout (LayoutKind.Sequential, Size = 16)]
	[System.Runtime.CompilerServices.NativeCppClass]
	[Microsoft.VisualC.DebugInfoInPDB]
	[Microsoft.VisualC.MiscellaneousBits (65)]
	unsafe struct _Fac_node
	{
		private long alignment;
	}
}

namespace std
{
	/// <summary>
	/// Eight-byte opaque block; nothing here reads its contents.
	/// </summary>
	[StructLayout (LayoutKind.Sequential, Size = 8)]
	[Microsoft.VisualC.DebugInfoInPDB]
	[Microsoft.VisualC.MiscellaneousBits (64)]
	[System.Runtime.CompilerServices.NativeCppClass]
	unsafe struct NativeHandleBlock8
	{
		private long alignment;
	}
}
