/*
 * Serves HTTP requests by sending each one to a delegate registered for its method and exact URL
 * path. GET and POST add routes to a two-level dictionary keyed by method, then by path. Start
 * binds the prefix and loops without end, handing each accepted context to a thread-pool worker.
 * The worker looks up the route, then either runs the delegate or writes a 404, and in every case
 * closes the response. Start does not return, so all routes must be registered before it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace AccessExport.Components
{
    class HttpService
    {
        private readonly string addr = "";
        private readonly HttpListener listener;
        /// <summary>
        /// The outer key is the HTTP method as sent and the inner key is the URL path. Both lookups
        /// are exact and case-sensitive, so "/users" and "/users/" are different routes.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Process>> processList;

        public HttpService(string ip, string port)
        {
            addr = "http://" + ip + ":" + port + "/";
            listener = new HttpListener();
            listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;

            processList = new Dictionary<string, Dictionary<string, Process>>()
            {
                { "GET", new Dictionary<string, Process> { } },
                { "POST", new Dictionary<string, Process> { } },
                { "OPTION", new Dictionary<string, Process> { } },
                { "PUT", new Dictionary<string, Process> { } },
                { "DELETE", new Dictionary<string, Process> { } },
            };

        }

        public void Start()
        {
            listener.Prefixes.Add(addr);
            listener.Start();
            // These limits apply to the thread pool of the whole process, not only to this
            // listener.
            ThreadPool.SetMaxThreads(1000, 1000);
            ThreadPool.SetMinThreads(10, 10);

            var running = true;
            while (running)
            {
                // GetContext blocks until a request arrives. The context is passed as the work
                // item's state, so the loop can accept the next request at once.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessHandler), listener.GetContext());
            }
        }

        private void ProcessHandler(object o){
            // The state is always the context queued by Start.
            var context = o as HttpListenerContext;
            HttpListenerRequest req = context.Request;
            HttpListenerResponse resp = context.Response;
            resp.Headers.Set("Server", "Bellelin WEB Serivce 1.0");

            String path = req.Url.AbsolutePath;
            Console.WriteLine(path);
            // A method with no entry, or a path with no delegate for that method, gets 404 with a
            // plain-text body.
            if (!processList.ContainsKey(req.HttpMethod) || !processList[req.HttpMethod].ContainsKey(path))
            {
                resp.StatusCode = (int)HttpStatusCode.NotFound;
                var result = Encoding.UTF8.GetBytes("not found 404");
                resp.OutputStream.Write(result, 0, result.Length);
            }
            else
            {
                // A handler that throws, such as on a database error, gets a 500; the response is
                // still closed below and the service goes on.
                try
                {
                    processList[req.HttpMethod][path](context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    resp.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
            }
            Console.WriteLine(String.Format("{0}:{1}", req.HttpMethod, req.Url));
            // Closing here sends the response whether the handler succeeded, threw or was never
            // found.
            resp.OutputStream.Close();
            resp.Close();
        }

        public void GET(string path, Process func)
        {
            processList["GET"][path] = func;
        }

        public void POST(string path, Process func)
        {
            processList["POST"][path] = func;
        }

    }
}
