// Stand-in for the browser's script engine behind Eto's WebView: one Jint engine per shown document, whose global
// object is `window`, with the few browser objects the pages here use (console, chrome.webview, document
// fullscreen, getElementById, navigator, location) and a synchronous __standInFetch(url) -> {status, length}.
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Runtime;

namespace EtoPlatform;

internal sealed class PageScript
{
    // Jint is not thread-safe: every script of every page runs under this lock.
    internal static readonly object Lock = new object();

    /// <summary>
    /// The page objects here are only these few: getElementById gives a bare object with an empty
    /// textContent, found by matching an id attribute in the raw HTML, and writes to it show
    /// nowhere, unlike a browser DOM.
    /// </summary>
    private const string Bootstrap = @"
(function (g) {
  var log = __standInLog, post = __standInPost, fullscreen = __standInFullscreen, isFullscreen = __standInIsFullscreen,
      hasId = __standInHasId, href = __standInHref, navigate = __standInNavigate, fetchRaw = __standInFetchRaw;
  function text(args) {
    return Array.prototype.map.call(args, function (a) {
      if (typeof a === 'string') return a;
      try { var j = JSON.stringify(a); return j === undefined ? String(a) : j; } catch (e) { return String(a); }
    }).join(' ');
  }
  g.window = g;
  g.console = {
    log: function () { log(text(arguments)); },
    warn: function () { log('warning: ' + text(arguments)); },
    error: function () { log('error: ' + text(arguments)); }
  };
  g.chrome = { webview: { postMessage: function (m) { post(typeof m === 'string' ? m : JSON.stringify(m)); } } };
  g.navigator = { language: 'en-US', languages: ['en-US', 'en'], userAgent: 'StandInWebView' };
  var root = {
    tagName: 'HTML',
    requestFullscreen: function () { fullscreen(true); return Promise.resolve(); }
  };
  var elements = {};
  g.document = {
    documentElement: root,
    get fullscreenElement() { return isFullscreen() ? root : null; },
    exitFullscreen: function () { fullscreen(false); return Promise.resolve(); },
    getElementById: function (id) {
      id = String(id);
      if (!hasId(id)) return null;
      return elements[id] || (elements[id] = { id: id, textContent: '' });
    }
  };
  var location = {
    get href() { return href(); },
    set href(v) { navigate(String(v)); },
    toString: function () { return href(); }
  };
  Object.defineProperty(g, 'location', { get: function () { return location; }, set: function (v) { navigate(String(v)); } });
  g.document.location = location;
  g.__standInFetch = function (url) { return JSON.parse(fetchRaw(String(url))); };
  ['__standInLog', '__standInPost', '__standInFullscreen', '__standInIsFullscreen', '__standInHasId',
   '__standInHref', '__standInNavigate', '__standInFetchRaw'].forEach(function (n) { delete g[n]; });
})(this);";

    private static readonly Regex ScriptTag = new Regex(@"<script\b([^>]*)>(.*?)</script\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex TypeAttr = new Regex(@"\btype\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase);
    private static readonly Regex SrcAttr = new Regex(@"\bsrc\s*=", RegexOptions.IgnoreCase);

    private readonly Engine _engine;
    private readonly string _html;
    private readonly Action<string> _log;

    internal PageScript(Uri url, string html, StandInWebViewHandler owner)
    {
        Url = url;
        _html = html ?? "";
        _log = line => owner.WriteLine("[page] " + line);
        _engine = new Engine();
        _engine.SetValue("__standInLog", new Action<string>(_log));
        _engine.SetValue("__standInPost", new Action<string>(owner.PostFromPage));
        _engine.SetValue("__standInFullscreen", new Action<bool>(owner.SetFullscreenFromPage));
        _engine.SetValue("__standInIsFullscreen", new Func<bool>(() => owner.Core.ContainsFullScreenElement));
        _engine.SetValue("__standInHasId", new Func<string, bool>(HasId));
        _engine.SetValue("__standInHref", new Func<string>(() => Url.ToString()));
        _engine.SetValue("__standInNavigate", new Action<string>(target => owner.NavigateFromPage(this, target)));
        _engine.SetValue("__standInFetchRaw", new Func<string, string>(target => owner.FetchForPage(this, target)));
        lock (Lock) _engine.Execute(Bootstrap);
    }

    internal Uri Url { get; }

    /// <summary>Runs the document's inline scripts in order; a failing script is reported and the next one runs.</summary>
    internal void RunInlineScripts()
    {
        foreach (Match m in ScriptTag.Matches(_html))
        {
            var attrs = m.Groups[1].Value;
            // A script with a src attribute is skipped and never fetched, whereas a browser loads
            // and runs it in document order.
            if (SrcAttr.IsMatch(attrs)) continue;
            var type = TypeAttr.Match(attrs);
            // Module scripts run here at once, as classic scripts in the shared global scope,
            // whereas a browser defers them and gives each its own scope.
            if (type.Success && type.Groups[1].Value.IndexOf("javascript", StringComparison.OrdinalIgnoreCase) < 0
                && !type.Groups[1].Value.Equals("module", StringComparison.OrdinalIgnoreCase)) continue;
            try { lock (Lock) _engine.Execute(m.Groups[2].Value); }
            catch (Exception ex) { _log("script error: " + Describe(ex)); }
        }
    }

    /// <summary>Runs a script as WebView2's ExecuteScriptAsync does here: wrapped in a function, the result
    /// returned JSON-encoded ("null" for undefined or on a script error).</summary>
    internal string RunWrapped(string script) => Run("(function () {\n" + script + "\n})()");

    /// <summary>Evaluates a script as a program and returns its completion value JSON-encoded.</summary>
    internal string Run(string script)
    {
        try
        {
            lock (Lock)
            {
                var value = _engine.Evaluate(script);
                var json = new JsonSerializer(_engine).Serialize(value);
                return json.IsUndefined() ? "null" : json.AsString();
            }
        }
        catch (Exception ex)
        {
            _log("script error: " + Describe(ex));
            return "null";
        }
    }

    private bool HasId(string id) =>
        Regex.IsMatch(_html, @"\bid\s*=\s*[""']?" + Regex.Escape(id) + @"[""'\s/>]", RegexOptions.IgnoreCase);

    private static string Describe(Exception ex) =>
        ex is JavaScriptException js ? js.Message + (js.Location.Start.Line > 0 ? " (line " + js.Location.Start.Line + ")" : "") : ex.Message;
}
