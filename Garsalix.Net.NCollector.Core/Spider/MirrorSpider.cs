/*
 * Mirror spider that adds nothing to the base spider's behaviour.
 */
using NCollectorStudio.ProjectSchema.v01;

namespace Garsalix.Net.NCollector.Core.Spider
{
	public class MirrorSpider : WebripperSpider
	{
		public MirrorSpider(ProjectSchema project, SpiderRunMode runMode)
			: base(project, runMode)
		{
		}
	}
}
