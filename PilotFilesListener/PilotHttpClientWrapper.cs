/*
 * Creates the HTTP client from a url and an optional proxy, passing false as the base's third
 * argument.
 */
using System.Net;
using Ascon.Pilot.Server.Api;

namespace PilotFilesListener
{
    internal class PilotHttpClientWrapper : HttpPilotClient
    {
        public PilotHttpClientWrapper(string url, IWebProxy proxy = null) 
            : base(url, proxy, false)
        {
        }
    }
}
