// Stand-in for the project's web service: the plain agent page served at the agent UI paths.
namespace ServiceStandIn
{
    public static class AgentPage
    {
        // One inline ES5 script, no DOM: the four functions the panel pushes to print what they get
        // ("PAGE <name> <json>"), and window.dtb to post bridge messages {id, method, args, nonce}.
        public const string Html = @"<!DOCTYPE html>
<html>
<head><meta charset=""utf-8""><title>Agent page (stand-in)</title></head>
<body>
<script>
(function () {
  var nonce = null;
  var seq = 0;
  function show(name, x) { console.log('PAGE ' + name + ' ' + JSON.stringify(x)); }
  function post(method, args, withNonce) {
    seq += 1;
    var msg = { id: 'pg-' + seq + '-' + Math.floor(Math.random() * 1e9).toString(36), method: method, args: args || {} };
    if (withNonce) msg.nonce = nonce;
    window.chrome.webview.postMessage(JSON.stringify(msg));
    return msg.id;
  }
  window.__rhinoAgentInit = function (payload) { nonce = payload ? payload.panelKey : null; show('__rhinoAgentInit', payload); };
  window.__rhinoAgentReply = function (msg) { show('__rhinoAgentReply', msg); };
  window.__rhinoSelection = function (x) { show('__rhinoSelection', x); };
  window.__rhinoAgentProgress = function (x) { show('__rhinoAgentProgress', x); };
  window.dtb = {
    call: function (method, args) { return post(method, args, true); },
    callWithoutNonce: function (method, args) { return post(method, args, false); }
  };
})();
</script>
</body>
</html>
";
    }
}
