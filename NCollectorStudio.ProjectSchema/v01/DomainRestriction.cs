/*
 * A domain rule: a URI expression, include or exclude, the covered levels and whether embedded
 * resources count.
 */
namespace NCollectorStudio.ProjectSchema.v01
{
    public class DomainRestriction
    {
        public DomainRestriction()
        {
        }

        public DomainRestriction(string uriExpression)
        {
            UriExpression = uriExpression;
        }

        public IncludeExclude IncludeExclude { get; set; }

        public string UriExpression { get; set; }

        /// <summary>
        /// Left unset, it holds no ranges and matches every level.
        /// </summary>
        public LevelRange Level { get; set; }

        public bool EnabledForEmbedded { get; set; }
    }
}
