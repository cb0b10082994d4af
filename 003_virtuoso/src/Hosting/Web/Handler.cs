/*
 * Entry point for web requests from the native server. Startup stores the native methods,
 * registers the SQL functions appdomain_map and appdomain_stop, and starts the mapper. After that,
 * HandleRequest builds a Connection and RequestData for each request, lets the mapped handler fill
 * in the response, and returns the status line, headers and native body. Any exception becomes a
 * 500 response with an empty body.
 */
using System;
using System.Net;
using System.Security;
using System.Collections.Specialized;
using Virtuoso.Hosting.Internal;

namespace Virtuoso.Hosting.Web
{
	[System.Security.SecurityCritical]
	sealed class Handler : IDisposable
	{
		[System.Security.SecurityCritical]
		public Handler ()
		{
			_functions = new SqlFunctionBinder();
			_mapper = new AppDomainMapper ();
		}

		[System.Security.SecuritySafeCritical]
		~Handler ()
		{
			Disposer();
		}

		[System.Security.SecuritySafeCritical]
		public void Dispose ()
		{
			Disposer();
			GC.SuppressFinalize (this);
		}

		void Disposer ()
		{
			if (_functions != null) {
				_functions.Dispose();
				_functions = null;
			}
		}

		[System.Security.SecurityCritical]
		public void Startup (INativeMethods methods)
		{
			_methods = methods;

			_functions.Startup (methods);
			_functions.AddContextFunction<object> ("appdomain_map", new Func<SqlFunctionContext, object> (BIF_appdomain_map));
			_functions.AddContextFunction<object> ("appdomain_stop", new Func<SqlFunctionContext, object> (BIF_appdomain_stop));

			_mapper.Startup (methods);
		}

		[System.Security.SecurityCritical]
		public IntPtr HandleRequest (String requestLine, WebHeaderCollection headers, NameValueCollection serverVars, byte[] entityBody, out String statusLine, out WebHeaderCollection responseHeaders)
		{
			// Startup must come first; without the native methods there is no response buffer or
			// logging.
			if (_methods == null)
				throw new InvalidOperationException (SR.Untranslated ("Startup has not been called"));

			try {
				using (var connection = new Connection (_methods)) {

					var data = new RequestData (connection, requestLine, headers, serverVars, entityBody);

					IRequestHandler handler = _mapper.GetHandler (data);
					if (handler != null)
						handler.Handle (data);

					statusLine = connection.GetStatusLine ();
					responseHeaders = connection.GetResponseHeaders ();
					return connection.GetContent ();
				}
			} catch (Exception e) {
				// Logged at Critical level; the client gets a 500 status line, empty headers and
				// an empty boxed string.
				_methods.Server_logmsg (LogLevel.Critical, "!! Totally Unexpected Hosting Exception !!");
				_methods.Server_logmsg (LogLevel.Critical, "!! {0} !!", e.Message);
				statusLine = "HTTP/1.1 500 Internal Error";
				responseHeaders = new WebHeaderCollection ();
				return _methods.Box_string ("");
			}
		}

		private object BIF_appdomain_map (SqlFunctionContext context)
		{
			// The DBA check runs before any argument is read.
			context.CheckDba ();

			// Takes exactly two string arguments, virtual path then physical path, e.g.
			// appdomain_map('/app', '/srv/app').
			if (context.ArgumentCount != 2)
				throw new ArgumentException (SR.Untranslated ("invalid number of arguments passed to appdomain_map"));

			string vpath = context.StringArgument (0);
			string ppath = context.StringArgument (1);
			_mapper.AddMap (vpath, ppath);
			return null;
		}

		private object BIF_appdomain_stop (SqlFunctionContext context)
		{
			context.CheckDba ();

			// With no argument every application is stopped; otherwise only the one at the given
			// virtual path.
			if (context.ArgumentCount == 0) {
				_mapper.UnloadAll ();
			} else {
				_mapper.Unload (context.StringArgument (0));
			}
			return null;
		}

		SqlFunctionBinder _functions;
		AppDomainMapper _mapper;
		INativeMethods _methods;
	}
}
