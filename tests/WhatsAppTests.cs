using System.Text.Json;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

public class WhatsAppTests
{
    /// <summary>
    /// IsSelected is only written when given, so a node can lack the key altogether.
    /// </summary>
    private static Dictionary<string, object> Node(string type, string name = "", string id = "", bool? selected = null, params Dictionary<string, object>[] children)
    {
        var node = new Dictionary<string, object> { ["ControlType"] = type, ["Name"] = name, ["AutomationId"] = id, ["Children"] = children };
        if (selected != null)
        {
            node["IsSelected"] = selected;
        }

        return node;
    }

    /// <summary>
    /// This wraps end in count nested nodes. Chain("Pane", 2, x) is Pane → Pane → x.
    /// </summary>
    private static Dictionary<string, object> Chain(string type, int count, Dictionary<string, object> end) =>
        Enumerable.Range(0, count).Aggregate(end, (child, _) => Node(type, children: child));

    private static DocumentInfo? Document(Host host, string process, int handle, Dictionary<string, object> tree)
    {
        Directory.CreateDirectory(Path.Combine(host.DataDir, "automation"));
        // The tree is stored under the window handle that the following GetDocument call passes.
        File.WriteAllText(Path.Combine(host.DataDir, "automation", $"{handle}.json"), JsonSerializer.Serialize(tree));
        return host.Plugins.GetDocument(new ApplicationInfo { ProcessName = process, WindowHandle = handle }, host.Errors);
    }

    [Fact]
    public void BrowserLayoutJoinsTheChatHeaderAfterADeadEndBranch()
    {
        using var host = new Host(null, typeof(ManicTime.Client.Plugins.WhatsApp.WhatsAppRetriever));
        // The header's texts are joined in order and the untitled button is skipped, so "Team " +
        // "lunch" = "Team lunch".
        var header = Node("Button", children: [Node("Text", "Team "), Node("Button"), Node("Text", "lunch")]);
        var document = Node("Document", children: Chain("Group", 8, header));
        // The first pane below the window leads nowhere, so the walk comes back and takes its sibling.
        var tree = Node("Pane", children: [Chain("Pane", 11, Node("Text")), Chain("Pane", 12, document)]);

        var found = Document(host, "WhatsApp.Root", 11, tree);

        Assert.Equal(("Team lunch", "WhatsApp - Team lunch", "Chat"), (found!.DocumentGroupName, found.DocumentName, found.DocumentType));
        // The same tree under another process name gives null.
        Assert.Null(Document(host, "chrome", 11, tree));
    }

    [Fact]
    public void DesktopLayoutGivesTheSelectedChatsTitle()
    {
        using var host = new Host(null, typeof(ManicTime.Client.Plugins.WhatsApp.WhatsAppRetriever));
        Dictionary<string, object> Chat(string title, bool selected) => Node("ListItem", selected: selected, children:
            Node("Group", children: Node("ListItem", children: Node("Text", title, "TextBlock_chatlist_title"))));
        var tree = Node("Window", children: Node("Custom", id: "Shell Root", children:
            Node("List", id: "ListView_Chats", children: Node("Group", children: [Chat("Alice", false), Chat("Bob", true)]))));

        var found = Document(host, "WhatsApp.Root", 12, tree);

        // Of the two chats, only the one marked IsSelected gives the title.
        Assert.Equal(("Bob", "WhatsApp - Bob"), (found!.DocumentGroupName, found.DocumentName));

        tree = Node("Window", children: Node("Custom", id: "Shell Root", children:
            Node("List", id: "ListView_Chats", children: Node("Group", children: [Chat("Alice", false)]))));
        // This call only writes the tree for handle 13. With no chat selected, the retriever asked
        // directly gives null.
        Document(host, "WhatsApp.Root", 13, tree);
        Assert.Null(Assert.Single(host.Plugins.Retrievers).GetDocument(new ApplicationInfo { ProcessName = "WhatsApp.Root", WindowHandle = 13 }));
    }
}
