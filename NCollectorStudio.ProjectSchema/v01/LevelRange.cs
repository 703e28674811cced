/*
 * Parses a level expression such as "1,3-5,7-" into single levels and inclusive ranges, keeping
 * the original text for display, and tests levels against it. That example yields {1}, [3,5] and
 * [7, int.MaxValue], so levels 1, 4 and 100 match while 2 and 6 do not. An expression with no
 * ranges matches every level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NCollectorStudio.ProjectSchema.v01
{
    public struct LevelRange
    {
        /// <summary>
        /// Null in default(LevelRange); copies of the struct share this same list.
        /// </summary>
        private List<Range> _ranges;

        private string _originalInput;
        public string OriginalInput
        {
            get { return _originalInput; }
            set { _originalInput = value; }
        }

        /// <summary>
        /// Returns the stored input, which is null for a default value.
        /// </summary>
        public override string ToString()
        {
            return OriginalInput;
        }

        public static LevelRange Parse(string inputString)
        {
            var levelRange = new LevelRange {_ranges = new List<Range>(), _originalInput = inputString};

            // Null or empty input keeps an empty list, so IsWithin accepts every level.
            if (string.IsNullOrEmpty(inputString))
            {
                return levelRange;
            }

            foreach (var part in inputString.Trim().Split(','))
            {
                // An empty part ("1,,2" or a trailing comma) fails to parse and throws, as does a
                // negative like "-1", which splits to an empty start.
                var rangeParts = part.Trim().Split('-');

                if (rangeParts.Length == 1)
                {
                    int startLevel;
                    if (!int.TryParse(rangeParts[0].Trim(), out startLevel))
                    {
                        throw new ProjectConfigurationException(string.Format("Unable to parse level range expression \"{0}\".", part));
                    }

                    levelRange._ranges.Add(new Range(startLevel));
                } 
                else if (rangeParts.Length == 2)
                {
                    int startLevel;
                    if (!int.TryParse(rangeParts[0].Trim(), out startLevel))
                    {
                        throw new ProjectConfigurationException(string.Format("Unable to parse level range expression \"{0}\".", part));
                    }

                    // A missing end, as in "7-", runs to int.MaxValue.
                    if (string.IsNullOrEmpty(rangeParts[1].Trim()))
                    {
                        levelRange._ranges.Add(new Range(startLevel, int.MaxValue));
                        continue;
                    }

                    int toLevel;
                    if (!int.TryParse(rangeParts[1].Trim(), out toLevel) )
                    {
                        throw new ProjectConfigurationException(string.Format("Unable to parse level range expression \"{0}\".", part));
                    }
                    // The start is not checked against the end, so "5-3" never matches.
                    levelRange._ranges.Add(new Range(startLevel, toLevel));
                }
                else
                {
                    // Two or more dashes, as in "1-2-3", are rejected.
                    throw new ProjectConfigurationException(string.Format("Unable to parse level range expression \"{0}\". Expressions should contain numbers or a single range separator", part));
                }
            }

            return levelRange;
        }

        public bool IsWithin(int level)
        {
            if (this._ranges == null || this._ranges.Count == 0)
            {
                return true;
            }

            return this._ranges.Any(currentRange => currentRange.IsWithin(level));
        }

        /// <summary>
        /// Holds one level or an inclusive span; a null _toLevel means a single level, which the
        /// one-argument constructor gets by chaining to this().
        /// </summary>
        struct Range
        {
            private readonly int _startLevel;
            private int? _toLevel;

            public Range(int startLevel) : this()
            {
                _startLevel = startLevel;
            }

            public Range(int startLevel, int toLevel)
            {
                _startLevel = startLevel;
                _toLevel = toLevel;
            }

            public bool IsWithin(int level)
            {
                if (_toLevel != null)
                {
                    return level >= _startLevel && level <= _toLevel.Value;
                }

                return _startLevel == level;
            }
        }
    }
}
