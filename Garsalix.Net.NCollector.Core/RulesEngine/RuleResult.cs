/*
 * Carries a rule's outcome as a read-only pair of a boolean result and a status text, both fixed
 * at construction; the default value holds false and null.
 */
namespace Garsalix.Net.NCollector.Core.RulesEngine
{
    public struct RuleResult
    {
        public RuleResult(bool result, string statusText)
        {
            _result = result;
            _statusText = statusText;
        }

        public bool Result
        {
            get { return _result; }
        }

        public string StatusText
        {
            get { return _statusText; }
        }

        private bool _result;
        private string _statusText;
    }
}
