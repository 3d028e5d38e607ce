/*
 * Starts an HttpService on a free loopback port on a background thread and checks, through an
 * HttpClient, that requests go to handlers by both method and exact path, with the query string
 * not counted. Handlers write their body through Answer. A handler that throws must produce a 500
 * without stopping the service. Any pair of method and path with no handler must get a 404 whose
 * body is "not found 404".
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AccessExport.Components;
using NUnit.Framework;

namespace AccessExport
{
    [TestFixture]
    public class HttpServiceTests
    {
        /// <summary>
        /// Writes only the UTF-8 body to the response stream; it does not set the status code or
        /// close the response.
        /// </summary>
        private static void Answer(HttpListenerContext context, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        [Test]
        public void RoutesByMethodAndExactPath()
        {
            // Binding to port 0 makes the OS pick an unused port, and stopping the listener right
            // away frees that port for HttpService to bind.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            var service = new HttpService("127.0.0.1", port.ToString());
            service.GET("/get", c => Answer(c, "got"));
            service.POST("/post", c => Answer(c, "posted"));
            service.GET("/fail", c => throw new System.InvalidOperationException("handler failed"));
            // IsBackground lets the test process exit even while this thread is still running
            // Start.
            new Thread(service.Start) { IsBackground = true }.Start();

            using (var client = new HttpClient { BaseAddress = new System.Uri("http://127.0.0.1:" + port) })
            {
                // Each failed connection is retried after 100 ms while i is below 50, which allows
                // about five seconds in all; at i = 50 the filter is false and the
                // HttpRequestException reaches the test.
                HttpResponseMessage Send(HttpMethod method, string path)
                {
                    for (var i = 0; ; i++)
                    {
                        try
                        {
                            return client.Send(new HttpRequestMessage(method, path));
                        }
                        catch (HttpRequestException) when (i < 50)
                        {
                            // The listener is still starting.
                            Thread.Sleep(100);
                        }
                    }
                }
                string Body(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

                Assert.That(Body(Send(HttpMethod.Get, "/get?x=1")), Is.EqualTo("got"));
                Assert.That(Body(Send(HttpMethod.Post, "/post")), Is.EqualTo("posted"));
                // A handler that throws gets a 500, and the service goes on serving.
                Assert.That(Send(HttpMethod.Get, "/fail").StatusCode, Is.EqualTo(HttpStatusCode.InternalServerError));
                Assert.That(Body(Send(HttpMethod.Get, "/get")), Is.EqualTo("got"));
                // These cover an unknown path and each registered path sent with the other method,
                // so a route matches only when method and path both agree.
                foreach (var (method, path) in new[] { (HttpMethod.Get, "/missing"), (HttpMethod.Get, "/post"), (HttpMethod.Post, "/get") })
                {
                    var r = Send(method, path);
                    Assert.That(r.StatusCode, Is.EqualTo(HttpStatusCode.NotFound));
                    Assert.That(Body(r), Is.EqualTo("not found 404"));
                }
            }
        }
    }
}
