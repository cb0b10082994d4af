/*
 * Collects one request's response. The status line and headers are held in managed fields, and the
 * body bytes go into a native string session allocated through INativeMethods. Handler reads all
 * three after the application has run, and Dispose or the finalizer frees the session.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Cache;
using Virtuoso.Hosting.Internal;

namespace Virtuoso.Hosting.Web
{
	[System.Security.SecuritySafeCritical]
	internal sealed class Connection
		: MarshalByRefObject, IDisposable
	{
		public Connection (INativeMethods methods)
		{
			_methods = methods;
			_ret_data = _methods.Strses_allocate ();
			// This is the default status when the application never calls SendStatus.
			_statusLine = "HTTP/1.1 200 OK";
			_responseHeaders = new WebHeaderCollection ();
		}
		
		~Connection ()
		{
			Disposer ();
		}

		public void Dispose ()
		{
			Disposer();
			GC.SuppressFinalize (this);
		}
		
		void Disposer ()
		{
			_methods.Strses_free (_ret_data);
		}
		
		public IntPtr GetContent ()
		{
			return _methods.Strses_string (_ret_data);
		}

		public WebHeaderCollection GetResponseHeaders ()
		{
			return _responseHeaders;
		}

		public string GetStatusLine ()
		{
			return _statusLine;
		}

		public void SendHeader (HttpResponseHeader header, string value)
		{
			_responseHeaders[header] = value;
		}

		public void SendHeader (string header, string value)
		{
			_responseHeaders[header] = value;
		}

		public void SendStatus (int statusCode, string statusDescription)
		{
			// For example, 404 with "Not Found" gives "HTTP/1.1 404 Not Found"; the protocol
			// version is fixed.
			_statusLine = String.Format (CultureInfo.InvariantCulture, "HTTP/1.1 {0} {1}", statusCode, statusDescription);
		}

		public void Write (byte[] data, int offset, int length)
		{
			_methods.Strses_write (_ret_data, data, offset, length);
		}

		[Conditional("DEBUG")]
		public void Dump ()
		{
			foreach (string key in _responseHeaders) {
			}
		}

		INativeMethods _methods;
		IntPtr _ret_data;
		public String _statusLine;
		public WebHeaderCollection _responseHeaders;
	}
}
