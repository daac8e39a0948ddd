// Stand-in for the UI-automation wrapper library, which no registry serves. It stands in for the
// operating system's accessibility tree: the tree of window N is read from the file
// $STUBS_DATA/automation/N.json, one element an object:
// { "ControlType": "Pane", "AutomationId": "...", "Name": "...", "IsSelected": true, "Children": [ ... ] }
// ("IsSelected" only on elements that can be selected).
using System.Text.Json;

namespace UIAComWrapper
{
    public sealed class ControlType
    {
        public static readonly ControlType Button = new("Button");
        public static readonly ControlType Custom = new("Custom");
        public static readonly ControlType Document = new("Document");
        public static readonly ControlType Group = new("Group");
        public static readonly ControlType List = new("List");
        public static readonly ControlType ListItem = new("ListItem");
        public static readonly ControlType Pane = new("Pane");
        public static readonly ControlType Text = new("Text");
        public static readonly ControlType Window = new("Window");

        private static readonly ControlType[] All = [Button, Custom, Document, Group, List, ListItem, Pane, Text, Window];

        private ControlType(string programmaticName) => ProgrammaticName = programmaticName;

        public string ProgrammaticName { get; }

        /// <summary>
        /// Names outside these nine throw here, while the library defines more control types.
        /// </summary>
        internal static ControlType Parse(string name) =>
            All.FirstOrDefault(type => type.ProgrammaticName == name) ?? throw new ArgumentException($"Unknown control type '{name}'.");

        public override string ToString() => ProgrammaticName;
    }

    public sealed class AutomationPattern
    {
        internal AutomationPattern()
        {
        }
    }

    public struct AutomationElementInformation
    {
        public string AutomationId { get; internal set; }

        public string Name { get; internal set; }

        public ControlType ControlType { get; internal set; }
    }

    public sealed class AutomationElement
    {
        private AutomationElement(JsonElement node, AutomationElement parent, int index)
        {
            Parent = parent;
            Index = index;
            Current = new AutomationElementInformation
            {
                ControlType = ControlType.Parse(node.GetProperty("ControlType").GetString()),
                AutomationId = node.TryGetProperty("AutomationId", out var id) ? id.GetString() : "",
                Name = node.TryGetProperty("Name", out var name) ? name.GetString() : ""
            };
            IsSelected = node.TryGetProperty("IsSelected", out var selected) ? selected.GetBoolean() : null;
            Children = node.TryGetProperty("Children", out var children)
                ? children.EnumerateArray().Select((child, childIndex) => new AutomationElement(child, this, childIndex)).ToArray()
                : [];
        }

        public AutomationElementInformation Current { get; }

        internal AutomationElement Parent { get; }

        internal int Index { get; }

        internal AutomationElement[] Children { get; }

        internal bool? IsSelected { get; }

        /// <summary>The element of the window with that handle; fails when there is no such window.</summary>
        public static AutomationElement FromHandle(IntPtr windowHandle)
        {
            // The tree is read once as a snapshot; unlike the live library, elements do not follow
            // later changes to the window.
            var file = Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? "", "automation", $"{windowHandle}.json");
            if (!File.Exists(file))
            {
                throw new ElementNotAvailableException($"No window with handle {windowHandle}.");
            }

            using var document = JsonDocument.Parse(File.ReadAllText(file));
            return new AutomationElement(document.RootElement, null, 0);
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == SelectionItemPattern.Pattern && IsSelected is { } isSelected
                ? new SelectionItemPattern(isSelected)
                : null;
            return patternObject != null;
        }
    }

    public sealed class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new();

        internal SelectionItemPattern(bool isSelected) => Current = new SelectionItemPatternInformation { IsSelected = isSelected };

        public SelectionItemPatternInformation Current { get; }

        public struct SelectionItemPatternInformation
        {
            public bool IsSelected { get; internal set; }
        }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker RawViewWalker = new();

        public AutomationElement GetFirstChild(AutomationElement element) => element.Children.FirstOrDefault();

        public AutomationElement GetNextSibling(AutomationElement element) =>
            element.Parent?.Children.ElementAtOrDefault(element.Index + 1);
    }

    public class ElementNotAvailableException(string message) : Exception(message);
}
