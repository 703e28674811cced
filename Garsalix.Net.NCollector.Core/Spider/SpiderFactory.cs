/*
 * Picks the spider class from a project's type. Offline-browser and mirror projects get their own
 * spiders, every other project gets a FileRipSpider, and a null project gives null.
 */
using NCollectorStudio.ProjectSchema.v01;
using System.Linq;

namespace Garsalix.Net.NCollector.Core.Spider
{
	public static class SpiderFactory
	{
		public static WebripperSpider CreateSpiderFromProject(ProjectSchema project, SpiderRunMode runMode)
		{
			if (project != null)
			{
				if (project.ProjectType == SchemaProjectType.OfflineBrowser)
				{
					return new OfflineBrowseSpider(project, runMode);
				}
				if (project.ProjectType == SchemaProjectType.Mirror)
				{
					return new MirrorSpider(project, runMode);
				}
				if (project.IsSearch())
				{
					// A search project is first configured by the provider whose name matches;
					// with no match, it is used unchanged.
					var provider = Search.SearchProviderManager.Instance.Providers.FirstOrDefault(candidate => candidate.ProviderName == project.ProviderName);
					if (provider != null)
					{
						provider.ConfigureProject(project);
					}
				}
				return new FileRipSpider(project, runMode);
			}
			return null;
		}
	}
}
