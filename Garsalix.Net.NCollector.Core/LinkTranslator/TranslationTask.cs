/*
 * Pairs the document being scanned with the link whose local file translated paths are made
 * relative to. The one-argument constructor uses the document for both; the two-argument form lets
 * links found in one file be written relative to another.
 */
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public sealed class TranslationTask
    {
        private readonly SessionLink _documentLink;
        private readonly SessionLink _logicalParentLink;
        public TranslationTask(SessionLink documentLink)
        {
            _documentLink = documentLink;
            _logicalParentLink = documentLink;
        }

        public TranslationTask(SessionLink documentLink, SessionLink logicalParentLink)
        {
            _documentLink = documentLink;
            _logicalParentLink = logicalParentLink;
        }


        public SessionLink DocumentLink
        {
            get { return _documentLink; }
        }

        public SessionLink LogicalParentLink
        {
            get { return _logicalParentLink; }
        }

    }
}
