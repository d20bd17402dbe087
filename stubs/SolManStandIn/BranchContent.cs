// Stand-in for SAP Solution Manager (SolMan): one branch's content (element names, nodes, the
// parent to children structure, the graphic) and its documents, read and changed as the
// sectioned document of BranchContentSet and BranchContentImporterSet.
using System.Text.Json.Nodes;

public class BranchContent
{
    private readonly List<string> _nodeOrder = new List<string>();
    private readonly Dictionary<string, JsonObject> _nodes = new Dictionary<string, JsonObject>();
    private readonly Dictionary<string, JsonObject> _names = new Dictionary<string, JsonObject>();
    private readonly Dictionary<string, List<string>> _children = new Dictionary<string, List<string>>();
    private readonly List<JsonObject> _diagrams = new List<JsonObject>();
    private readonly List<JsonObject> _roles = new List<JsonObject>();

    public Dictionary<string, JsonObject> Documents { get; } = new Dictionary<string, JsonObject>();

    /// <summary>
    /// Merges sections given by section id ("ELEMENT-NAMES", "NODES", "NODES-STRUCTURE",
    /// "Graphic") with their content as JSON: sent nodes, names, diagrams and roles replace those
    /// of the same id, new ones are added, children are added to their parents; a node with the
    /// deleted flag "X" is removed with its subtree.
    /// </summary>
    public void Merge(JsonObject sections)
    {
        var deleted = new List<string>();
        foreach (var node in Items(sections["NODES"]))
        {
            var id = (string)node["occ_id"];
            if (id == null)
                continue;
            if ((string)node["deleted"] == "X")
            {
                deleted.Add(id);
                continue;
            }

            if (!_nodes.ContainsKey(id))
                _nodeOrder.Add(id);
            _nodes[id] = node;
        }

        // Within one document the first name of an id counts.
        var sentNames = new HashSet<string>();
        foreach (var name in Items(sections["ELEMENT-NAMES"]?["D"]))
        {
            var id = (string)name["occ_id"];
            if (id != null && sentNames.Add(id))
                _names[id] = name;
        }

        foreach (var relation in Items(sections["NODES-STRUCTURE"]))
        {
            var parentId = (string)relation["parent_occ"];
            if (parentId == null)
                continue;
            if (!_children.TryGetValue(parentId, out var children))
                _children[parentId] = children = new List<string>();
            foreach (var child in (relation["children"] as JsonArray ?? new JsonArray()).Select(x => (string)x))
            {
                if (child != null && !children.Contains(child))
                    children.Add(child);
            }
        }

        var graphic = sections["Graphic"]?["graphic"];
        foreach (var diagram in Items(graphic?["diagrams"]))
            Replace(_diagrams, diagram, x => (string)x["attributes"]?["id"]);
        foreach (var role in Items(graphic?["roles"]))
            Replace(_roles, role, x => (string)x["id"]);

        foreach (var id in deleted)
            Remove(id);
    }

    /// <summary>
    /// Merges a sectioned document whose sections hold their content as JSON text.
    /// </summary>
    public void Import(JsonObject document)
    {
        var sections = new JsonObject();
        foreach (var section in Items(document["sections"]))
        {
            var id = (string)section["id"];
            var text = (string)section["content"];
            if (id != null && !string.IsNullOrWhiteSpace(text))
                sections[id] = JsonNode.Parse(text);
        }

        Merge(sections);
    }

    /// <summary>
    /// The sectioned document of the nodes of a scope: the subtrees of the scope's nodes and their
    /// ancestors, or every node when no scope nodes are given; with executablesOnly just the
    /// executables library.
    /// </summary>
    public JsonObject ToDocument(List<string> scopeNodes, bool executablesOnly)
    {
        HashSet<string> included;
        if (executablesOnly)
        {
            included = new HashSet<string>(_nodeOrder.Where(x => (string)_nodes[x]["obj_type"] == "LIBEXECROOT").SelectMany(Subtree));
        }
        else if (scopeNodes == null || scopeNodes.Count == 0)
        {
            included = new HashSet<string>(_nodeOrder);
        }
        else
        {
            included = new HashSet<string>(scopeNodes.Where(_nodes.ContainsKey).SelectMany(Subtree));
            foreach (var id in included.ToList())
                included.UnionWith(Ancestors(id));
        }

        var names = new JsonArray(_names.Values.Where(x => included.Contains((string)x["occ_id"])).Select(x => x.DeepClone()).ToArray());
        var nodes = new JsonArray(_nodeOrder.Where(included.Contains).Select(x => _nodes[x].DeepClone()).ToArray());
        var structure = new JsonArray();
        foreach (var relation in _children.Where(x => included.Contains(x.Key)))
        {
            var children = relation.Value.Where(included.Contains).ToList();
            if (children.Count > 0)
                structure.Add(new JsonObject { ["parent_occ"] = relation.Key, ["children"] = new JsonArray(children.Select(x => (JsonNode)x).ToArray()) });
        }

        var graphic = new JsonObject
        {
            ["graphic"] = new JsonObject
            {
                ["diagrams"] = new JsonArray(_diagrams.Where(x => included.Contains((string)x["attributes"]?["id"] ?? string.Empty)).Select(x => x.DeepClone()).ToArray()),
                ["roles"] = new JsonArray(_roles.Select(x => x.DeepClone()).ToArray())
            }
        };

        return new JsonObject
        {
            ["version"] = "0.1",
            ["sections"] = new JsonArray(
                Section("ELEMENT-NAMES", string.Empty, new JsonObject { ["D"] = names }),
                Section("Graphic", "1.0", graphic),
                Section("NODES", "1.0", nodes),
                Section("NODES-STRUCTURE", "1.0", structure))
        };
    }

    public string NewDocumentId()
    {
        var number = Documents.Count + 1;
        while (Documents.ContainsKey("DOC" + number))
            number++;
        return "DOC" + number;
    }

    private static JsonObject Section(string id, string version, JsonNode content)
    {
        return new JsonObject { ["id"] = id, ["version"] = version, ["content"] = content.ToJsonString() };
    }

    private static IEnumerable<JsonObject> Items(JsonNode node)
    {
        return node is JsonArray array ? array.OfType<JsonObject>().Select(x => x.DeepClone().AsObject()) : Enumerable.Empty<JsonObject>();
    }

    private static void Replace(List<JsonObject> list, JsonObject item, Func<JsonObject, string> key)
    {
        var id = key(item);
        var index = list.FindIndex(x => key(x) == id);
        if (index >= 0)
            list[index] = item;
        else
            list.Add(item);
    }

    private IEnumerable<string> Subtree(string id)
    {
        var seen = new HashSet<string>();
        var pending = new Stack<string>();
        pending.Push(id);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!seen.Add(current))
                continue;
            yield return current;
            if (_children.TryGetValue(current, out var children))
                foreach (var child in children)
                    pending.Push(child);
        }
    }

    private IEnumerable<string> Ancestors(string id)
    {
        var seen = new HashSet<string>();
        var current = id;
        while (true)
        {
            current = _children.FirstOrDefault(x => x.Value.Contains(current)).Key;
            if (current == null || !seen.Add(current))
                yield break;
            yield return current;
        }
    }

    private void Remove(string id)
    {
        foreach (var gone in Subtree(id).ToList())
        {
            _nodes.Remove(gone);
            _nodeOrder.Remove(gone);
            _names.Remove(gone);
            _children.Remove(gone);
            _diagrams.RemoveAll(x => (string)x["attributes"]?["id"] == gone);
            foreach (var children in _children.Values)
                children.Remove(gone);
        }
    }
}
