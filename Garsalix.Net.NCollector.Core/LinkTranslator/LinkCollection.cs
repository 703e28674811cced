/*
 * Maps absolute addresses to downloaded SessionLinks and turns a link found in a page into a
 * relative path to its local copy. Add fills the map, and the first entry for an address wins.
 * TranslateLinks resolves a link against the document's source, response or request address and
 * strips the fragment for the lookup. It then calls the setter with the relative path from the
 * task's logical parent, plus the fragment, but only when the matched target may be translated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garsalix.Utils;
using NCollectorStudio.Repository.Core;

namespace Garsalix.Net.NCollector.Core.LinkTranslator
{
    public class LinkCollection
    {
        private readonly Dictionary<string, SessionLink> _fullUriToLinkDict;

        public LinkCollection()
        {
            _fullUriToLinkDict = new Dictionary<string, SessionLink>();
        }

        /// <summary>
        /// When set, this hook replaces the local-file check.
        /// </summary>
        public Func<SessionLink, bool> CanTranslateLinkFunc; // used to enable unit testability

        public SessionLink GetMatchedLink(string fullyParsedAddress)
        {
            SessionLink match = null;
            // Keys are compared as exact strings with the default comparer, so addresses that
            // differ only in case do not match.
            if (_fullUriToLinkDict != null && _fullUriToLinkDict.ContainsKey(fullyParsedAddress))
            {
                match = _fullUriToLinkDict[fullyParsedAddress];
            }
            return match;
        }

        public void Add(string absoluteUri, SessionLink link)
        {
            // A second Add for the same address is ignored; the first link stays.
            if (!_fullUriToLinkDict.ContainsKey(absoluteUri))
            {
                _fullUriToLinkDict.Add(absoluteUri, link);
            }
        }

        public delegate void SetTranslatedLink(string translatedLink);

        /// <summary>
        /// Returns true only when the setter was called.
        /// </summary>
        public bool TranslateLinks(TranslationTask task, string originalLink, SetTranslatedLink setter, bool relativeToSource = false)
        {
            if (TranslationUtils.IsMailToLink(originalLink))
            {
                return false;
            }

            // If document link. especially stylesheet links are relative to source url UrlUtil, would not be able to resolve since its parsed folders will miss atleast one - thats one string resolved by automatic dom model earlier (one level)
            Uri fullyParsedAddress;
            // relativeToSource has no effect when the document has no source URI.
            if (relativeToSource && !string.IsNullOrEmpty(task.DocumentLink.SourceUri))
            {
                fullyParsedAddress = UrlUtil.ResolveAbsoluteUri(originalLink, new Uri(task.DocumentLink.SourceUri));
            }
            else
            {
                // The response address is preferred over the request address, so a redirected page
                // resolves links against the address it was served from.
                fullyParsedAddress = UrlUtil.ResolveAbsoluteUri(originalLink, task.DocumentLink.ResponseUri != null ? task.DocumentLink.ResponseUri : new Uri(task.DocumentLink.RequestUri));
            }


            if (fullyParsedAddress == null || !UrlUtil.ValidateValidAbsoluteUri(fullyParsedAddress))
            {
                return false;
            }

            string strippedAddress = fullyParsedAddress.AbsoluteUri;
            string fragment = string.Empty;
            if (!string.IsNullOrEmpty(fullyParsedAddress.Fragment))
            {
                fragment = fullyParsedAddress.Fragment;
                strippedAddress = new UriBuilder(fullyParsedAddress) { Fragment = "" }.Uri.AbsoluteUri;
            }

            SessionLink targetedLink = GetMatchedLink(strippedAddress);
            if (targetedLink != null && CanTranslateLink(targetedLink))
            {
                // The relative path starts from the logical parent's file, which can differ from
                // the document being scanned.
                setter(TranslationUtils.TranslateAddress(task.LogicalParentLink.LocalFullPath, targetedLink.LocalFullPath, fragment));
                return true;
            }
            return false;
        }

        private bool CanTranslateLink(SessionLink linkMatch)
        {
            if (CanTranslateLinkFunc != null)
            {
                return CanTranslateLinkFunc(linkMatch);
            }
            // A target counts as translatable only when it has a local path and that file exists.
            return (!string.IsNullOrEmpty(linkMatch.LocalFullPath) && File.Exists(linkMatch.LocalFullPath));
        }
    }
}
