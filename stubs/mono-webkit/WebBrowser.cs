// Stand-in browser engine for Mono's WebBrowser control, which has no engine on this machine. Mono
// loads it from the assembly mono-webkit beside the program when MONO_BROWSER_ENGINE=webkit. It
// fetches each page over HTTP, following redirects and raising LoadStarted (the control's Navigating)
// for each address, then LoadCommited (Navigated) and LoadFinished (DocumentCompleted), all on the
// control's own thread. The completed page's text is the document's OuterHTML (the control's
// DocumentText). Cookies are kept in BrowserStore. It draws nothing and runs no script.
using System;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
	public class WebBrowser : IWebBrowser, INavigation
	{
		private System.Windows.Forms.Control control;
		private IDocument document;

		public bool Load (IntPtr handle, int width, int height)
		{
			control = System.Windows.Forms.Control.FromHandle (handle);
			return true;
		}

		public void Go (string url)
		{
			ThreadPool.QueueUserWorkItem (state => Fetch (url));
		}

		private void Fetch (string url)
		{
			string text;
			try {
				for (int hops = 0; ; hops++) {
					string address = url;
					Raise (() => LoadStarted?.Invoke (this, new LoadStartedEventArgs (address, "")));
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create (url);
					request.AllowAutoRedirect = false;
					request.CookieContainer = BrowserStore.Cookies;
					using (HttpWebResponse response = GetResponse (request)) {
						string location = response.Headers ["Location"];
						if ((int)response.StatusCode / 100 == 3 && location != null && hops < 20) {
							url = new Uri (new Uri (url), location).AbsoluteUri;
							continue;
						}
						using (StreamReader reader = new StreamReader (response.GetResponseStream ()))
							text = reader.ReadToEnd ();
					}
					break;
				}
			} catch (System.Exception ex) {
				text = ex.Message;
			}
			Raise (() => {
				document = (IDocument)new Page (typeof (IDocument), text).GetTransparentProxy ();
				LoadCommited?.Invoke (this, new LoadCommitedEventArgs (url));
				LoadFinished?.Invoke (this, new LoadFinishedEventArgs (url));
			});
		}

		// An HTTP error status still delivers its page, as a browser shows it.
		private static HttpWebResponse GetResponse (HttpWebRequest request)
		{
			try {
				return (HttpWebResponse)request.GetResponse ();
			} catch (WebException ex) when (ex.Response != null) {
				return (HttpWebResponse)ex.Response;
			}
		}

		private void Raise (Action action)
		{
			try {
				control.BeginInvoke (action);
			} catch (System.Exception) {
				// The window is gone.
			}
		}

		/// <summary>
		/// Answers the document's members that are read: DocumentElement, and its OuterHTML with the
		/// page's text. Any other member gives its type's default value.
		/// </summary>
		private class Page : RealProxy
		{
			private string text;
			public Page (Type type, string text) : base (type)
			{
				this.text = text;
			}
			public override IMessage Invoke (IMessage message)
			{
				IMethodCallMessage call = (IMethodCallMessage)message;
				Type returnType = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
				object value = null;
				if (call.MethodName == "get_DocumentElement")
					value = new Page (typeof (IElement), text).GetTransparentProxy ();
				else if (call.MethodName == "get_OuterHTML")
					value = text;
				else if (returnType.IsValueType && returnType != typeof (void))
					value = Activator.CreateInstance (returnType);
				return new ReturnMessage (value, null, 0, call.LogicalCallContext, call);
			}
		}

		public IDocument Document { get { return document; } }
		public INavigation Navigation { get { return this; } }
		public bool Initialized { get { return control != null; } }
		public bool Offline { get; set; }
		public IWindow Window { get { return null; } }
		public bool CanGoBack { get { return false; } }
		public bool CanGoForward { get { return false; } }
		public int HistoryCount { get { return 0; } }

		public void Shutdown () { }
		public void Activate () { }
		public void Deactivate () { }
		public void ExecuteScript (string script) { }
		public void FocusIn (FocusOption focus) { }
		public void FocusOut () { }
		public void Render (byte [] data) { }
		public void Render (string html) { }
		public void Render (string html, string uri, string contentType) { }
		public void Resize (int width, int height) { }
		public bool Back () { return false; }
		public bool Forward () { return false; }
		public void Go (int index) { }
		public void Go (int index, bool relative) { }
		public void Go (string url, LoadFlags flags) { Go (url); }
		public void Home () { }
		public void Reload () { }
		public void Reload (ReloadOption option) { }
		public void Stop () { }

#pragma warning disable 67 // events this engine never raises
		public event AlertEventHandler Alert;
		public event ContextMenuEventHandler ContextMenuShown;
		public event CreateNewWindowEventHandler CreateNewWindow;
		public event EventHandler Focus;
		public event NodeEventHandler KeyDown, KeyPress, KeyUp;
		public event NodeEventHandler MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
		public event LoadCommitedEventHandler LoadCommited;
		public event LoadFinishedEventHandler LoadFinished;
		public event LoadStartedEventHandler LoadStarted;
		public event NavigationRequestedEventHandler NavigationRequested;
		public event ProgressChangedEventHandler ProgressChanged;
		public event SecurityChangedEventHandler SecurityChanged;
		public event StatusChangedEventHandler StatusChanged;
#pragma warning restore 67
	}
}
