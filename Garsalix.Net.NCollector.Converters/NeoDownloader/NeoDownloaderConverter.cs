/*
 * Turns an INI-style text configuration into a ProjectSchema. Convert reads the text line by line,
 * remembers the current bracketed section, and splits every other line on '=' into a key and a
 * value. Recognized keys set the project name, start URLs with their domain restrictions, the
 * level limit, and include or exclude keyword filters. Size and dimension values are collected in
 * locals and applied only after the last line. Defaults set before parsing, such as the photo
 * extensions from WebripperConfiguration.Instance, stay in place unless a key replaces them.
 */
using Garsalix.Net.NCollector.ConfigurationRepository;
using Garsalix.Utils;
using NCollectorStudio.ProjectSchema.v01;
using System;
using System.Collections.Generic;
using System.IO;

namespace Garsalix.Net.NCollector.Converters.NeoDownloader {
    public class NeoDownloaderConverter {
        public ProjectSchema Convert(string configuration) {
            ProjectSchema project = new ProjectSchema();
            // The default depth is 1, replaced only by a ScanDepth value that parses as an int.
            project.LevelLimit = 1;
            foreach (string extension in WebripperConfiguration.Instance.PhotoExtensions) {
                project.DownloaderOptions.AddExtension(extension);
            }
            // Nothing in the configuration changes these two options.
            project.DownloaderOptions.FlatFolderStructure = true;
            project.DownloaderOptions.IgnoreLevelLimitForMatchingExtensions = true;

            // A fresh list, so every keyword filter comes from this configuration alone.
            project.KeywordFilters = new List<KeywordFilter>();
            using (StringReader stringReader = new StringReader(configuration)) {
                string section = "";
                // These stay null unless a positive value is read, and null is passed on unchanged
                // to the setters after the loop.
                int? minWidth = null;
                int? minHeight = null;
                long? minSize = null;
                long? maxSize = null;
                // Peek returns -1 once the text is used up, which ends the loop.
                while (stringReader.Peek() >= 0) {
                    string line = stringReader.ReadLine();
                    // Blank lines are skipped, so line[0] below always exists.
                    if (!string.IsNullOrEmpty(line)) {
                        if (line[0] == '[') {
                            // Trim strips every leading and trailing bracket, so "[General]" gives
                            // "General"; keys before any header keep the empty section and match
                            // no branch.
                            section = line.Trim('[', ']');
                        } else {
                            // Keys and values are not trimmed, so "Title = x" has the key "Title "
                            // and matches nothing.
                            string[] entry = line.Split('=');
                            // A value that itself holds '=' splits into three or more parts, so
                            // "URL1=a=b" is dropped entirely.
                            if (entry.Length == 2) {
                                string key = entry[0];
                                string value = entry[1];
                                if (section == "General") {
                                    if (key == "Title") {
                                        project.Name = Uri.UnescapeDataString(value);
                                    }
                                } else if (section == "StartingAddresses") {
                                    if (key.StartsWith("URL")) {
                                        string url = Uri.UnescapeDataString(value);
                                        // Braces in the decoded URL become square brackets, e.g.
                                        // "{1-5}" becomes "[1-5]".
                                        url = url.Replace('{', '[').Replace('}', ']');
                                        project.AddUrl(url);
                                        string restrictionFormat = UrlUtil.GetRestrictionFormatFromUrl(url);
                                        // A domain restriction is added only when the helper
                                        // returns a non-empty format.
                                        if (!string.IsNullOrEmpty(restrictionFormat)) {
                                            project.AddDomainRestriction(new DomainRestriction(restrictionFormat));
                                        }
                                    }
                                } else if (section == "ScanSettings") {
                                    if (key.Equals("ScanDepth")) {
                                        int scanDepth = 0;
                                        // A non-numeric depth leaves the previous limit in place.
                                        if (int.TryParse(value, out scanDepth)) {
                                            project.LevelLimit = scanDepth;
                                        }
                                    }
                                } else if (section == "UrlFilters") {
                                    // The count keys are tested first because
                                    // "ExcludeFiltersCount" also starts with "ExcludeFilter" and
                                    // would otherwise be added as a keyword; "RestrictiveFilters"
                                    // is caught the same way before the "RestrictiveFilter" prefix
                                    // test.
                                    if (key.Equals("ExcludeFiltersCount")) {
                                    } else if (key.Equals("RestrictiveFiltersCount")) {
                                    } else if (key.StartsWith("ExcludeFilter")) {
                                        // Each numbered exclude entry becomes an exclude filter on
                                        // the complete URL.
                                        string keyword = Uri.UnescapeDataString(value);
                                        project.KeywordFilters.Add(new KeywordFilter() {
                                            Keyword = keyword,
                                            IncludeExclude = IncludeExclude.Exclude,
                                            FilterMode = UrlMode.All,
                                            UrlFragment = UrlFragment.Complete
                                        });
                                    } else if (key.Equals("RestrictiveFilters")) {
                                    } else if (key.StartsWith("RestrictiveFilter")) {
                                        // Restrictive entries mirror the exclude case but include
                                        // instead.
                                        string keyword = Uri.UnescapeDataString(value);
                                        project.KeywordFilters.Add(new KeywordFilter() {
                                            Keyword = keyword,
                                            IncludeExclude = IncludeExclude.Include,
                                            FilterMode = UrlMode.All,
                                            UrlFragment = UrlFragment.Complete
                                        });
                                    }
                                } else if (section == "SizeFilters") {
                                    if (key == "MinSize") {
                                        // Convert.ToInt64 throws on non-numeric text, which aborts
                                        // the whole conversion; zero or a negative value leaves
                                        // the limit unset.
                                        long size = System.Convert.ToInt64(value);
                                        if (size > 0) {
                                            minSize = size;
                                        }
                                    } else if (key == "MaxSize") {
                                        long size = System.Convert.ToInt64(value);
                                        if (size > 0) {
                                            maxSize = size;
                                        }
                                    } else if (key == "MinWidth") {
                                        int width = System.Convert.ToInt32(value);
                                        if (width > 0) {
                                            minWidth = width;
                                        }
                                    } else if (key == "MinHeight") {
                                        int height = System.Convert.ToInt32(value);
                                        if (height > 0) {
                                            minHeight = height;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Applied once after all lines, so key order inside a section does not matter, and
                // a later positive value overwrites an earlier one.
                project.SetSizeRestriction(minSize, maxSize);
                // Only the minimums are read from the configuration, so the last two limits are
                // always null.
                project.SetImageDimensionRestriction(minWidth, minHeight, null, null);
            }
            return project;
        }
    }
}
