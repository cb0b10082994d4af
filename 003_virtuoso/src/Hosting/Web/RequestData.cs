/*
 * Carries one request's inputs from Handler to the request handlers: the Connection for output,
 * the request line, headers, server variables and preloaded body. Each field is set once in the
 * constructor and exposed read-only.
 */
using System;
using System.Net;
using System.Web;
using System.Security.Principal;
using System.Collections.Specialized;
using System.Diagnostics;

namespace Virtuoso.Hosting.Web
{
	[Serializable]
	sealed class RequestData
	{
		public RequestData (Connection connection, String requestLine, WebHeaderCollection headers, NameValueCollection serverVars, byte[] entityBody)
		{
			_connection = connection;
			_requestLine = requestLine;
			_headers = headers;
			_serverVars = serverVars;
			_entityBody = entityBody;
		}

		public Connection Connection {
			get { return _connection; }
		}

		public String RequestLine {
			get { return _requestLine; }
		}

		/// <summary>
		/// Keys follow CGI names such as SCRIPT_NAME and DOCUMENT_ROOT, plus the server's
		/// __VIRT_APP_ entries.
		/// </summary>
		public NameValueCollection ServerVars {
			get { return _serverVars; }
		}

		public WebHeaderCollection Headers {
			get { return _headers; }
		}

		public byte[] EntityBody {
			get { return _entityBody; }
		}

		[Conditional("DEBUG")]
		public void Dump ()
		{
			foreach (String name in Headers) {
			}
			foreach (String name in ServerVars) {
			}
		}

		Connection _connection;

		String _requestLine;
		NameValueCollection _serverVars;
		WebHeaderCollection _headers;
		byte[] _entityBody;
	}
}
