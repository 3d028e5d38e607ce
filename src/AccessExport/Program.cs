using System;
using AccessExport.Components;

namespace AccessExport
{
    class Program
    {
        /// <summary>
        /// Serves on the address and port given as the two arguments, 127.0.0.1 and 8080 when they
        /// are not given. No handler is registered, so every request is answered 404.
        /// </summary>
        static void Main(string[] args)
        {
            var ip = args.Length > 0 ? args[0] : "127.0.0.1";
            var port = args.Length > 1 ? args[1] : "8080";
            var service = new HttpService(ip, port);
            Console.WriteLine("listen on http://" + ip + ":" + port + "/");
            service.Start();
        }
    }
}
