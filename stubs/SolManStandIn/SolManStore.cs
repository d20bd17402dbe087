// Stand-in for SAP Solution Manager (SolMan): the in-memory system behind the stand-in's routes:
// solutions, branches, scopes, document types, logical component groups, each branch's sectioned
// content and documents, and the basic authentication and CSRF session SolManHttpClientHandler
// expects.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public class SolManStore
{
    private const string Prefix = "/sap/opu/odata/sap/ProcessManagement";
    private const string DefaultScope = "SAP_DEFAULT_SCOPE";
    private const string Quoted = "'((?:[^']|'')*)'";

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly object _gate = new object();
    private readonly string _user;
    private readonly string _password;
    private readonly JsonArray _solutions;
    private readonly JsonArray _branches;
    private readonly JsonArray _scopes;
    private readonly JsonArray _documentTypes;
    private readonly JsonArray _logicalComponentGroups;
    private readonly Dictionary<string, BranchContent> _contents = new Dictionary<string, BranchContent>();
    private readonly Dictionary<string, string> _sessionsByToken = new Dictionary<string, string>();

    private SolManStore(JsonObject data)
    {
        _user = (string)data["user"];
        _password = (string)data["password"];
        _solutions = data["solutions"].AsArray();
        _branches = data["branches"].AsArray();
        _scopes = data["scopes"].AsArray();
        _documentTypes = data["documentTypes"].AsArray();
        _logicalComponentGroups = data["logicalComponentGroups"].AsArray();

        // Every branch starts from the same content and documents and then changes on its own.
        foreach (var branch in _branches)
        {
            var content = new BranchContent();
            content.Merge(data["content"].AsObject());
            foreach (var document in data["documents"].AsArray())
                content.Documents[(string)document["DocumentId"]] = document.DeepClone().AsObject();
            _contents[(string)branch["BranchId"]] = content;
        }
    }

    public static SolManStore Load(string path)
    {
        return new SolManStore(JsonNode.Parse(File.ReadAllText(path)).AsObject());
    }

    public async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var path = request.Path.Value ?? string.Empty;
        Reply reply;
        if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            reply = Fail(404, "Unknown resource.");
        }
        else if (!IsAuthorized(request))
        {
            context.Response.Headers["WWW-Authenticate"] = "Basic realm=\"SolMan\"";
            reply = Fail(401, "Wrong user or password.");
        }
        else
        {
            var csrfToken = request.Headers["X-CSRF-Token"].ToString();
            var isChange = HttpMethods.IsPut(request.Method) || HttpMethods.IsPost(request.Method);
            var body = isChange ? await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync() : null;
            lock (_gate)
            {
                if (isChange && !HasValidSession(request, csrfToken))
                {
                    context.Response.Headers["X-CSRF-Token"] = "Required";
                    reply = Fail(403, "CSRF token validation failed.");
                }
                else
                {
                    if (string.Equals(csrfToken, "Fetch", StringComparison.OrdinalIgnoreCase))
                        StartSession(context);
                    reply = Dispatch(request, path.Substring(Prefix.Length), body);
                }
            }
        }

        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = reply.ContentType;
        await context.Response.WriteAsync(reply.Body);
    }

    private Reply Dispatch(HttpRequest request, string route, string body)
    {
        Match match;
        if (HttpMethods.IsGet(request.Method))
        {
            if (Regex.IsMatch(route, "^/SolutionSet$"))
                return Json(Results(_solutions, null, "SolutionId", "SolutionName"));

            if (Regex.IsMatch(route, "^/BranchSet$"))
            {
                var filter = Regex.Match(request.Query["$filter"].ToString(), "SolutionId eq " + Quoted);
                var solutionId = filter.Success ? Unquote(filter.Groups[1].Value) : null;
                return Json(Results(_branches, solutionId, "BranchId", "BranchName", "SolutionId"));
            }

            match = Regex.Match(route, "^/SolutionSet\\(" + Quoted + "\\)/(ScopeSet|DocumentTypeSet|LogicalComponentGroupSet)$");
            if (match.Success)
            {
                var solutionId = Unquote(match.Groups[1].Value);
                switch (match.Groups[2].Value)
                {
                    case "ScopeSet":
                        return Json(Results(_scopes, solutionId, "ScopeId", "ScopeName"));
                    case "DocumentTypeSet":
                        return Json(Results(_documentTypes, solutionId, "DoctypeId", "DoctypeName"));
                    default:
                        return Json(Results(_logicalComponentGroups, solutionId, "LogicalComponentGroupId", "LogicalComponentGroupTitle", "SolutionId"));
                }
            }

            match = Regex.Match(route, "^/BranchContentSet\\(BranchId=" + Quoted + ",ScopeId=" + Quoted + ",SiteId=" + Quoted + ",SystemRole=" + Quoted + "\\)/\\$value$");
            if (match.Success)
            {
                var content = FindContent(Unquote(match.Groups[1].Value));
                // An empty scope id asks for the whole structure, as the default scope does.
                var scopeId = Unquote(match.Groups[2].Value) is { Length: > 0 } id ? id : DefaultScope;
                var scope = _scopes.FirstOrDefault(x => (string)x["ScopeId"] == scopeId);
                if (content == null || scope == null)
                    return Fail(404, "Unknown branch or scope.");

                // The default scope holds every node; another scope the subtrees it lists.
                var scopeNodes = scopeId == DefaultScope ? null : scope["nodes"]?.AsArray().Select(x => (string)x).ToList();
                var executablesOnly = request.Query["$filter"].ToString().Contains("EXECUTABLES");
                return Json(content.ToDocument(scopeNodes, executablesOnly));
            }

            match = Regex.Match(route, "^/DocumentSet\\(BranchId=" + Quoted + ",DocumentId=" + Quoted + "\\)(/\\$value)?$");
            if (match.Success)
            {
                JsonObject document = null;
                FindContent(Unquote(match.Groups[1].Value))?.Documents.TryGetValue(Unquote(match.Groups[2].Value), out document);
                if (document == null)
                    return Fail(404, "Unknown document.");

                if (match.Groups[3].Success)
                    return new Reply(200, "text/plain; charset=utf-8", (string)document["Content"] ?? string.Empty);
                return Json(new JsonObject { ["d"] = Pick(document, "DocumentId", "DocTitle", "IsDocumentUrl") });
            }
        }

        if (HttpMethods.IsPut(request.Method))
        {
            match = Regex.Match(route, "^/BranchContentImporterSet\\(BranchId=" + Quoted + ",ChangeDocumentId=" + Quoted + "\\)/\\$value$");
            if (match.Success)
            {
                var branchId = Unquote(match.Groups[1].Value);
                var content = FindContent(branchId);
                if (content == null)
                    return Fail(404, "Unknown branch.");

                JsonObject document;
                try
                {
                    var node = JsonNode.Parse(body);
                    // A body sent as a JSON string holds the document as its text.
                    if (node is JsonValue)
                        node = JsonNode.Parse((string)node);
                    document = node.AsObject();
                }
                catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is ArgumentNullException)
                {
                    return Fail(400, "The body is no branch content document.");
                }

                content.Import(document);
                return Json(new JsonObject { ["d"] = new JsonObject { ["BranchId"] = branchId, ["ChangeDocumentId"] = string.Empty } });
            }
        }

        if (HttpMethods.IsPost(request.Method) && Regex.IsMatch(route, "^/CreateDocument$"))
        {
            var content = FindContent(Unquote(request.Query["BranchId"].ToString()));
            if (content == null)
                return Fail(404, "Unknown branch.");

            var url = Unquote(request.Query["DocumentURL"].ToString());
            var document = new JsonObject
            {
                ["DocumentId"] = content.NewDocumentId(),
                ["DocTitle"] = Unquote(request.Query["DocTitle"].ToString()),
                ["IsDocumentUrl"] = !string.IsNullOrEmpty(url),
                ["DoctypeId"] = Unquote(request.Query["DoctypeName"].ToString()),
                ["Language"] = Unquote(request.Query["Language"].ToString()),
                ["Content"] = url
            };
            content.Documents[(string)document["DocumentId"]] = document;
            var reply = Json(new JsonObject { ["d"] = Pick(document, "DocumentId", "DocTitle", "IsDocumentUrl") });
            return reply with { Status = 201 };
        }

        return Fail(404, "Unknown resource.");
    }

    private bool IsAuthorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            return credentials == _user + ":" + _password;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// A change needs a token issued on a "Fetch" and the cookie of the same session.
    /// </summary>
    private bool HasValidSession(HttpRequest request, string csrfToken)
    {
        if (string.IsNullOrEmpty(csrfToken) || !_sessionsByToken.TryGetValue(csrfToken, out var session))
            return false;

        var cookies = string.Join(";", request.Headers.Cookie.ToArray());
        return cookies.Split(';').Select(x => x.Trim()).Any(x => x == "SAP_SESSIONID=" + session);
    }

    private void StartSession(HttpContext context)
    {
        var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=');
        var session = Guid.NewGuid().ToString("N");
        // Tokens and their sessions stay in this map for as long as the process runs, so a token
        // issued here never expires. In SolMan, a CSRF token ends with its server session.
        _sessionsByToken[token] = session;

        context.Response.Headers["X-CSRF-Token"] = token;
        // The session cookie here is always named plain SAP_SESSIONID. An ABAP system such as
        // SolMan names it after the system and client, as SAP_SESSIONID_<system>_<client>.
        context.Response.Headers.Append("Set-Cookie", "SAP_SESSIONID=" + session + "; path=/; HttpOnly");
    }

    private BranchContent FindContent(string branchId)
    {
        return branchId != null && _contents.TryGetValue(branchId, out var content) ? content : null;
    }

    /// <summary>
    /// The OData list envelope {"d":{"results":[...]}} of the items of a solution (all items when
    /// no solution is given), each with the given fields only.
    /// </summary>
    private static JsonObject Results(JsonArray items, string solutionId, params string[] fields)
    {
        var results = new JsonArray();
        foreach (var item in items)
        {
            if (solutionId == null || (string)item["SolutionId"] == solutionId)
                results.Add(Pick(item.AsObject(), fields));
        }

        return new JsonObject { ["d"] = new JsonObject { ["results"] = results } };
    }

    private static JsonObject Pick(JsonObject item, params string[] fields)
    {
        var picked = new JsonObject();
        foreach (var field in fields)
            picked[field] = item[field]?.DeepClone();
        return picked;
    }

    /// <summary>
    /// Strips the OData quotes of a value and undoubles its quotes: 'A''B' gives A'B.
    /// </summary>
    private static string Unquote(string value)
    {
        if (value == null)
            return null;
        if (value.Length >= 2 && value.StartsWith('\'') && value.EndsWith('\''))
            value = value.Substring(1, value.Length - 2);
        return value.Replace("''", "'");
    }

    private static Reply Json(JsonNode body)
    {
        return new Reply(200, "application/json; charset=utf-8", body.ToJsonString(JsonOptions));
    }

    /// <summary>
    /// Errors are a flat object of strings, the shape the service reads from a failed call.
    /// </summary>
    private static Reply Fail(int status, string message)
    {
        var body = new JsonObject { ["code"] = status.ToString(), ["message"] = message };
        return new Reply(status, "application/json; charset=utf-8", body.ToJsonString(JsonOptions));
    }

    private record Reply(int Status, string ContentType, string Body);
}
