/*
 * Fallback handler that AppDomainMapper installs when an application fails to start; Start and
 * Stop do nothing.
 */
using System;
using System.Web;
using System.Security.Principal;

namespace Virtuoso.Hosting.Web
{
	sealed class StubHandler
		: IRequestHandler
	{
		String _virtualPath;
		String _physicalPath;

		public StubHandler (String virtualPath, String physicalPath)
		{
			_virtualPath = virtualPath;
			_physicalPath = physicalPath;
		}

		public String PhysicalPath {
			get { return _physicalPath; }
		}

		public String VirtualPath {
			get { return _virtualPath; }
		}

		public void Start ()
		{
		}

		public void Stop ()
		{
		}

		public void Handle (RequestData request)
		{
			// Only the status is set, so the reply is a 500 with an empty body.
			request.Connection.SendStatus (500, "Internal Error");
		}
	}
}
