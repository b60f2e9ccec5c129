// Stand-in for Microsoft.Web.Administration's Application (IIS's management library is not to be
// had): one <application> of a site in applicationHost.config.
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class Application
    {
        internal Application(XElement application, string defaultPool)
        {
            Path = (string)application.Attribute("path");
            ApplicationPoolName = (string)application.Attribute("applicationPool") ?? defaultPool;
        }

        public string Path { get; private set; }

        public string ApplicationPoolName { get; private set; }
    }
}
