/*
 * Tests for the native bridge between the WebView page and the host. Requests are JSON envelopes
 * with version, requestId, command and payload, and NativeBridgeRoutes.Configure wires each
 * command to a delegate in NativeBridgeOperations. Every message the endpoint sends, whether
 * answer or event, lands in the sent list, which the asserts search by requestId or event name.
 * The tests cover routing, error codes, replayed ids, events held until the page is ready,
 * acknowledged delivery, and NativeDocumentPolicy's checks on document, navigation and resource
 * URLs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WebView2Host.NativeBridge;
using Xunit;

namespace DesktopApp.Tests
{
    public class NativeBridgeTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so this list starts empty every time.
        /// </summary>
        private readonly List<JObject> sent = new List<JObject>();

        private NativeBridgeEndpoint Endpoint(NativeBridgeOperations operations)
        {
            var bridge = new NativeBridgeEndpoint(sent.Add);
            NativeBridgeRoutes.Configure(bridge, operations);
            return bridge;
        }

        private static string Request(string id, string command, object payload) =>
            new JObject { ["version"] = 1, ["requestId"] = id, ["command"] = command, ["payload"] = JToken.FromObject(payload) }.ToString();

        /// <summary>
        /// Fails unless exactly one sent message carries the id, which also checks that each
        /// request is answered only once.
        /// </summary>
        private JObject Answer(string id) => sent.Single(x => (string)x["requestId"] == id);

        [Fact]
        public async Task Command_is_routed_to_its_operation_and_answered()
        {
            string opened = null;
            var bridge = Endpoint(new NativeBridgeOperations
            {
                AppGetVersion = (p, ct) => Task.FromResult<object>(new { version = "1.2.3" }),
                BrowserOpenUrl = (p, ct) => { opened = p.url; return Task.FromResult<object>(null); },
            });

            await bridge.ReceiveAsync(Request("a", "app.getVersion", new { }));
            await bridge.ReceiveAsync(Request("b", "browser.openUrl", new { url = "https://example.org/x" }));

            Assert.Equal("success", (string)Answer("a")["status"]);
            Assert.Equal("1.2.3", (string)Answer("a")["data"]["version"]);
            Assert.Equal("https://example.org/x", opened);
            // An operation that returns null gives an answer whose data is null.
            Assert.Null(Answer("b")["data"]);
            // SupportedCommands lists only the commands that have an operation, in that order.
            Assert.Equal(new[] { "app.getVersion", "browser.openUrl" }, bridge.SupportedCommands);
        }

        [Fact]
        public async Task Bad_requests_and_results_are_refused_with_their_codes()
        {
            var bridge = Endpoint(new NativeBridgeOperations
            {
                BrowserOpenUrl = (p, ct) => Task.FromResult<object>(null),
                // The shape the contract refuses: selection.replaceText answers { accepted }.
                SelectionReplaceText = (p, ct) => Task.FromResult<object>(new { replaced = true }),
            });

            // Trace of codes: an unknown command name gives UNKNOWN_COMMAND, and office.getInfo,
            // known but with no operation, gives UNSUPPORTED. A file URL, or an extra payload
            // property, gives INVALID_PAYLOAD.
            await bridge.ReceiveAsync(Request("unknown", "app.noSuchThing", new { }));
            await bridge.ReceiveAsync(Request("missing", "office.getInfo", new { }));
            await bridge.ReceiveAsync(Request("file", "browser.openUrl", new { url = "file:///etc/passwd" }));
            await bridge.ReceiveAsync(Request("extra", "browser.openUrl", new { url = "https://a.b", more = 1 }));
            // This operation runs, but its result has the wrong shape, which turns into
            // OPERATION_FAILED.
            await bridge.ReceiveAsync(Request("shape", "selection.replaceText", new { text = "x" }));
            // The payload string alone is MaxMessageLength characters long, so the whole message
            // is longer than the limit.
            await bridge.ReceiveAsync("{\"version\":1,\"requestId\":\"big\",\"command\":\"app.getVersion\",\"payload\":{\"x\":\"" + new string('a', NativeBridgeEndpoint.MaxMessageLength) + "\"}}");
            // A command property repeated in one object is refused even though both values agree.
            await bridge.ReceiveAsync("{\"version\":1,\"requestId\":\"dup\",\"command\":\"app.getVersion\",\"command\":\"app.getVersion\",\"payload\":{}}");

            Assert.Equal("UNKNOWN_COMMAND", (string)Answer("unknown")["error"]["code"]);
            Assert.Equal("UNSUPPORTED", (string)Answer("missing")["error"]["code"]);
            Assert.Equal("INVALID_PAYLOAD", (string)Answer("file")["error"]["code"]);
            Assert.Equal("INVALID_PAYLOAD", (string)Answer("extra")["error"]["code"]);
            Assert.Equal("OPERATION_FAILED", (string)Answer("shape")["error"]["code"]);
            Assert.Equal("INVALID_PAYLOAD", (string)Answer("big")["error"]["code"]);
            Assert.Equal("INVALID_PAYLOAD", (string)Answer("dup")["error"]["code"]);
        }

        [Fact]
        public async Task A_replayed_request_id_is_answered_once()
        {
            int calls = 0;
            var bridge = Endpoint(new NativeBridgeOperations { AppActivate = (p, ct) => { calls++; return Task.FromResult<object>(null); } });

            await bridge.ReceiveAsync(Request("same", "app.activate", new { }));
            // The second request with the same id runs nothing and sends nothing.
            await bridge.ReceiveAsync(Request("same", "app.activate", new { }));

            Assert.Equal(1, calls);
            Assert.Single(sent);
        }

        [Fact]
        public async Task Events_wait_for_the_page_and_are_delivered_in_order()
        {
            var bridge = Endpoint(new NativeBridgeOperations());

            // Before SetReady the publishes are held: nothing is sent and the tasks stay
            // incomplete.
            var first = bridge.PublishAsync("app.activateRequested", new { byHotKey = true });
            var second = bridge.PublishAsync("office.visibilityChanged", new { isVisible = false });
            Assert.Empty(sent);
            Assert.False(first.IsCompleted);

            // Going ready sends the held events in publish order, each message carrying the event
            // name and its data.
            bridge.SetReady(true);
            await Task.WhenAll(first, second);

            Assert.Equal(new[] { "app.activateRequested", "office.visibilityChanged" }, sent.Select(x => (string)x["event"]));
            Assert.True((bool)sent[0]["data"]["byHotKey"]);
        }

        [Fact]
        public void Events_the_contract_refuses_are_not_sent()
        {
            var bridge = Endpoint(new NativeBridgeOperations());
            bridge.SetReady(true);

            // Payloads are checked per event: a wrong property name, or a key value the contract
            // does not allow, throws NativeBridgeException, and an unknown event name throws
            // ArgumentException. Only the single-space key gets through.
            Assert.Throws<NativeBridgeException>(() => bridge.Publish("office.visibilityChanged", new { visible = true }));
            Assert.Throws<NativeBridgeException>(() => bridge.Publish("keyboard.shortcutRequested", new { key = "Space" }));
            Assert.Throws<System.ArgumentException>(() => bridge.Publish("no.such.event", new { }));
            bridge.Publish("keyboard.shortcutRequested", new { key = " " });

            Assert.Single(sent);
        }

        [Fact]
        public async Task Acknowledged_events_complete_only_when_the_page_confirms()
        {
            // With acknowledgeEvents, the endpoint adds a delivery id to each event, and the
            // publish task completes only once Acknowledge gets that id.
            var bridge = new NativeBridgeEndpoint(sent.Add, acknowledgeEvents: true);
            bridge.SetReady(true);

            var delivery = bridge.PublishAsync("app.quitting", new { });
            var id = (string)sent.Single()["__nativeBridgeDeliveryId"];
            Assert.False(delivery.IsCompleted);

            bridge.Acknowledge(id);
            await delivery;
            bridge.Dispose();
        }

        [Theory]
        [InlineData("file:///opt/app/index.html", "file:///opt/app/index.html", true)]
        [InlineData("file:///opt/app/index.html", "file:///opt/app/", true)]
        [InlineData("file:///opt/app/index.html", "file:///opt/app/other.html", false)]
        [InlineData("https://ui.example.org/app?x=1", "https://ui.example.org/app?x=2", false)]
        [InlineData("https://ui.example.org/app", "https://evil.example.org/app", false)]
        public void Only_the_expected_document_is_trusted(string expected, string source, bool trusted)
        {
            // Cases: the same URL, or the document's folder, passes IsTrusted; another file in
            // that folder, a different query or a different host does not.
            Assert.Equal(trusted, NativeDocumentPolicy.IsTrusted(new System.Uri(expected), source));
        }

        [Fact]
        public void Navigation_and_resources_stay_inside_the_document()
        {
            var document = new System.Uri("file:///opt/app/index.html");

            // IsTrustedNavigation refuses the folder URL that IsTrusted accepts.
            Assert.False(NativeDocumentPolicy.IsTrustedNavigation(document, "file:///opt/app/"));
            // Resources must sit under the document's folder. app2 shares the prefix but is
            // refused, and System.Uri removes the '..' segment, which takes that path out of the
            // folder.
            Assert.True(NativeDocumentPolicy.IsAllowedResource(document, new System.Uri("file:///opt/app/js/main.js")));
            Assert.False(NativeDocumentPolicy.IsAllowedResource(document, new System.Uri("file:///opt/app2/main.js")));
            Assert.False(NativeDocumentPolicy.IsAllowedResource(document, new System.Uri("file:///opt/app/../secret.txt")));
            // An https resource is allowed from a file document, but a file resource from an https
            // document is refused.
            Assert.True(NativeDocumentPolicy.IsAllowedResource(document, new System.Uri("https://cdn.example.org/a.js")));
            Assert.False(NativeDocumentPolicy.IsAllowedResource(new System.Uri("https://ui.example.org/"), new System.Uri("file:///opt/app/a.js")));
        }
    }
}
