// Stand-in for the automation paths of the host maker's plug-in common library: a path of rules
// from a window's element down its accessibility tree.
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common
{
    /// <summary>A control type and, optionally, a test of the element.</summary>
    public class AutomationNodeRule
    {
        private readonly Func<AutomationElement, bool> _test;

        public AutomationNodeRule(ControlType controlType, Func<AutomationElement, bool> test = null)
        {
            ControlType = controlType;
            _test = test;
        }

        public ControlType ControlType { get; }

        public bool IsMatch(AutomationElement element) =>
            element.Current.ControlType == ControlType && (_test == null || _test(element));
    }

    /// <summary>
    /// Rules from the window down: the first matches the window's own element, each later one a
    /// child of the element the one before matched; when a branch fails lower down, the next
    /// sibling is tried.
    /// </summary>
    public class AutomationPath
    {
        private readonly AutomationNodeRule[] _rules;
        private readonly ILogger _logger;
        private readonly bool _logSteps;

        public AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool logSteps)
        {
            _rules = rules;
            _logger = logger;
            _logSteps = logSteps;
        }

        /// <summary>The element the last rule matched, or null.</summary>
        public AutomationElement GetElement(IntPtr windowHandle)
        {
            try
            {
                var window = AutomationElement.FromHandle(windowHandle);
                var element = _rules[0].IsMatch(window) ? Find(window, 1) : null;
                if (element == null)
                {
                    _logger.LogDebug("No element of window {WindowHandle} follows the path.", windowHandle);
                }

                return element;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not walk the tree of window {WindowHandle}.", windowHandle);
                return null;
            }
        }

        /// <summary>The name of the element the path ends on, or null.</summary>
        public string GetNameValue(IntPtr windowHandle) => GetElement(windowHandle)?.Current.Name;

        private AutomationElement Find(AutomationElement parent, int ruleIndex)
        {
            if (ruleIndex == _rules.Length)
            {
                return parent;
            }

            var walker = TreeWalker.RawViewWalker;
            for (var child = walker.GetFirstChild(parent); child != null; child = walker.GetNextSibling(child))
            {
                if (!_rules[ruleIndex].IsMatch(child))
                {
                    continue;
                }

                if (_logSteps)
                {
                    _logger.LogDebug("Rule {RuleIndex} matched {ControlType} '{Name}'.", ruleIndex, child.Current.ControlType, child.Current.Name);
                }

                var found = Find(child, ruleIndex + 1);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
