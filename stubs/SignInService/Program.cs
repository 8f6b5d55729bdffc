// Stand-in for the account sign-in service, serving on this machine only:
//   mono SignInService.exe 127.0.0.1:PORT accounts.txt
// Each line of the accounts file is "email end", the end being success, failure, noprofile or
// response. GET /signin?ResponseUrl=...&EmailAddress=... signs a known account in (a session cookie)
// and sends the browser on to its end: success and failure to /api/account/postloginfederatedfromapp,
// noprofile to /api/account/postrejectedfederatedfromapp, response to the ResponseUrl. A browser that
// still holds the session cookie is sent on without an email. Otherwise it shows a sign-in page and
// waits: nothing can be typed into it. Every other page is the sign-in report of the session's
// account: {"success":true} for success and response, {"success":false} otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

public static class SignInService
{
	public static void Main (string [] args)
	{
		Start (args [0], args [1]).Join ();
	}

	public static Thread Start (string address, string accountsFile)
	{
		Dictionary<string, string> accounts = File.ReadAllLines (accountsFile).Select (line => line.Split (' '))
			.Where (fields => fields.Length == 2).ToDictionary (fields => fields [0], fields => fields [1]);
		HttpListener listener = new HttpListener ();
		listener.Prefixes.Add ("http://" + address + "/");
		listener.Start ();
		Console.WriteLine ("Sign-in service on http://" + address + "/");
		Thread thread = new Thread (() => {
			while (true) {
				HttpListenerContext context = listener.GetContext ();
				try {
					Answer (context.Request, context.Response, accounts);
				} finally {
					context.Response.Close ();
				}
			}
		});
		thread.IsBackground = true;
		thread.Start ();
		return thread;
	}

	private static void Answer (HttpListenerRequest request, HttpListenerResponse response, Dictionary<string, string> accounts)
	{
		Cookie session = request.Cookies ["session"];
		string email = (request.Url.AbsolutePath == "/signin") ? request.QueryString ["EmailAddress"] : null;
		if (string.IsNullOrEmpty (email) && session != null)
			email = Uri.UnescapeDataString (session.Value);
		string end = null;
		if (email != null)
			accounts.TryGetValue (email, out end);
		string body;
		if (request.Url.AbsolutePath != "/signin") {
			body = "{\"success\":" + (end == "success" || end == "response" ? "true" : "false") + "}";
		} else if (end == null) {
			body = "<html><body><h1>Sign in</h1><form><input name=\"EmailAddress\"></form></body></html>";
		} else {
			response.SetCookie (new Cookie ("session", Uri.EscapeDataString (email), "/"));
			response.Redirect (end == "response" ? request.QueryString ["ResponseUrl"]
				: end == "noprofile" ? "/api/account/postrejectedfederatedfromapp" : "/api/account/postloginfederatedfromapp");
			return;
		}
		byte [] bytes = Encoding.UTF8.GetBytes (body);
		response.OutputStream.Write (bytes, 0, bytes.Length);
	}
}
