// Stand-in for what the system browser keeps between windows: the process-wide store of the
// stand-in browser engine (stubs/mono-webkit). It keeps only session cookies; Module1.ClearSession
// empties it.
public static class BrowserStore
{
	public static System.Net.CookieContainer Cookies = new System.Net.CookieContainer ();
}
