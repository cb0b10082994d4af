/*
 * Maps each web application's virtual path to a running request handler. Handlers are created on
 * demand from request server variables or by an explicit AddMap, and are stopped when they are
 * replaced or unloaded. One lock guards the dictionary. Startup must set the native methods before
 * any handler can fail to start, because that path logs through them.
 */
using System;
using System.Collections.Generic;
using Virtuoso.Hosting.Internal;

namespace Virtuoso.Hosting.Web
{
	[System.Security.SecurityCritical]
	sealed class AppDomainMapper
	{
		[System.Security.SecurityCritical]
		public AppDomainMapper ()
		{
			_app_map = new Dictionary<String, IRequestHandler>();
		}

		[System.Security.SecurityCritical]
		public void Startup (INativeMethods methods)
		{
			_methods = methods;
		}

		[System.Security.SecurityCritical]
		public void AddMap (String vpath, String ppath)
		{
			// Normalizes the key so "/app" and "/app/" share one entry.
			String key = VPathToKey (vpath);
			IRequestHandler map;
			lock (_lock) {
				if (_app_map.ContainsKey (key)) {
					map = _app_map[key];
					_app_map.Remove (key);
					map.Stop ();
				}

				if (!vpath.EndsWith ("/", StringComparison.Ordinal))
					vpath += "/";

				_app_map[key] = CreateHandler (vpath, ppath);
			}
		}

		[System.Security.SecurityCritical]
		public void Unload (String vpath)
		{
			String key = VPathToKey (vpath);
			IRequestHandler map;
			lock (_lock) {
				if (_app_map.ContainsKey (key)) {
					map = _app_map[key];
					_app_map.Remove (key);
					map.Stop ();
				}
			}
		}

		[System.Security.SecurityCritical]
		public void UnloadAll ()
		{
			IRequestHandler map;
			lock (_lock) {
				foreach (String key in _app_map.Keys) {
					map = _app_map[key];
					map.Stop ();
				}
				_app_map.Clear ();
			}
		}

		[System.Security.SecurityCritical]
		public IRequestHandler GetHandler (RequestData request)
		{
			String path = request.ServerVars["__VIRT_APP_LPATH"];
			lock (_lock) {
				// This lookup uses the raw __VIRT_APP_LPATH value without VPathToKey
				// normalization.
				if (!_app_map.ContainsKey (path)) {
					String root = request.ServerVars["DOCUMENT_ROOT"];
					String ppath = request.ServerVars["__VIRT_APP_PPATH"];
					// The document root is joined with "." plus the app path: root /srv and "/app"
					// give /srv/./app, which GetFullPath reduces to /srv/app.
					ppath = System.IO.Path.GetFullPath(System.IO.Path.Combine (root, "." + ppath));

					String vpath = path;
					if (!vpath.EndsWith("/", StringComparison.Ordinal))
						vpath += "/";

					_app_map[path] = CreateHandler (vpath, ppath);
				}
				return _app_map[path];
			}
		}

		/// <summary>
		/// Null or empty becomes "/", "/" stays as it is, and one trailing slash is cut, so "/app/"
		/// gives "/app".
		/// </summary>
		static string VPathToKey (String vpath)
		{
			if (String.IsNullOrEmpty (vpath))
				return "/";
			if (vpath == "/" || !vpath.EndsWith("/", StringComparison.Ordinal))
				return vpath;
			return vpath.Substring (0, vpath.Length - 1);
		}

		IRequestHandler CreateHandler (String vpath, String ppath)
		{
			IRequestHandler map;
			try {
				map = new AspxRequestHandler (vpath, ppath);
				map.Start ();
			} catch (Exception e) {
				_methods.Server_logmsg (LogLevel.Error, SR.Untranslated ("Unable to start the Web Application in {0}", ppath));
				_methods.Server_logmsg (LogLevel.Error, SR.Untranslated ("  Reason: {0}", e.Message));
				_methods.Server_logmsg (LogLevel.Error, SR.Untranslated ("  Please correct and restart the server."));
				map = new StubHandler (vpath, ppath);
				map.Start ();
			}
			return map;
		}

		object _lock = new object ();
		Dictionary<String, IRequestHandler> _app_map;
		INativeMethods _methods;
	}
}
