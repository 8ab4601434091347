/*
 * Gives the fixed local address, on port 8733, and the endpoint name of the service's WCF host;
 * each read of ServiceUri builds a new Uri.
 */
using System;

namespace Torritix.Services.PHome.Console.Common
{
    /// <summary>
    /// Where the service's WCF endpoint listens.
    /// </summary>
    public static class HostedService
    {
        public static Uri ServiceUri
        {
            get { return new Uri("http://localhost:8733/Torritix/PhomePluginWCFService/"); }
        }

        public static string ServiceEndpoint
        {
            get { return "PhomePluginWCFService"; }
        }
    }
}
