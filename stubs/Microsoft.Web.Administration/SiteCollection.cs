// Stand-in for Microsoft.Web.Administration's SiteCollection (IIS's management library is not to be
// had): the <site> entries of applicationHost.config's <sites> section, found by name.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class SiteCollection
    {
        private readonly List<Site> sites;

        internal SiteCollection(IEnumerable<XElement> sitesSections)
        {
            sites = sitesSections.SelectMany(section => section.Elements("site")
                                                               .Select(site => new Site(site, section)))
                                 .ToList();
        }

        /// <summary>The site of that name, or null.</summary>
        public Site this[string name]
        {
            get { return sites.FirstOrDefault(site => site.Name == name); }
        }
    }
}
