/*
 * Serves HTTP requests through ASP.NET by hosting each application in its own app domain, managed
 * by the process-wide ApplicationManager and keyed by the virtual path. AspDotNetHandler lazily
 * creates an AspDotNetHost inside that domain, starts it, and forwards each RequestData across the
 * domain boundary. The host wraps the request in AspDotNetRequest, an HttpWorkerRequest that
 * answers ASP.NET's queries from the request's server variables, headers and preloaded body, and
 * writes status, headers and body to the request's Connection. Start opens the manager and creates
 * the host before the first request; Stop shuts the application down, waits for the host to
 * disappear, and closes the manager.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using Virtuoso.Hosting.Internal;

namespace Virtuoso.Hosting.Web
{
    internal sealed class AspDotNetHandler : IRequestHandler
    {
        private ApplicationManager _manager;
        private string _appID;
        private string _virtualPath;
        private string _physicalPath;

        /// <summary>
        /// The manager is the process-wide instance, so handlers for different virtual paths share
        /// it and are told apart only by AppID.
        /// </summary>
        public AspDotNetHandler(string virtualPath, string physicalPath)
        {
            _manager = ApplicationManager.GetApplicationManager();
            _virtualPath = virtualPath;
            _physicalPath = physicalPath;
            _appID = virtualPath; // one appdomain per virtual path
        }

        private ApplicationManager Manager
        {
            get
            {
                return _manager;
            }
        }

        public string VirtualPath
        {
            get
            {
                return _virtualPath;
            }
        }

        public string PhysicalPath
        {
            get
            {
                return _physicalPath;
            }
        }

        public string AppID
        {
            get
            {
                return _appID;
            }
        }

        public IRegisteredObject CreateRegisteredObject(Type type)
        {
            // failIfExists and throwOnError are both true, so a second creation for the same AppID
            // and type throws rather than returning the existing object.
            return Manager.CreateObject(AppID, type, VirtualPath, PhysicalPath, true, true);
        }

        /// <summary>
        /// Looks up the host in the app domain for AppID and, when create is true and none exists,
        /// creates and starts one. Returns null when there is no manager, or when no host exists
        /// and create is false.
        /// </summary>
        private AspDotNetHost GetHost(bool create)
        {
            if (Manager == null)
            {
                return null;
            }
            Type t = typeof(AspDotNetHost);
            AspDotNetHost host = Manager.GetObject(AppID, t) as AspDotNetHost;
            if (host == null)
            {
                if (create)
                {
                    // The second GetObject under the lock ensures that only one of several racing
                    // callers of this handler creates the host, since creation throws if the
                    // object already exists.
                    lock (this)
                    {
                        host = Manager.GetObject(AppID, t) as AspDotNetHost;
                        if (host == null)
                        {
                            host = (AspDotNetHost)CreateRegisteredObject(t);
                            if (host != null)
                            {
                                // Only a newly created host is started here; an existing host
                                // found by GetObject was started when it was created.
                                host.Start();
                            }
                        }
                    }
                }
            }
            return host;
        }

        /// <summary>
        /// With no manager, GetHost returns null and the request is not processed.
        /// </summary>
        public void Handle(RequestData request)
        {
            AspDotNetHost host;
            // Ensure the app domain is created
            host = GetHost(true);

            // Process the request in the app domain
            if (host != null)
            {
                host.Handle(request);
            }
        }

        #region OOB AspNet

        public void Start()
        {
            Assembly assembly = GetType().Assembly;
            // The host type is created inside a new app domain rooted at the application's
            // physical path, and installation in the GAC lets that domain load this assembly;
            // without it, Start throws NotSupportedException.
            if (!assembly.GlobalAssemblyCache)
            {
                throw new NotSupportedException(SR.Untranslated("The assembly {0} should be installed in the GAC.", Path.GetFileName(assembly.Location)));
            }
            // Opens the manager before the first host is created.
            Manager.Open();
            GetHost(true);
        }

        public void Stop()
        {
            // When no host exists, there is nothing to shut down and only the manager is closed.
            if (GetHost(false) != null)
            {
                Manager.ShutdownApplication(AppID);
                // ShutdownApplication starts the shutdown; the loop polls every 100 ms and ends
                // only once GetObject no longer finds the host for AppID.
                do
                {
                    Thread.Sleep(100);
                } while (GetHost(false) != null);
            }
            Manager.Close();
        }


        /// <summary>
        /// Lives inside the application's app domain and is reached from the handler through a
        /// remoting proxy, so every call from the handler crosses that boundary.
        /// </summary>
        internal sealed class AspDotNetHost : MarshalByRefObject, IRegisteredObject
        {
            /// <summary>
            /// This will be constructed across the AppDomain boundary, so you can't do much here
            /// </summary>
            public AspDotNetHost()
            {
            }

            public void Start()
            {
                // Registration makes the hosting environment call IRegisteredObject.Stop when the
                // domain shuts down.
                HostingEnvironment.RegisterObject(this);
                Trace.WriteLine(SR.Untranslated("[Appdomain {0} Started]", HostingEnvironment.ApplicationID));
            }

            [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase", Justification = "We don't handle stuff differently.")]
            void IRegisteredObject.Stop(bool immediate)
            {
                // Called by the hosting environment during shutdown. Unregistering lets the domain
                // finish unloading, which in turn ends the wait loop in the handler's Stop.
                Trace.WriteLine(SR.Untranslated("[Appdomain {0} Stopped, Reason={1}]", HostingEnvironment.ApplicationID, HostingEnvironment.ShutdownReason));
                HostingEnvironment.UnregisterObject(this);
            }

            public void Handle(RequestData request)
            {
                request.Dump();
                AspDotNetRequest workerRequest = new AspDotNetRequest(request);
                // ProcessRequest runs the ASP.NET pipeline, which calls back into the worker
                // request below for request data and to send the response.
                HttpRuntime.ProcessRequest(workerRequest);
                request.Connection.Dump();
            }

            /// <summary>
            /// Returning null gives the remoting lease no expiry, so the handler's proxy to this
            /// host keeps working after idle periods.
            /// </summary>
            [SecurityCritical]
            [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase", Justification = "We don't handle stuff differently.")]
            public override object InitializeLifetimeService()
            {
                // We want this to stay
                return null;
            }

            /// <summary>
            /// The adapter ASP.NET reads from: request values come from CGI-style server variables
            /// on RequestData, and output goes straight to the Connection captured at construction.
            /// </summary>
            internal sealed class AspDotNetRequest : HttpWorkerRequest
            {
                private RequestData _request;
                private Connection _connection;

                public AspDotNetRequest(RequestData request)
                {
                    _request = request;
                    _connection = request.Connection;
                }

                /// <summary>
                /// The URI path and the file path both come from SCRIPT_NAME, and path info is
                /// always empty, so the whole script path is treated as the file path.
                /// </summary>
                public override string GetUriPath()
                {
                    return _request.ServerVars["SCRIPT_NAME"];
                }

                public override string GetQueryString()
                {
                    return _request.ServerVars["QUERY_STRING"];
                }

                public override byte[] GetQueryStringRawBytes()
                {
                    return Encoding.UTF8.GetBytes(GetQueryString());
                }

                public override string GetRawUrl()
                {
                    return _request.ServerVars["REQUEST_URI"];
                }

                public override string GetHttpVerbName()
                {
                    return _request.ServerVars["REQUEST_METHOD"];
                }

                public override string GetHttpVersion()
                {
                    return _request.ServerVars["SERVER_PROTOCOL"];
                }

                public override string GetRemoteAddress()
                {
                    return _request.ServerVars["REMOTE_ADDR"];
                }

                public override int GetRemotePort()
                {
                    return 0;
                }

                public override string GetLocalAddress()
                {
                    return _request.ServerVars["SERVER_ADDR"];
                }

                public override int GetLocalPort()
                {
                    // SERVER_PORT is parsed with the invariant culture; a missing or non-numeric
                    // value makes this throw.
                    return Int32.Parse(_request.ServerVars["SERVER_PORT"], CultureInfo.InvariantCulture);
                }

                public override string GetFilePath()
                {
                    return _request.ServerVars["SCRIPT_NAME"];
                }

                public override string GetFilePathTranslated()
                {
                    // For example, a PATH_TRANSLATED of C:/site/default.aspx becomes
                    // C:\site\default.aspx on Windows.
                    string pathTranslated = _request.ServerVars["PATH_TRANSLATED"];

                    // Convert all /'s to Path.DirectorySeparatorChar (i.e. \ on Windows)
                    return pathTranslated.Replace('/', Path.DirectorySeparatorChar);
                }

                public override string GetPathInfo()
                {
                    return String.Empty;
                }

                /// <summary>
                /// The application path values come from this app domain's hosting environment, not
                /// from the request.
                /// </summary>
                public override string GetAppPath()
                {
                    return HostingEnvironment.ApplicationVirtualPath;
                }

                public override string GetAppPathTranslated()
                {
                    return HostingEnvironment.ApplicationPhysicalPath;
                }

                public override byte[] GetPreloadedEntityBody()
                {
                    // The whole body was read before the request reached this point.
                    // IsEntireEntityBodyIsPreloaded returning true tells ASP.NET it already has
                    // everything, and ReadEntityBody reports no further bytes.
                    return _request.EntityBody;
                }

                public override bool IsEntireEntityBodyIsPreloaded()
                {
                    return true;
                }

                public override int ReadEntityBody(byte[] buffer, int size)
                {
                    // we've already read the request stuff previously, so just return 0;
                    return 0;
                }

                /// <summary>
                /// Maps ASP.NET's known-header index to its standard name, so the Content-Type
                /// index becomes "Content-Type", then looks that name up in the request headers.
                /// </summary>
                public override string GetKnownRequestHeader(int index)
                {
                    return _request.Headers[GetKnownRequestHeaderName(index)];
                }

                public override string GetUnknownRequestHeader(string name)
                {
                    return _request.Headers[name];
                }

                /// <summary>
                /// Returns every header, including the known ones, as name/value pairs; the array
                /// is sized from Headers.Count and filled in AllKeys order.
                /// </summary>
                public override string[][] GetUnknownRequestHeaders()
                {
                    string[][] result = new string[_request.Headers.Count][];
                    int i = 0;
                    foreach (string key in _request.Headers.AllKeys)
                    {
                        result[i] = new string[2];
                        result[i][0] = key;
                        result[i][1] = _request.Headers[key];
                        i++;
                    }
                    return result;
                }

                public override string GetServerVariable(string name)
                {
                    // Returns an empty string for every name; request values are exposed only
                    // through the dedicated getters above.
                    return String.Empty;
                }

                public override string MapPath(string path)
                {
                    return HostingEnvironment.MapPath(path);
                }

                public override void SendStatus(int statusCode, string statusDescription)
                {
                    _connection.SendStatus(statusCode, statusDescription);
                }

                public override void SendKnownResponseHeader(int index, string value)
                {
                    _connection.SendHeader(GetKnownResponseHeaderName(index), value);
                }

                public override void SendUnknownResponseHeader(string name, string value)
                {
                    _connection.SendHeader(name, value);
                }

                public override void SendCalculatedContentLength(int contentLength)
                {
                    // Sent through the connection as an ordinary Content-Length header.
                    _connection.SendHeader(HttpResponseHeader.ContentLength, contentLength.ToString(CultureInfo.InvariantCulture));
                }

                /// <summary>
                /// These are fixed answers: headers are never reported as sent, the client is
                /// always reported as connected, and CloseConnection does nothing.
                /// </summary>
                public override bool HeadersSent()
                {
                    return false;
                }

                public override bool IsClientConnected()
                {
                    return true;
                }

                public override void CloseConnection()
                {
                }

                public override void SendResponseFromMemory(byte[] data, int length)
                {
                    // Writes exactly length bytes from the start of data, which may be fewer than
                    // the array holds.
                    _connection.Write(data, 0, length);
                }

                [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "That's how System.Web uses us.")]
                public override void SendResponseFromFile(string filename, long offset, long length)
                {
                    // A zero-length range sends nothing and does not open the file.
                    if (length == 0)
                        return;

                    using (FileStream f = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        this.SendResponseFromFileStream(f, offset, length);
                    }
                }

                [SecuritySafeCritical]
                [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "That's how System.Web uses us.")]
                public override void SendResponseFromFile(IntPtr handle, long offset, long length)
                {
                    if (length == 0)
                        return;

                    // ownsHandle is false, so disposing the wrapper and the stream leaves the
                    // caller's handle open.
                    using (var sh = new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false))
                    {
                        using (FileStream f = new FileStream(sh, FileAccess.Read))
                        {
                            this.SendResponseFromFileStream(f, offset, length);
                        }
                    }
                }

                /// <summary>
                /// Seeks to offset, then copies in chunks of up to 64 KB until length bytes are
                /// written or the file ends. For a length of 150000, the reads are 65536, 65536 and
                /// 18928 bytes; the int cast is reached only when the remaining length fits in the
                /// buffer.
                /// </summary>
                private void SendResponseFromFileStream(FileStream f, long offset, long length)
                {
                    f.Position = offset;

                    byte[] fileBytes = new byte[64 * 1024];
                    while (length > 0)
                    {
                        int bytesToRead = (length > fileBytes.Length) ? fileBytes.Length : (int)length;
                        int bytesRead = f.Read(fileBytes, 0, bytesToRead);
                        // If the file ends before length bytes are read, copying stops with
                        // whatever has already been sent.
                        if (bytesRead == 0)
                            return;

                        _connection.Write(fileBytes, 0, bytesRead);
                        length -= bytesRead;
                    }
                }

                public override void FlushResponse(bool finalFlush)
                {
                    // do nothing because buffering is taken care of by the connection.
                }

                public override void EndOfRequest()
                {
                }

                /// <summary>
                /// Any value of the HTTPS variable makes the request count as secure; only an
                /// absent variable makes it insecure.
                /// </summary>
                public override bool IsSecure()
                {
                    // this is important since some ASP.Net features
                    // like forms authentication only work when this
                    // returns true.
                    //
                    // The HTTPS server variable is set for secured requests,
                    // so it is used rather than the protocol (http/https)
                    //
                    return _request.ServerVars["HTTPS"] != null;
                }
            }
        }

        #endregion
    }
}
