/*
 * Drives a server through ServerFolder with HTTP requests and commands, and checks the text that
 * each ASP.NET page returns. Page builds the block that a Default.aspx response is expected to
 * contain, so the asserts can match its request number, query name, path and posted field. The
 * tests cover four cases: one application serving GET and POST, mapping and stopping application
 * domains, the start error when the hosting library is not in the GAC, and the checks on
 * appdomain_map.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>ASP.NET pages served through the hosting library's web handler, from the server's stand-in.</summary>
    public class WebTests
    {
        const string OK = "HTTP/1.1 200 OK";

        /// <summary>
        /// Joins the four fields in a fixed order, each ending in a newline, with field empty by
        /// default. For example, Page(2, "", "/app/Default.aspx", "hello") gives
        /// "request=2\nname=\npath=/app/Default.aspx\nfield=hello\n".
        /// </summary>
        static string Page(int request, string name, string path, string field = "")
        {
            return "request=" + request + "\nname=" + name + "\npath=" + path + "\nfield=" + field + "\n";
        }

        [Fact]
        public void GetAndPostAreServedByTheSameApplication()
        {
            using (var server = new ServerFolder(libraryInGac: true))
            {
                var output = server.RunAndExpect(
                    "http GET /app/Default.aspx?name=joe", OK,
                    "http POST /app/Default.aspx field=hello", OK,
                    "http GET /app/sub/Info.aspx", OK);
                Assert.Contains(Page(1, "joe", "/app/Default.aspx"), output);
                // The POST sends no name, so name is empty. Its request number 2 follows the GET's
                // 1, which shows that both requests reached the same running application.
                Assert.Contains(Page(2, "", "/app/Default.aspx", "hello"), output);
                Assert.Contains("path=/app/sub/Info.aspx\napplication=/app\n", output);
            }
        }

        [Fact]
        public void MappedApplicationsServeAndStop()
        {
            using (var server = new ServerFolder(libraryInGac: true))
            {
                var output = server.RunAndExpect(
                    "appdomain_map('/vpath', '" + Path.Combine(server.Root, "app") + "')", "NULL",
                    "http GET /vpath/Default.aspx?name=v1", OK,
                    "http GET /app/Default.aspx?name=a1", OK,
                    "http GET /app/Default.aspx?name=a2", OK,
                    "appdomain_stop('/app')", "NULL",
                    "http GET /app/Default.aspx?name=a3", OK,
                    "http GET /vpath/Default.aspx?name=v2", OK,
                    "appdomain_stop()", "NULL",
                    "http GET /app/Default.aspx?name=a4", OK);
                Assert.Contains(Page(1, "v1", "/vpath/Default.aspx"), output);
                Assert.Contains(Page(2, "a2", "/app/Default.aspx"), output);
                // After appdomain_stop('/app') the number for /app starts again at 1, while
                // /vpath, checked next, goes on to 2.
                Assert.Contains(Page(1, "a3", "/app/Default.aspx"), output);
                Assert.Contains(Page(2, "v2", "/vpath/Default.aspx"), output);
                Assert.Contains(Page(1, "a4", "/app/Default.aspx"), output);
            }
        }

        [Fact]
        public void WithoutTheLibraryInTheGacTheApplicationCannotStart()
        {
            using (var server = new ServerFolder())
            {
                var output = server.Run("http GET /app/Default.aspx");
                Assert.Contains("HTTP/1.1 500 Internal Error", output);
                Assert.Contains("[Error] Unable to start the Web Application in " + Path.Combine(server.Root, "app"), output);
                Assert.Contains("[Error]   Reason: The assembly Virtuoso.Hosting.dll should be installed in the GAC.", output);
            }
        }

        [Fact]
        public void MapIsForDbaWithTwoArguments()
        {
            using (var server = new ServerFolder())
            {
                // With dba off, mapping is refused with an access error; with dba on, a call with
                // one argument is rejected for its argument count.
                server.RunAndExpect(
                    "dba off", null,
                    "appdomain_map('/x', '/y')", "*** Error 42000: IL001: System.UnauthorizedAccessException in appdomain_map: …",
                    "dba on", null,
                    "appdomain_map('/x')", "*** Error 42000: IL001: System.ArgumentException in appdomain_map: invalid number of arguments passed to appdomain_map");
            }
        }
    }
}
