// WebView diagnostics of the SuperCode page (test packages only, see SuperCodeWebViewDiagnostics).
// Runs at document start and posts one JSON object per event to the "galvariaPageDiagnostics"
// handler; the host drops oversized messages, rate-limits and redacts what it logs.
(function () {
  'use strict';
  var handlers = window.webkit && window.webkit.messageHandlers;
  var handler = handlers && handlers.galvariaPageDiagnostics;
  if (!handler || window.__galvariaPageDiagnostics) return;
  window.__galvariaPageDiagnostics = true;

  function text(value, limit) {
    return String(value == null ? '' : value).slice(0, limit);
  }

  function post(entry) {
    try {
      entry.href = text(location.href, 2048);
      handler.postMessage(JSON.stringify(entry));
    } catch (ignored) {
    }
  }

  function target(element) {
    return {
      tagName: text(element.tagName, 24),
      placeholder: text(element.placeholder, 256),
      readOnly: !!element.readOnly,
      disabled: !!element.disabled
    };
  }

  window.addEventListener('error', function (event) {
    post({
      type: 'error',
      message: text(event.message, 2048),
      source: text(event.filename, 2048),
      line: event.lineno || 0,
      column: event.colno || 0
    });
  }, true);

  window.addEventListener('unhandledrejection', function (event) {
    var reason = event.reason;
    post({ type: 'unhandledrejection', message: text(reason && reason.message || reason, 2048) });
  });

  document.addEventListener('focusin', function (event) {
    var element = event.target;
    if (element && (element.tagName === 'INPUT' || element.tagName === 'TEXTAREA')) {
      post({ type: 'focus', target: target(element) });
    }
  }, true);
})();
