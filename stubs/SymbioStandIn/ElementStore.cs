// Stand-in for the process repository platform: its elements, trees, contents, versions, states
// and stereotypes, kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Symbio.Service.Core.Data;

namespace SymbioStandIn
{
    /// <summary>
    /// Every version of an element is stored as its own Element: versions share Id, each has its
    /// own VersionId. Trees (parent and children) join element ids; contents (diagram shapes)
    /// belong to a version. Callers lock the store for each request.
    /// </summary>
    public class ElementStore
    {
        private const int Invariant = 127;

        private readonly List<Element> _versions = new List<Element>();
        private readonly Dictionary<Guid, Guid> _parents = new Dictionary<Guid, Guid>();
        private readonly Dictionary<Guid, List<Guid>> _children = new Dictionary<Guid, List<Guid>>();
        private readonly Dictionary<Guid, List<Shape>> _contents = new Dictionary<Guid, List<Shape>>();
        private readonly List<StereotypeModel> _stereotypes = new List<StereotypeModel>();

        // (from state, transition id, to state, element type the transition is limited to)
        private static readonly (string From, string Id, string To, string Type)[] Transitions =
        {
            ("inProcess", "InProcessToReleasedExternal", "released", null),
            ("inProcess", "MainProcessInProcessToReleasedExternal", "released", "mainProcess"),
            ("released", "ReleasedToExpiredExternal", "expired", null)
        };

        private class Shape
        {
            public Guid ShapeId;
            public Guid ElementVersionId;
            public List<Guid> Predecessors = new List<Guid>();
        }

        public object Lock { get; } = new object();

        /// <summary>
        /// Seeds the root of a facet's tree.
        /// </summary>
        public void AddRoot(string facet, string type, string name, IEnumerable<int> cultures)
        {
            var root = Write(facet, new Element { Type = type });
            root.IsRootNode = true;
            foreach (var lcid in cultures) root.SetAttributeValue("name", lcid, name);
        }

        public Element Write(string facet, Element input)
        {
            var target = input.Id.HasValue ? Find(input.Id.Value) : null;
            if (target == null)
            {
                var id = input.Id ?? Guid.NewGuid();
                target = new Element { Id = id, VersionId = Guid.NewGuid(), CreationId = id, FacetName = facet };
                SetState(target, "inProcess");
                target.SetAttributeValue("version", Invariant, "1.0");
                _versions.Add(target);
            }
            if (input.Type != null) target.Type = input.Type;
            if (input.Stereotype != null) target.Stereotype = input.Stereotype;
            if (input.SetReadOnly.HasValue) target.SetReadOnly = input.SetReadOnly;
            foreach (var attribute in input.Attributes ?? new Dictionary<string, Dictionary<int, object>>())
            {
                // The state and the version number are the platform's own.
                if (attribute.Key == "state1" || attribute.Key == "version" || attribute.Value == null) continue;
                foreach (var value in attribute.Value) target.SetAttributeValue(attribute.Key, value.Key, value.Value);
            }
            // A relation to one element is held once.
            foreach (var relation in input.Related ?? new Dictionary<string, List<Element>>())
            {
                target.Related[relation.Key] = (relation.Value ?? new List<Element>())
                    .Where(x => x?.Id != null).DistinctBy(x => x.Id).Select(x => new Element { Id = x.Id, Type = x.Type }).ToList();
            }
            foreach (var child in input.Children ?? new List<Element>())
            {
                Attach(Write(facet, child).Id.Value, target.Id.Value);
            }
            return target;
        }

        /// <summary>
        /// The version with this version id, else the latest version of the element with this id.
        /// </summary>
        public Element Find(Guid id)
        {
            return _versions.Find(x => x.VersionId == id) ?? _versions.LastOrDefault(x => x.Id == id);
        }

        public Element Find(string id)
        {
            return Guid.TryParse(id, out var guid) ? Find(guid) : null;
        }

        /// <summary>
        /// Tree view: the facet's roots; any other view: every version in the facet. Then the
        /// filter ("attribute -eq 'value'", quotes doubled inside the value) and the page.
        /// </summary>
        public List<Element> List(string facet, string view, string filter, int? page, int? pageSize)
        {
            var elements = view == "tree"
                ? _versions.Where(x => x.FacetName == facet && x.IsRootNode && Find(x.Id.Value) == x)
                : _versions.Where(x => x.FacetName == facet);
            if (!string.IsNullOrWhiteSpace(filter))
            {
                var match = Regex.Match(filter, @"^\s*(\w+)\s+-eq\s+'((?:[^']|'')*)'\s*$");
                if (!match.Success) throw new ArgumentException("Unknown filter: " + filter);
                var name = match.Groups[1].Value;
                var value = match.Groups[2].Value.Replace("''", "'");
                elements = elements.Where(x => x.Attributes.TryGetValue(name, out var values)
                    && values.Values.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture) == value));
            }
            if (page.HasValue && pageSize.HasValue) elements = elements.Skip((page.Value - 1) * pageSize.Value).Take(pageSize.Value);
            return elements.ToList();
        }

        public List<Element> Children(Element element)
        {
            return _children.TryGetValue(element.Id.Value, out var ids) ? ids.Select(Find).Where(x => x != null).ToList() : new List<Element>();
        }

        /// <summary>
        /// The element as answered: attributes (only the selected ones when asked), related
        /// elements, children and content shapes, and the root path when asked.
        /// </summary>
        public T Answer<T>(Element element, string[] select = null, bool rootPath = false) where T : Element, new()
        {
            var answer = Shallow<T>(element);
            if (select != null)
            {
                foreach (var name in answer.Attributes.Keys.Where(x => !select.Contains(x)).ToList()) answer.Attributes.Remove(name);
            }
            foreach (var relation in element.Related)
            {
                answer.Related[relation.Key] = relation.Value.Select(x => Find(x.Id.Value) is Element related ? Shallow<Element>(related) : x).ToList();
            }
            answer.Children = Children(element).Select(Shallow<Element>).ToList();
            answer.Content = Shapes(element).Select(x => Find(x.ElementVersionId)).Where(x => x != null).Select(Shallow<Element>).ToList();
            if (rootPath)
            {
                var id = element.Id.Value;
                while (_parents.TryGetValue(id, out id))
                {
                    answer.RootPath.Add(Shallow<Element>(Find(id)));
                }
            }
            return answer;
        }

        /// <summary>
        /// The shapes of the version's content, each with its element and its predecessors.
        /// </summary>
        public List<Element<ElementContentProperties>> Content(Element element)
        {
            var shapes = Shapes(element);
            var result = new List<Element<ElementContentProperties>>();
            foreach (var shape in shapes)
            {
                var shapeElement = Find(shape.ElementVersionId);
                if (shapeElement == null) continue;
                var item = Answer<Element<ElementContentProperties>>(shapeElement);
                item.Properties = new ShapeContentProperties { ShapeId = shape.ShapeId };
                foreach (var predecessor in shapes.Where(x => shape.Predecessors.Contains(x.ShapeId)))
                {
                    var predecessorElement = Find(predecessor.ElementVersionId);
                    item.Properties.Predecessors.Add(new Element<ElementContentProperties>
                    {
                        Id = predecessorElement?.Id,
                        VersionId = predecessorElement?.VersionId,
                        Type = predecessorElement?.Type,
                        Properties = new ElementContentProperties { ShapeId = predecessor.ShapeId }
                    });
                }
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Replaces the version's content: writes each shape's element (new ones are created in the
        /// facet) and answers, per shape index, the version id of its element.
        /// </summary>
        public ResponseContentShapeInfoCollection WriteContent(string facet, Element owner, ContentModelCollection content)
        {
            var models = (content?.ContentModels ?? new List<ContentModel>()).Where(x => x?.Element != null && x.ContentShapeInfo != null).ToList();
            var shapeIds = new Dictionary<int, Guid>();
            foreach (var model in models) shapeIds[model.ContentShapeInfo.Index] = Guid.NewGuid();
            var shapes = new List<Shape>();
            var response = new ResponseContentShapeInfoCollection();
            foreach (var model in models)
            {
                var element = Write(facet, model.Element);
                shapes.Add(new Shape
                {
                    ShapeId = shapeIds[model.ContentShapeInfo.Index],
                    ElementVersionId = element.VersionId.Value,
                    Predecessors = (model.ContentShapeInfo.Predecessors ?? new List<int>()).Where(shapeIds.ContainsKey).Select(x => shapeIds[x]).ToList()
                });
                response.ResponseContentShapeInfoElements.Add(new ResponseContentShapeInfo { Index = model.ContentShapeInfo.Index, Id = element.VersionId.ToString() });
            }
            _contents[owner.VersionId.Value] = shapes;
            return response;
        }

        /// <summary>
        /// A new version of the element: a copy in process, with the next version number.
        /// </summary>
        public Element CreateVersion(Element source)
        {
            var number = _versions.Where(x => x.Id == source.Id)
                .Max(x => float.TryParse(x.GetAttributeValue<string>("version"), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 1f);
            var version = new Element
            {
                Id = source.Id,
                VersionId = Guid.NewGuid(),
                CreationId = source.CreationId,
                FacetName = source.FacetName,
                Type = source.Type,
                Stereotype = source.Stereotype,
                IsRootNode = source.IsRootNode,
                SetReadOnly = source.SetReadOnly,
                Attributes = source.Attributes.ToDictionary(x => x.Key, x => new Dictionary<int, object>(x.Value)),
                Related = source.Related.ToDictionary(x => x.Key, x => x.Value.ToList())
            };
            SetState(version, "inProcess");
            version.SetAttributeValue("version", Invariant, string.Format(CultureInfo.InvariantCulture, "{0}.0", Math.Floor(number) + 1));
            if (_contents.TryGetValue(source.VersionId.Value, out var shapes)) _contents[version.VersionId.Value] = shapes.ToList();
            _versions.Add(version);
            return version;
        }

        public List<TransitionModel> TransitionsOf(Element element)
        {
            return Transitions.Where(x => x.From == element.State && (x.Type == null || x.Type == element.Type))
                .Select(x => new TransitionModel { TransitionId = x.Id, TargetState = x.To }).ToList();
        }

        /// <summary>
        /// Answers false when the element cannot take the transition in its state.
        /// </summary>
        public bool ExecuteTransition(Element element, string transitionId)
        {
            var transition = TransitionsOf(element).Find(x => x.TransitionId == transitionId);
            if (transition == null) return false;
            SetState(element, transition.TargetState);
            return true;
        }

        public List<StereotypeModel> Stereotypes => _stereotypes;

        public StereotypeModel WriteStereotype(StereotypeModel input)
        {
            var target = input.Id.HasValue ? _stereotypes.Find(x => x.Id == input.Id) : null;
            if (target == null)
            {
                target = new StereotypeModel { Id = input.Id ?? Guid.NewGuid() };
                _stereotypes.Add(target);
            }
            target.Type = input.Type;
            target.ExternalId = input.ExternalId;
            target.Names = input.Names ?? new Dictionary<int, string>();
            target.IsNotSelectable = input.IsNotSelectable;
            target.SetReadOnly = input.SetReadOnly;
            return target;
        }

        private List<Shape> Shapes(Element element)
        {
            return _contents.TryGetValue(element.VersionId.Value, out var shapes) ? shapes : new List<Shape>();
        }

        /// <summary>
        /// Moves the child under the parent; a move that would make a cycle is not made.
        /// </summary>
        private void Attach(Guid child, Guid parent)
        {
            for (var id = parent; ; )
            {
                if (id == child) return;
                if (!_parents.TryGetValue(id, out id)) break;
            }
            if (_parents.TryGetValue(child, out var oldParent))
            {
                if (oldParent == parent) return;
                _children[oldParent].Remove(child);
            }
            _parents[child] = parent;
            if (!_children.TryGetValue(parent, out var children)) _children[parent] = children = new List<Guid>();
            children.Add(child);
        }

        private static void SetState(Element element, string state)
        {
            element.State = state;
            element.SetAttributeValue("state1", Invariant, state);
        }

        private static T Shallow<T>(Element element) where T : Element, new()
        {
            return new T
            {
                Id = element.Id,
                VersionId = element.VersionId,
                CreationId = element.CreationId,
                FacetName = element.FacetName,
                Type = element.Type,
                Stereotype = element.Stereotype,
                State = element.State,
                IsRootNode = element.IsRootNode,
                SetReadOnly = element.SetReadOnly,
                Attributes = element.Attributes.ToDictionary(x => x.Key, x => new Dictionary<int, object>(x.Value))
            };
        }
    }
}
