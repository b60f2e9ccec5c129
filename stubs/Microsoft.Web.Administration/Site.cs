// Stand-in for Microsoft.Web.Administration's Site (IIS's management library is not to be had):
// one <site> of applicationHost.config with its bindings and applications.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class Site
    {
        internal Site(XElement site, XElement sitesSection)
        {
            Name = (string)site.Attribute("name");
            Bindings = site.Elements("bindings").Elements("binding")
                           .Select(binding => new Binding(binding))
                           .ToList();

            // An application without its own pool uses the site's default, else that of all sites.
            string defaultPool = (string)site.Elements("applicationDefaults").Attributes("applicationPool").FirstOrDefault()
                                 ?? (string)sitesSection.Elements("applicationDefaults").Attributes("applicationPool").FirstOrDefault();
            Applications = site.Elements("application")
                               .Select(application => new Application(application, defaultPool))
                               .ToList();
        }

        public string Name { get; private set; }

        public IList<Binding> Bindings { get; private set; }

        public IList<Application> Applications { get; private set; }
    }
}
