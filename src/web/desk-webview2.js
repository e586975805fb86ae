// The page's side of the channel that the window speaks over window.chrome.webview, as the one
// global window.desk. call() settles with the reply that carries its id; send() gets no reply;
// on() receives the window's {event, data} posts; write() sends one chunk of the open file.
(function () {
  'use strict';
  var view = window.chrome && window.chrome.webview;
  if (!view) return;
  var next = 1, pending = {}, handlers = {};

  function post(message) {
    var id = next++;
    var reply = new Promise(function (resolve, reject) { pending[id] = { resolve: resolve, reject: reject }; });
    view.postMessage(typeof message === 'function' ? message(id) : Object.assign({ id: id }, message));
    return reply;
  }

  view.addEventListener('message', function (e) {
    var m = e.data;
    if (!m) return;
    if (m.event) (handlers[m.event] || []).forEach(function (fn) { fn(m.data); });
    else if (pending[m.id]) {
      var p = pending[m.id];
      delete pending[m.id];
      if ('error' in m) p.reject(new Error(m.error)); else p.resolve(m.result);
    }
  });

  window.desk = {
    call: function (method, args) { return post({ method: method, args: args }); },
    send: function (method, args) { view.postMessage({ method: method, args: args }); },
    on: function (event, fn) { (handlers[event] = handlers[event] || []).push(fn); },
    write: function (seq, base64) {
      return post(function (id) { return 'files:write|' + id + '|' + seq + '|' + base64; });
    }
  };
})();
