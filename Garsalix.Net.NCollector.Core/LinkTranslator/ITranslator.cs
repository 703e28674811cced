/*
 * Contract for rewriting a translation task's links to local targets.
 */
namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public interface ITranslator
    {
        void TranslateToLocal(TranslationTask task, LinkCollection linkCollection);

        bool LinksRelativeToSource { get; }
    }
}
