/*
 * Runs sign-in end to end through the real window: the static constructor selects the webkit
 * browser engine and starts the local sign-in service once, before any test runs. Each test then
 * builds native strings as a host does and checks the result code DoUnifiedLogin returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using UIInterface;
using Xunit;

// Sign-in from the host's call through the real window, the stand-in browser engine and the stand-in
// sign-in service. One class, so its tests run one at a time.
public unsafe class SignInTests
{
	const string Service = "http://127.0.0.1:8412";
	const string ResponseUrl = Service + "/done";
	/// <summary>
	/// ResponseUrl percent-encoded, so it arrives at the service as the ResponseUrl query value;
	/// change both together.
	/// </summary>
	const string SignInUrl = Service + "/signin?ResponseUrl=" + "http%3A%2F%2F127.0.0.1%3A8412%2Fdone";

	static SignInTests ()
	{
		// Must be set before the first browser window is created, when Mono chooses its engine.
		Environment.SetEnvironmentVariable ("MONO_BROWSER_ENGINE", "webkit");
		SignInService.Start ("127.0.0.1:8412", Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "accounts.txt"));
	}

	static AccountLoginResultCode SignIn (string email, Form parent)
	{
		std.basic_string url = Host.NativeString (SignInUrl), urlResponse = Host.NativeString (ResponseUrl), emailNative = Host.NativeString (email);
		LoginHandler loginHandler = new LoginHandler ();
		using (BIMxLogin.ManagedCommon.NativeReference parentWindow = BIMxLogin.ManagedCommon.ConvertObjectToVoidPtr (parent))
			return LoginHandler.DoUnifiedLogin (&loginHandler, parent == null ? null : parentWindow.ptr, &url, &urlResponse, &emailNative);
	}

	[Theory]
	[InlineData ("user@example.com", AccountLoginResultCode.ALR_Succeeded)]
	[InlineData ("failing@example.com", AccountLoginResultCode.ALR_Failed)]
	[InlineData ("noprofile@example.com", AccountLoginResultCode.ALR_SucceededButNoGSProfile)]
	[InlineData ("app@example.com", AccountLoginResultCode.ALR_Succeeded)]
	public void SignInEndsAsTheServiceReports (string email, AccountLoginResultCode expected)
	{
		Assert.Equal (expected, SignIn (email, new Form ()));
	}

	[Fact]
	public void WithoutParentTheWindowRunsOnItsOwnThread ()
	{
		Assert.Equal (AccountLoginResultCode.ALR_Succeeded, SignIn ("user@example.com", null));
	}

	[Fact]
	public void SecondWindowDoesNotReuseTheFirstSignIn ()
	{
		Assert.Equal (AccountLoginResultCode.ALR_Succeeded, SignIn ("user@example.com", new Form ()));
		// The service would let a kept session through without an email; a cleared one waits at its
		// sign-in page until the window is closed.
		Form parent = new Form ();
		// After three seconds, closes the only open BrowserWindow on the parent's thread; Single
		// throws if there is not exactly one. A window closed before any result reports
		// ALR_Failed.
		System.Threading.Tasks.Task.Delay (3000).ContinueWith (t => parent.BeginInvoke ((Action)(() => Application.OpenForms.OfType<BIMxLogin.BrowserWindow> ().Single ().Close ())));
		Assert.Equal (AccountLoginResultCode.ALR_Failed, SignIn ("", parent));
	}

	[Fact]
	public void EmailIsAppendedEncodedAndLeftOffWhenEmpty ()
	{
		std.basic_string url = Host.NativeString (SignInUrl), none = Host.NativeString (""), email = Host.NativeString ("a+b@example.com");
		// '+' is sent as %2b and '@' as %40; an empty email adds no EmailAddress parameter.
		Assert.Equal (SignInUrl + "&EmailAddress=a%2bb%40example.com", new DoUnifiedLoginHandler (null, &url, &none, &email).GetFinalURL ());
		Assert.Equal (SignInUrl, new DoUnifiedLoginHandler (null, &url, &none, &none).GetFinalURL ());
	}
}
