/*
 * Defines the JSON message contract between a web page and the native host, and an endpoint that
 * enforces it. NativeBridgeContract maps every allowed command and event name to a compact schema
 * string and checks payloads and handler results against those schemas. NativeBridgeEndpoint
 * parses an incoming request, rejects duplicate request ids, validates the payload, runs the
 * handler registered for the command and validates its result. It then sends a success or error
 * envelope through the caller's send callback. Outgoing events are validated the same way and
 * queued until SetReady(true). With acknowledgeEvents, the task for each event completes only when
 * Acknowledge is called with its delivery id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WebView2Host.NativeBridge
{
    /// <summary>
    /// A schema string is a space-separated list of name:type fields. A trailing ? on a name makes
    /// that field optional. A leading [] on the whole string means the value must be an array whose
    /// every element matches the rest of the string. Types are resolved in ValidValue.
    /// </summary>
    public static class NativeBridgeContract
    {
        /// <summary>
        /// This context shape is shared by the host.initialize result and the quickSearch.shown
        /// event. Its optional contextId uses the "context" type, which accepts only a whole,
        /// non-negative number.
        /// </summary>
        public const string ContextSchema = "text:s isReadOnly:b appName:s isDoubleClick:b sourceText:s sentence:s url:s pageTitle:s appOrDomainSettings:s appOrDomainGa:s languageCode?:language qsRouting:routing initialAction?:initialAction presentation?:presentation contextId?:context capabilities?:capabilities";
        /// <summary>
        /// These keys are the only command names ReceiveAsync accepts and Register allows. An empty
        /// schema means the payload must be an empty JSON object. The "s~" type in
        /// office.sentence.get lets id be a string or JSON null.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Commands = new Dictionary<string, string>
        {
            ["host.getCapabilities"] = "",
            ["host.initialize"] = "",
            ["app.getVersion"] = "",
            ["app.clearData"] = "",
            ["app.activate"] = "",
            ["app.quitRequested"] = "",
            ["accessibility.refreshQuickSearch"] = "",
            ["browser.openUrl"] = "url:url",
            ["settings.apply"] = "uiLanguage:s hotkey:s appId:s isQuickSearchEnabled?:b isDoubleClickEnabled?:b doubleClick?:s quickSearch?:s useQSForShortcut:b",
            ["settings.setWindowWidth"] = "wide:b",
            ["clipboard.readText"] = "",
            ["quickSearch.exclusions.list"] = "",
            ["quickSearch.exclusions.delete"] = "name:s",
            ["quickSearch.storageChanged"] = "storage:s",
            ["quickSearch.reactivate"] = "",
            ["quickSearch.openAccessibilityPreferences"] = "",
            ["quickSearch.disable"] = "mode:disable",
            ["quickSearch.openFeedback"] = "",
            ["quickSearch.openSettings"] = "",
            ["quickSearch.settingsUpdated"] = "",
            ["auth.registerRequested"] = "loginType:login eventLocation:location",
            ["auth.logoutRequested"] = "",
            ["office.getInfo"] = "",
            ["office.registerAddin"] = "app:application",
            ["office.showTutorial"] = "",
            ["office.deselect"] = "",
            ["office.applicationInfo.get"] = "",
            ["office.addinMode.set"] = "value:addin",
            ["office.documentInfo.get"] = "mode:document",
            ["office.sentence.get"] = "id?:s~",
            ["office.sentenceCache.set"] = "Text:s Data:s",
            ["office.range.highlight"] = "text:s id:s",
            ["office.range.replace"] = "[]text:s id:s replaceAll:b highlight:b corrText?:s",
            ["office.settingsUpdated"] = "",
            ["selection.replaceText"] = "text:s",
            ["notification.show"] = "word:s title:s message?:s lang:s langName:s",
            ["quickSearch.openApp"] = "text:s tab:tab lang?:digraph target?:digraph qsRephrase:b",
            ["quickSearch.rememberMode"] = "lastUsedServices:s",
            ["quickSearch.close"] = "",
            ["startup.getEnabled"] = "",
            ["startup.setEnabled"] = "enabled:b",
            ["quickSearch.setSize"] = "width?:size height?:size",
            ["window.setTitleColor"] = "color:s"
        };
        /// <summary>
        /// PublishAsync rejects any event name not in this table, and validates the event data
        /// against the name's schema before sending or queuing it.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Events = new Dictionary<string, string>
        {
            ["keyboard.shortcutRequested"] = "key:key",
            ["notification.nextWordRequested"] = "word:s",
            ["quickSearch.unavailable"] = "",
            ["app.activateRequested"] = "byHotKey:b",
            ["app.quitting"] = "",
            ["quickSearch.shown"] = ContextSchema,
            ["quickSearch.contextChanged"] = "appName:s appId:s isReadOnly:b isDoubleClick:b",
            ["quickSearch.storageSyncRequested"] = "storage:s",
            ["settings.syncRequested"] = "",
            ["settings.openRequested"] = "",
            ["quickSearch.cleanRequested"] = "",
            ["accessibility.pageRequested"] = "action:accessibility",
            ["accessibility.quickSearchStateUpdated"] = "enabled:b",
            ["content.translateRequested"] = "text:s sentence:s replace:b lang:s",
            ["navigation.showMoreRequested"] = "tab:tab text:s sentence:s replace:b lang:s target:s isFromIcon:b qsRephrase:b isFromQuillIcon?:b",
            ["auth.completed"] = "refreshToken:s eventLocation:location",
            ["quickSearch.storageRequested"] = "storage:storage",
            ["feedback.openRequested"] = "",
            ["navigation.modeChangeRequested"] = "tab:tab",
            ["office.authCompleted"] = "refreshToken:s",
            ["office.visibilityChanged"] = "isVisible:b",
            ["office.logoutRequested"] = "",
            ["office.selectionChanged"] = "",
            ["office.startRequested"] = "mode:start addinId?:s",
            ["office.settingsChanged"] = "uiLanguage?:s"
        };
        /// <summary>
        /// Accepts the same ranges as the "location" schema type, 0–22 or 100–102, and maps
        /// anything else to 0. For example, "101" gives 101, while "50" and "abc" both give 0.
        /// </summary>
        public static int ParseEventLocation(string value) { if (!int.TryParse(value, out var v)) return 0; if ((v<0 || v>22) && (v<100||v>102)) return 0; return v; }
        /// <summary>
        /// Returns normally on success and throws INVALID_PAYLOAD on the first mismatch.
        /// </summary>
        public static void Validate(JToken payload, string schema)
        {
            // For "[]app:application installed:b", each element is checked against
            // "app:application installed:b", so each element must itself be an object. An empty
            // array passes.
            if (schema.StartsWith("[]", StringComparison.Ordinal)) { if (!(payload is JArray arr)) throw NativeBridgeEndpoint.Invalid(); foreach (var item in arr) Validate(item, schema.Substring(2)); return; }
            // A null token also fails here, so a command whose result schema is an object cannot
            // return a C# null.
            if (!(payload is JObject obj)) throw NativeBridgeEndpoint.Invalid();
            var allowed = new HashSet<string>(StringComparer.Ordinal);
            // A missing required field throws. A missing optional field is skipped, but its name
            // still counts as allowed. A present optional field must still match its type, so JSON
            // null is rejected unless the type is "s~".
            foreach (var full in schema.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) { var kv = full.Split(':'); var optional = kv[0].EndsWith("?", StringComparison.Ordinal); var key = kv[0].TrimEnd('?'); allowed.Add(key); if (!obj.TryGetValue(key, out var value)) { if (!optional) throw NativeBridgeEndpoint.Invalid(); continue; } if (!ValidValue(value, kv[1])) throw NativeBridgeEndpoint.Invalid(); }
            // Properties not named in the schema are rejected. Names are compared ordinally, so
            // "Text" and "text" are different fields.
            if (obj.Properties().Any(p => !allowed.Contains(p.Name))) throw NativeBridgeEndpoint.Invalid();
        }
        /// <summary>
        /// The handler's return value is serialized with JToken.FromObject, so its property names
        /// must match the schema exactly. Any command not listed below must return null.
        /// </summary>
        public static void ValidateResult(string command, object result)
        {
            var data = result == null ? null : JToken.FromObject(result);
            switch (command)
            {
                case "host.getCapabilities": Validate(data, "platform:platform osVersionMajor:context supportedCommands:strings startupReason:startup isContextApp:b"); break;
                case "host.initialize": Validate(data, ContextSchema); break;
                case "app.getVersion": Validate(data, "version:s"); break;
                case "clipboard.readText": Validate(data, "text:s"); break;
                case "quickSearch.exclusions.list": Validate(data, "names:strings"); break;
                case "selection.replaceText": Validate(data, "accepted:b"); break;
                case "startup.getEnabled": case "startup.setEnabled": Validate(data, "enabled:b"); break;
                case "quickSearch.setSize": case "settings.setWindowWidth": Validate(data, "width:n height:n"); break;
                case "office.getInfo": Validate(data, "apps:apps"); break;
                case "office.applicationInfo.get": Validate(data, "Name:s"); break;
                // A null result is allowed here. Otherwise the result must be an object, and its
                // optional Mode must be "Selection" or "Document".
                case "office.documentInfo.get": if (data == null) break; Validate(data, "Protected:b RevisionsOn:b Total:n FirstId:s LastId:s Mode?:document"); break;
                // A JSON null token is accepted. A C# null result, however, gives data == null and
                // then fails in Validate.
                case "office.sentence.get": if (data != null && data.Type == JTokenType.Null) break; Validate(data, "text:s id:s nextId:s~ prevId:s~ cache?:s"); break;
                // The result must be a boolean. Null or any other shape throws.
                case "office.registerAddin": if (data != null && data.Type == JTokenType.Boolean) break; throw NativeBridgeEndpoint.Invalid();
                // Only nothing or a boolean is allowed as a result.
                case "office.range.replace": if (data == null || data.Type == JTokenType.Boolean) break; throw NativeBridgeEndpoint.Invalid();
                default: if (data != null) throw NativeBridgeEndpoint.Invalid(); break;
            }
        }
        /// <summary>
        /// The numeric types read the value as a double and require it to be finite. "n" accepts
        /// any such number. "size" needs a value greater than 0 and at most 10000, so 0 fails and
        /// 800 passes. "context" needs a whole number from 0 to 9007199254740991, so 3.5 fails.
        /// "storage" is an object whose values are all strings. "capabilities" throws on mismatch
        /// rather than returning false. "strings" is an array of strings, and an empty array
        /// passes.
        /// </summary>
        private static bool ValidValue(JToken value, string type) { if (type == "s~") return value.Type == JTokenType.Null || value.Type == JTokenType.String; if (type=="s") return value.Type==JTokenType.String; if (type=="b") return value.Type==JTokenType.Boolean; if (type=="size"||type=="context"||type=="n") { if (value.Type!=JTokenType.Integer && value.Type!=JTokenType.Float) return false; var number=(double)value; if (!double.IsNaN(number) && !double.IsInfinity(number)) { if (type=="n")return true; if(type=="size")return number>0 && number<=10000; return number>=0 && number<=9007199254740991.0 && Math.Truncate(number)==number; } return false; } if (type=="storage") return value is JObject storage && storage.Properties().All(p=>p.Value.Type==JTokenType.String); if (type=="capabilities"){Validate(value,"platform:platform osVersionMajor:context supportedCommands:strings startupReason:startup isContextApp:b");return true;} if (type=="strings") return value is JArray a && a.All(x=>x.Type==JTokenType.String);
            // Each element must be an object with an allowed app name and an installed boolean. A
            // mismatch throws rather than returning false.
            if (type=="apps") { Validate(value,"[]app:application installed:b"); return true; }
            if (type=="url") return value.Type==JTokenType.String && Uri.TryCreate((string)value, UriKind.Absolute, out var uri) && (uri.Scheme==Uri.UriSchemeHttps || uri.Scheme==Uri.UriSchemeHttp) && !string.IsNullOrEmpty(uri.Host) && string.IsNullOrEmpty(uri.UserInfo);
            // Enumerated numbers must be JSON integers, so 2.0 fails even though it is whole.
            // "disable" skips 2, "login" allows 0–5, "routing" allows 0–2, and "start" (the
            // default branch) allows 0–4. Every type not handled so far must be a string.
            if (type=="disable"||type=="login"||type=="location"||type=="routing"||type=="start") { if(value.Type!=JTokenType.Integer)return false; if(!long.TryParse(value.ToString(),out var id))return false; switch(type){case "disable":return new long[]{0,1,3,4,5}.Contains(id);case "login":return id>=0 && id<=5;case "location":return (id>=0 && id<=22) || (id>=100 && id<=102);case "routing":return  id>=0 && id<=2;default:return id>=0 && id<=4;}} if(value.Type!=JTokenType.String)return false;
            // String enumerations are matched case-sensitively. "tab" is the text "1" to "5", not
            // a number. "key", "language" and "digraph" check membership in NativeBridgeWire
            // lists. An unknown type name returns false, so a misspelled schema type rejects every
            // value.
            var text=(string)value; switch(type){case "tab":return new[]{"1","2","3","4","5"}.Contains(text);case "application":return new[]{"Word","Outlook","PowerPoint"}.Contains(text);case "addin":return text=="1"||text=="2";case "document":return text=="Selection"||text=="Document";case "presentation":return text=="translation"||text=="settings";case "initialAction":return text=="translation"||text=="speller";case "accessibility":return text=="show"||text=="hideQuickSearch";case "platform":return text=="windows"||text=="macos";case "startup":return text=="user"||text=="system";case "key":return NativeBridgeWire.Keys.Contains(text);case "language":return NativeBridgeWire.Languages.Contains(text);case "digraph":return NativeBridgeWire.Digraphs.Contains(text);default:return false;}
        }
    }

    /// <summary>
    /// Code becomes error.code in the response envelope, and Message becomes error.message.
    /// </summary>
    public sealed class NativeBridgeException : Exception
    {
        public string Code { get; }
        public NativeBridgeException(string code, string message) : base(message) { Code = code; }
    }

    /// <summary>
    /// Each endpoint keeps its own routes, seen request ids, queued events and pending
    /// acknowledgements. All output goes through the single send callback.
    /// </summary>
    public sealed class NativeBridgeEndpoint : IDisposable
    {
        /// <summary>
        /// This limit is counted in string characters, not bytes.
        /// </summary>
        public const int MaxMessageLength = 1024 * 1024;
        private readonly Action<JObject> send;
        private readonly bool acknowledgeEvents;
        /// <summary>
        /// ready decides whether an event is sent at once or queued. Once disposed is set,
        /// ReceiveAsync, SetReady and PublishAsync do nothing.
        /// </summary>
        private bool ready, disposed;
        /// <summary>
        /// Each wrapper turns the already-validated payload token into the handler's own type
        /// before calling it.
        /// </summary>
        private readonly Dictionary<string, Func<JToken, CancellationToken, Task<object>>> routes = new Dictionary<string, Func<JToken, CancellationToken, Task<object>>>(StringComparer.Ordinal);
        /// <summary>
        /// Every request id ever received stays here until Dispose. A repeated id is dropped
        /// silently, even after the first request has finished.
        /// </summary>
        private readonly HashSet<string> requests = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Events published before the page is ready wait here in FIFO order, each with the
        /// completion source its caller awaits.
        /// </summary>
        private readonly Queue<Tuple<JObject, TaskCompletionSource<bool>>> events = new Queue<Tuple<JObject, TaskCompletionSource<bool>>>();
        private readonly Dictionary<string, TaskCompletionSource<bool>> deliveries = new Dictionary<string, TaskCompletionSource<bool>>();
        /// <summary>
        /// Every handler gets this token, and Dispose cancels it.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        public NativeBridgeEndpoint(Action<JObject> send, bool acknowledgeEvents = false) { this.send = send ?? throw new ArgumentNullException(nameof(send)); this.acknowledgeEvents = acknowledgeEvents; }
        /// <summary>
        /// Sorting ordinally gives the same list whatever the order of Register calls.
        /// </summary>
        public string[] SupportedCommands => routes.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        /// <summary>
        /// An unknown name throws ArgumentException, and registering a name twice throws from
        /// Dictionary.Add. ToObject&lt;T&gt; maps schema field names onto T's properties. For
        /// office.range.replace, whose schema starts with [], T must be an array or list type such
        /// as ReplacementPayload[].
        /// </summary>
        public void Register<T>(string command, Func<T, CancellationToken, Task<object>> operation) { if (!NativeBridgeContract.Commands.ContainsKey(command)) throw new ArgumentException("Unknown command", nameof(command)); routes.Add(command, (payload, token) => operation(payload.ToObject<T>(), token)); }
        public async Task ReceiveAsync(string json)
        {
            // The request id is read with a lenient token scan first, so even a malformed message
            // can get an error reply. A duplicate id is dropped before any parsing.
            if (disposed) return; var id = ReadRequestId(json); if (id != null && !requests.Add(id)) return;
            JObject response;
            // Checks run in a fixed order: size limit, strict parse, request id, then envelope
            // fields. A missing request id ends processing with no reply, and the catch block also
            // stays silent when the id is null. version must be the integer 1, so 1.0 or "1"
            // fails. command must be a string, and payload only has to be present.
            try { if (json == null || json.Length > MaxMessageLength) throw Invalid(); var envelope = ParseObject(json); if (string.IsNullOrEmpty(id)) return; if (envelope["version"] == null || envelope["version"].Type != JTokenType.Integer || envelope["version"].ToString() != "1" || envelope["command"] == null || envelope["command"].Type != JTokenType.String || envelope["payload"] == null) throw Invalid();
                // A payload is validated before the route lookup, so a bad payload for an
                // unregistered command reports INVALID_PAYLOAD, not UNSUPPORTED. A result that
                // fails ValidateResult is reported as OPERATION_FAILED, not INVALID_PAYLOAD.
                var command = (string)envelope["command"]; if (!NativeBridgeContract.Commands.TryGetValue(command, out var schema)) throw new NativeBridgeException("UNKNOWN_COMMAND", "Unknown bridge command"); NativeBridgeContract.Validate(envelope["payload"], schema); if (!routes.TryGetValue(command, out var operation)) throw new NativeBridgeException("UNSUPPORTED", "Command unavailable in this product"); var result = await operation(envelope["payload"], lifetime.Token); try{NativeBridgeContract.ValidateResult(command,result);}catch(NativeBridgeException){throw new NativeBridgeException("OPERATION_FAILED","Invalid native result");}
                // The data property is omitted entirely when the handler returns null.
                response = new JObject { ["version"] = 1, ["requestId"] = id, ["status"] = "success" }; if (result != null) response["data"] = JToken.FromObject(result);
            } catch (Exception ex) { if (id == null || disposed) return; var code = (ex as NativeBridgeException)?.Code ?? (ex is JsonException ? "INVALID_PAYLOAD" : ex is UnauthorizedAccessException ? "PERMISSION_DENIED" : "OPERATION_FAILED"); response = new JObject { ["version"] = 1, ["requestId"] = id, ["status"] = "error", ["error"] = new JObject { ["code"] = code, ["message"] = (ex as NativeBridgeException)?.Message ?? "Native operation failed" } }; }
            // If Dispose ran while the handler was awaited, no reply is sent.
            if (!disposed) send(response);
        }
        /// <summary>
        /// Queued events are flushed in publish order while ready stays true. Without
        /// acknowledgements each task completes as its event is sent. With acknowledgements the
        /// tasks stay pending until Acknowledge. Setting false only makes later events queue.
        /// </summary>
        public void SetReady(bool value) { if (disposed) return; ready = value; while (ready && events.Count > 0) { var item = events.Dequeue(); send(item.Item1); if (!acknowledgeEvents) item.Item2.TrySetResult(true); } }
        /// <summary>
        /// PublishAsync is not an async method, so an unknown name or an invalid payload still
        /// throws synchronously here.
        /// </summary>
        public void Publish<T>(string name, T data) => PublishAsync(name, data);
        /// <summary>
        /// With acknowledgements, a 32-hex-digit delivery id is added to the top-level envelope as
        /// __nativeBridgeDeliveryId. RunContinuationsAsynchronously keeps awaiting code from
        /// running inside send or Acknowledge.
        /// </summary>
        public Task PublishAsync<T>(string name, T data) { if (disposed) return Task.CompletedTask; if (!NativeBridgeContract.Events.TryGetValue(name, out var schema)) throw new ArgumentException("Unknown event", nameof(name)); var payload = JToken.FromObject(data); NativeBridgeContract.Validate(payload, schema); var evt = new JObject { ["version"] = 1, ["event"] = name, ["data"] = payload }; var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); if (acknowledgeEvents) { var id = Guid.NewGuid().ToString("N"); evt["__nativeBridgeDeliveryId"] = id; deliveries.Add(id, completion); } if (ready) { send(evt); if (!acknowledgeEvents) completion.TrySetResult(true); } else events.Enqueue(Tuple.Create(evt, completion)); return completion.Task; }
        /// <summary>
        /// An unknown or already used delivery id is ignored.
        /// </summary>
        public void Acknowledge(string deliveryId) { if (deliveries.TryGetValue(deliveryId, out var completion)) { deliveries.Remove(deliveryId); completion.TrySetResult(true); } }
        /// <summary>
        /// The token is canceled before the collections are cleared, so running handlers see
        /// cancellation. Queued events and unacknowledged events both end as canceled tasks. A
        /// second call does nothing.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; lifetime.Cancel(); while (events.Count>0) events.Dequeue().Item2.TrySetCanceled(); foreach(var delivery in deliveries.Values) delivery.TrySetCanceled(); deliveries.Clear(); requests.Clear(); routes.Clear(); lifetime.Dispose(); }
        internal static NativeBridgeException Invalid() => new NativeBridgeException("INVALID_PAYLOAD", "Invalid bridge payload");
        /// <summary>
        /// Parsing is strict: date-like strings stay strings, nesting is capped at depth 32, and
        /// duplicate property names throw. Any content after the root object throws, so
        /// '{"a":1}{"b":2}' is rejected, as is a non-object root.
        /// </summary>
        public static JObject ParseObject(string json) { using (var reader = new JsonTextReader(new StringReader(json))) { reader.DateParseHandling = DateParseHandling.None; reader.MaxDepth = 32; var value = JObject.Load(reader, new JsonLoadSettings{DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error}); if(reader.Read()) throw new JsonReaderException("Additional JSON content"); return value; } }
        /// <summary>
        /// Only a top-level requestId (reader depth 1) counts, and it must be a non-empty string.
        /// The first such property decides the id. Oversized input is cut to the limit so it can
        /// still be answered. A parse error before the id is reached yields null.
        /// </summary>
        private static string ReadRequestId(string json) { if (json == null) return null; using (var reader = new JsonTextReader(new StringReader(json.Length <= MaxMessageLength ? json : json.Substring(0, MaxMessageLength)))) { reader.MaxDepth = 32; reader.DateParseHandling = DateParseHandling.None; try { while (reader.Read()) if (reader.Depth == 1 && reader.TokenType == JsonToken.PropertyName && (string)reader.Value == "requestId") return reader.Read() && reader.TokenType == JsonToken.String && !string.IsNullOrEmpty((string)reader.Value) ? (string)reader.Value : null; } catch (JsonException) { } } return null; }
    }

    /// <summary>
    /// These payload classes are used as Register's T. Their property names mirror the schema field
    /// names exactly, which is what lets ToObject map them. EmptyPayload fits commands with an
    /// empty schema.
    /// </summary>
    public sealed class EmptyPayload { }
    public sealed class TextPayload { public string text { get; set; } }
    public sealed class UrlPayload { public string url { get; set; } }
    public sealed class NamePayload { public string name { get; set; } }
    public sealed class StoragePayload { public string storage { get; set; } }
    public sealed class EnabledPayload { public bool enabled { get; set; } }
    public sealed class ColorPayload { public string color { get; set; } }
    public sealed class WidthPayload { public bool wide { get; set; } }
    /// <summary>
    /// By the time this is filled, the schema has limited mode to 0, 1, 3, 4 or 5.
    /// </summary>
    public sealed class DisablePayload { public int mode { get; set; } }
    public sealed class ApplicationPayload { public string app { get; set; } }
    public sealed class AddinPayload { public string value { get; set; } }
    public sealed class DocumentPayload { public string mode { get; set; } }
    /// <summary>
    /// id is null when the field is omitted or sent as JSON null.
    /// </summary>
    public sealed class SentencePayload { public string id { get; set; } }
    public sealed class CachePayload { public string Text { get; set; } public string Data { get; set; } }
    public class WordRangePayload { public string text { get; set; } public string id { get; set; } }
    /// <summary>
    /// corrText is null when the optional field is absent.
    /// </summary>
    public sealed class ReplacementPayload : WordRangePayload { public bool replaceAll { get; set; } public bool highlight { get; set; } public string corrText { get; set; } }
    public sealed class AuthPayload { public int loginType { get; set; } public int eventLocation { get; set; } }
    public sealed class ModePayload { public string lastUsedServices { get; set; } }
    /// <summary>
    /// Each value is null when omitted. Otherwise the "size" type has already bounded it to greater
    /// than 0 and at most 10000.
    /// </summary>
    public sealed class SizePayload { public double? width { get; set; } public double? height { get; set; } }
}
