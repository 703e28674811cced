/*
 * Legacy mirror project type that adds nothing to what it inherits from WebripperProject.
 */
using System;

namespace Garsalix.Net.NCollector.Core.Import
{
    [Serializable]
    public class MirrorProject : WebripperProject
    {
    }
}
