namespace Virtuoso.Hosting.Web
{
    /// <summary>
    /// Defines the interface through which the VOS HTTP server communicates with the ASP.NET application.
    /// </summary>
    internal interface IRequestHandler
    {
        /// <summary>
        /// Start the web application.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the web application.
        /// </summary>
        void Stop();

        /// <summary>
        /// Handle incoming request.
        /// </summary>
        void Handle(RequestData request);

        /// <summary>
        /// Get the virtual path to this web application.
        /// </summary>
        string VirtualPath { get; }

        /// <summary>
        /// Get the physical root path to this web application's virtual root.
        /// </summary>
        string PhysicalPath { get; }
    }
}
