/*
 * Serves ASP.NET applications through System.Web.Hosting. AspxRequestHandler keeps the application
 * ID and paths, has the ApplicationManager create an AspxHost for the application and forwards
 * each request to it. AspxHost wraps the request in AspxRequest, which reads the server variables,
 * headers and preloaded body and writes the status, headers and body to the Connection. Start must
 * run before Handle, and Stop waits until the host is gone.
 */
using System;
using System.IO;
using System.Net;
using System.Globalization;
using System.Threading;
using System.Reflection;
using System.Security;
using System.Security.Authentication;
using System.Security.Permissions;
using System.Web;
using System.Web.Hosting;

namespace Virtuoso.Hosting.Web
{
	sealed class AspxRequestHandler
		: IRequestHandler
	{
		System.Web.Hosting.ApplicationManager _manager;
		string		_appID;
		string _virtualPath;
		string _physicalPath;

		public AspxRequestHandler (String virtualPath, String physicalPath)
		{
			_manager = System.Web.Hosting.ApplicationManager.GetApplicationManager ();
			_virtualPath = virtualPath;
			_physicalPath = physicalPath;
			// The virtual path doubles as the application ID, giving one ID per mapped path.
			_appID = virtualPath;
		}

		System.Web.Hosting.ApplicationManager Manager {
			get { return _manager; }
		}

		public string VirtualPath {
			get { return _virtualPath; }
		}

		public string PhysicalPath {
			get { return _physicalPath; }
		}

		public string AppID {
			get { return _appID; }
		}

		public System.Web.Hosting.IRegisteredObject CreateRegisteredObject (Type type)
		{
			// The virtual path is passed without its trailing slash except for the root: "/app/"
			// becomes "/app", and "/" stays "/".
			return Manager.CreateObject (AppID, type, VirtualPath == "/" ? VirtualPath : VirtualPath.TrimEnd ('/'), PhysicalPath, true, true);
		}

		private AspxHost GetHost (bool create)
		{
			if (Manager == null)
				return null;

			Type type = typeof (AspxHost);
			// Double-checked creation: a lookup without the lock, then a second lookup under the
			// lock, so concurrent callers on this handler don't both create a host.
			AspxHost host = Manager.GetObject (AppID, type) as AspxHost;
			if (host == null && create) {
				lock (this) {
					host = Manager.GetObject (AppID, type) as AspxHost;
					if (host == null) {
						host = (AspxHost) CreateRegisteredObject (type);
						if (host != null)
							host.Start ();
					}
				}
			}
			return host;
		}

		public void Handle (RequestData request)
		{
			AspxHost host = GetHost (true);
			// With no manager or host, nothing is written, and the connection keeps its default
			// 200 OK status line with an empty body.
			if (host == null)
				return;

			host.Handle (request);
		}

		public void Start ()
		{
			Assembly asm = GetType ().Assembly;
			// Throws unless the assembly is in the GAC; AppDomainMapper then falls back to a stub
			// handler.
			if (!asm.GlobalAssemblyCache)
				throw new NotSupportedException (SR.Untranslated ("The assembly {0} should be installed in the GAC.", Path.GetFileName (asm.Location)));

			Manager.Open ();

			// Creates the host eagerly, so start-up failures surface here rather than on the first
			// request.
			GetHost (true);
		}

		public void Stop ()
		{
			// After the shutdown request, the loop polls every 100 ms until GetHost finds no host;
			// it has no timeout.
			if (GetHost (false) != null) {
				Manager.ShutdownApplication (AppID);
				do {
					Thread.Sleep(100);
				} while (GetHost (false) != null);
			}
			Manager.Close ();
		}

		/// <summary>
		/// Adapts RequestData to the HttpWorkerRequest that ASP.NET pulls from: CGI-style server
		/// variables supply the request line and paths, and output goes to the Connection buffer.
		/// </summary>
		sealed class AspxRequest : HttpWorkerRequest
		{
			RequestData _request;
			Connection _connection;

			public AspxRequest (RequestData request)
			{
				_request = request;
				_connection = request.Connection;
			}

			public override string GetUriPath ()
			{
				return _request.ServerVars["SCRIPT_NAME"];
			}

			public override string GetQueryString ()
			{
				return _request.ServerVars["QUERY_STRING"];
			}

			public override byte[] GetQueryStringRawBytes ()
			{
				return System.Text.Encoding.UTF8.GetBytes (GetQueryString ());
			}

			public override string GetRawUrl ()
			{
				return _request.ServerVars["REQUEST_URI"];
			}

			public override string GetHttpVerbName ()
			{
				return _request.ServerVars["REQUEST_METHOD"];
			}

			public override string GetHttpVersion ()
			{
				return _request.ServerVars["SERVER_PROTOCOL"];
			}

			public override string GetRemoteAddress ()
			{
				return _request.ServerVars["REMOTE_ADDR"];
			}

			public override int GetRemotePort ()
			{
				return 0;
			}

			public override string GetLocalAddress ()
			{
				return _request.ServerVars["SERVER_ADDR"];
			}

			public override int GetLocalPort ()
			{
				// Throws if SERVER_PORT is missing or not a number.
				return Int32.Parse (_request.ServerVars["SERVER_PORT"], CultureInfo.InvariantCulture);
			}

			public override string GetFilePath ()
			{
				return _request.ServerVars["SCRIPT_NAME"];
			}

			public override string GetFilePathTranslated ()
			{
				string path = _request.ServerVars["PATH_TRANSLATED"];
				return path.Replace ('/', Path.DirectorySeparatorChar);
			}

			public override string GetPathInfo ()
			{
				string info = _request.ServerVars["PATH_INFO"];
				if (info != null)
					return info;
				return String.Empty;
			}

			public override string GetAppPath ()
			{
				return HostingEnvironment.ApplicationVirtualPath;
			}

			public override string GetAppPathTranslated ()
			{
				return HostingEnvironment.ApplicationPhysicalPath;
			}

			public override byte[] GetPreloadedEntityBody ()
			{
				return _request.EntityBody;
			}

			/// <summary>
			/// The whole body arrives preloaded in EntityBody, so ReadEntityBody has nothing more
			/// to supply and returns 0.
			/// </summary>
			public override bool IsEntireEntityBodyIsPreloaded ()
			{
				return true;
			}

			public override int ReadEntityBody (byte[] buffer, int size)
			{
				return 0;
			}

			public override string GetKnownRequestHeader (int index)
			{
				return _request.Headers [HttpWorkerRequest.GetKnownRequestHeaderName (index)];
			}

			public override string GetUnknownRequestHeader (string name)
			{
				return _request.Headers [name];
			}

			public override string[][] GetUnknownRequestHeaders ()
			{
				// Returns every request header, known ones included, as a two-element name/value
				// array.
				string[][] arr = new string[_request.Headers.Count][];
				int i = 0;
				foreach (string k in _request.Headers.AllKeys) {
					arr[i] = new string[2];
					arr[i][0] = k;
					arr[i][1] =  _request.Headers[k];
					i++;
				}
				return arr;
			}

			public override string GetServerVariable (string name)
			{
				return _request.ServerVars [name];
			}

			public override string MapPath (string path)
			{
				string appPath = HostingEnvironment.ApplicationVirtualPath.TrimEnd ('/');
				// Removes the application prefix and the slash after it: with app "/app",
				// "/app/img/a.png" becomes "img/a.png", which is joined to the physical root. A
				// path no longer than the prefix maps to the root itself.
				string inApp = path.Length > appPath.Length ? path.Substring (appPath.Length + 1) : String.Empty;
				return Path.Combine (HostingEnvironment.ApplicationPhysicalPath, inApp.Replace ('/', Path.DirectorySeparatorChar));
			}

			public override void SendStatus (int statusCode, string statusDescription)
			{
				_connection.SendStatus (statusCode, statusDescription);
			}

			public override void SendKnownResponseHeader (int index, string value)
			{
				_connection.SendHeader (HttpWorkerRequest.GetKnownResponseHeaderName(index), value);
			}

			public override void SendUnknownResponseHeader (string name, string value)
			{
				_connection.SendHeader (name, value);
			}

			public override void SendCalculatedContentLength( int contentLength)
			{
				_connection.SendHeader (HttpResponseHeader.ContentLength, contentLength.ToString(CultureInfo.InvariantCulture));
			}

			public override bool HeadersSent ()
			{
				// Headers are only buffered in the Connection and are read after processing, so
				// they are reported as not yet sent.
				return false;
			}

			public override bool IsClientConnected ()
			{
				return true;
			}

			public override void CloseConnection ()
			{
			}

			public override void SendResponseFromMemory (byte[] data, int length)
			{
				_connection.Write (data, 0, length);
			}

			public override void SendResponseFromFile (string filename, long offset, long length)
			{
				if (length == 0)
					return;

				FileStream f = null;
				try {
					f = new FileStream (filename, FileMode.Open, FileAccess.Read, FileShare.Read);
					SendResponseFromFileStream (f, offset, length);
				} finally {
					if (f != null)
						f.Close ();
				}
			}

			[SecuritySafeCritical]
			public override void SendResponseFromFile (IntPtr handle, long offset, long length)
			{
				if (length == 0)
					return;

				// With ownsHandle set to false, disposing the wrapper leaves the caller's handle
				// open.
				using (var src = new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false))
				using (var f = new FileStream (src, FileAccess.Read))
					SendResponseFromFileStream(f, offset, length);
			}

			void SendResponseFromFileStream (FileStream f, long offset, long length)
			{
				f.Position = offset;
				// Copies in 64 KB blocks, and a zero-byte read stops early at end of file. For
				// example, a length of 150000 sends 65536, 65536, then 18928 bytes.
				var block = new byte[64 * 1024];
				while (length > 0) {
					int size = (length > block.Length) ? block.Length : (int) length;
					int bytesRead = f.Read (block, 0, size);
					if (bytesRead == 0)
						return;
					_connection.Write (block, 0, bytesRead);
					length -= bytesRead;
				}
			}

			public override void FlushResponse (bool finalFlush)
			{
			}

			public override void EndOfRequest ()
			{
			}

			public override bool IsSecure ()
			{
				// Any HTTPS server variable, whatever its value, marks the request as secure.
				return _request.ServerVars["HTTPS"] != null;
			}
		}

		internal sealed class AspxHost : MarshalByRefObject, IRegisteredObject
		{
			public AspxHost ()
			{
			}

			public void Start ()
			{
				// Registration lets ASP.NET call IRegisteredObject.Stop when the application shuts
				// down.
				HostingEnvironment.RegisterObject (this);
			}

			void IRegisteredObject.Stop (bool immediate)
			{
				HostingEnvironment.UnregisterObject (this);
			}

			public void Handle (RequestData request)
			{
				// Each request gets its own AspxRequest wrapper, which HttpRuntime then processes.
				var w = new AspxRequest (request);
				HttpRuntime.ProcessRequest (w);
			}

			[System.Security.SecurityCritical]
			public override object InitializeLifetimeService ()
			{
				// A null lease keeps this remotely referenced host from expiring while the domain
				// lives.
				return null;
			}
		}
	}
}
