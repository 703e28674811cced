/*
 * Legacy offline-browse project type: a mirror project with no settings of its own.
 */
using System;

namespace Garsalix.Net.NCollector.Core.Import
{
    [Serializable]
    public class OfflineBrowseProject : MirrorProject
    {
       
    }
}
