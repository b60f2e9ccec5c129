// Stand-in for the maker's portal, which can't be had: answers the service's latest-version check
// (Fensatix.Interact.Portal.LatestVersionRequest) and nothing else.
//   mono Portal.exe PREFIX LATEST_VERSION [DESCRIPTION]      e.g. http://127.0.0.1:8095/ 2.0.0.0
// GET <prefix>latestversion?product=…&version=… is answered with the JSON the request reads; an
// upgrade is available only when the asked version is lower than LATEST_VERSION.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Portal
{
    internal static class Program
    {
        [DataContract]
        private sealed class LatestVersion
        {
            [DataMember] public bool UpgradeAvailable;
            [DataMember] public string UpgradeVersion;
            [DataMember] public string Description;
            [DataMember] public string AdditionalInfo;
        }

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Portal.exe PREFIX LATEST_VERSION [DESCRIPTION]");
                return 2;
            }
            var latest = Version.Parse(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Portal stand-in listening on {0}, latest version {1}", args[0], latest);
            while (true)
            {
                var context = listener.GetContext();
                Version asked;
                if (!context.Request.Url.AbsolutePath.EndsWith("/latestversion")
                    || !Version.TryParse(context.Request.QueryString["version"], out asked))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                var answer = new LatestVersion
                {
                    UpgradeAvailable = asked < latest,
                    UpgradeVersion = latest.ToString(),
                    Description = args.Length > 2 ? args[2] : string.Empty,
                    AdditionalInfo = string.Empty
                };
                var body = new MemoryStream();
                new DataContractJsonSerializer(typeof(LatestVersion)).WriteObject(body, answer);
                context.Response.ContentType = "application/json";
                context.Response.Close(body.ToArray(), false);
                Console.WriteLine("{0} {1}: upgrade available {2}", context.Request.QueryString["product"], asked, answer.UpgradeAvailable);
            }
        }
    }
}
