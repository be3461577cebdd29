/*
 * Holds the JavaScript that sets up the page side of a message bridge to the native host over
 * chrome.webview. The script queues host messages until a consumer subscribes, then hands each one
 * to every subscriber and acknowledges tagged deliveries. It exposes a frozen
 * globalThis.__nativeHostBridge with post and subscribe, and it detaches itself on pagehide.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace WebView2Host.NativeBridge {
    public static class NativeBridgeBootstrap {
        /// <summary>
        /// The script returns at once in any frame but the top one. It drops messages whose version
        /// is not 1. Each subscribe posts __nativeBridgeReady true and flushes the queue in order,
        /// and removing the last listener posts false. The delivery id is stripped before listeners
        /// see a message and is acked after all of them have run, even if one threw.
        /// </summary>
        public const string Script = @"(() => {
          if (globalThis !== globalThis.top) return;
          const listeners = new Set();
          const pending = [];
          const endpoint = globalThis.chrome.webview;
          const dispatch = message => {
            const deliveryId = message.__nativeBridgeDeliveryId;
            delete message.__nativeBridgeDeliveryId;
            for (const listener of [...listeners]) {
              try { listener(message); } catch (_) { /* One consumer cannot prevent other consumers. */ }
            }
            if (deliveryId) endpoint.postMessage({__nativeBridgeAck:deliveryId});
          };
          const receive = e => {
            const message = e.data;
            if (!message || message.version !== 1) return;
            if (!listeners.size) { pending.push(message); return; }
            dispatch(message);
          };
          endpoint.addEventListener('message', receive);
          Object.defineProperty(globalThis, '__nativeHostBridge', { value: Object.freeze({
            post: request => endpoint.postMessage(request),
            subscribe: listener => {
              listeners.add(listener);
              endpoint.postMessage({__nativeBridgeReady:true});
              while (pending.length) dispatch(pending.shift());
              return () => {
                listeners.delete(listener);
                if (!listeners.size) endpoint.postMessage({__nativeBridgeReady:false});
              };
            }
          }), configurable: false, writable: false });
          globalThis.addEventListener('pagehide', () => {
            listeners.clear(); pending.length = 0;
            endpoint.removeEventListener('message', receive);
          }, {once:true});
        })();";
    }
}
