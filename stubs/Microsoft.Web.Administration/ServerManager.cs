// Stand-in for Microsoft.Web.Administration's ServerManager (IIS's management library is not to be
// had): reads the sites of IIS's configuration file applicationHost.config.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager
    {
        private readonly string configPath;
        private SiteCollection sites;

        public ServerManager()
        {
            configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                      "inetsrv", "config", "applicationHost.config");
        }

        /// <summary>
        /// The sites of the configuration file, read on first use; none when the file is missing.
        /// </summary>
        public SiteCollection Sites
        {
            get
            {
                if (sites == null)
                {
                    sites = File.Exists(configPath)
                        ? new SiteCollection(XDocument.Load(configPath).Root
                                                      .Elements("system.applicationHost")
                                                      .Elements("sites"))
                        : new SiteCollection(Enumerable.Empty<XElement>());
                }
                return sites;
            }
        }
    }
}
