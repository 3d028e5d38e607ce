/*
 * Declares a callback type that handles one HttpListenerContext and returns nothing.
 */
using System.Net;

namespace AccessExport.Components
{
    public delegate void Process(HttpListenerContext context);
}
