// Stand-in for the WebView2 control (Microsoft.Web.WebView2 1.0.2903.40) used off Windows, where the
// Edge runtime it needs does not exist. It does plain HTTP fetches and shows the page's text: it is not
// a renderer and runs no scripts. Only the members the application calls are mirrored, with the real
// package's names and signatures, so the same code compiles against the real control on Windows.
using System.Collections;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Shows the current page's text in a read-only text box; navigation is done by <see cref="CoreWebView2"/>.
    /// </summary>
    public class WebView2 : Control
    {
        private readonly TextBox _page = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private Task? _initialization;
        private CoreWebView2? _coreWebView2;

        public WebView2()
        {
            Controls.Add(_page);
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>Null until <see cref="EnsureCoreWebView2Async"/> has completed, as with the real control.</summary>
        public CoreWebView2 CoreWebView2 => _coreWebView2!;

        /// <summary>The current page, null before the first navigation.</summary>
        public Uri Source => _coreWebView2 is { Source: not "about:blank" } core ? new Uri(core.Source) : null!;

        public bool CanGoBack => _coreWebView2?.CanGoBack ?? false;

        public bool CanGoForward => _coreWebView2?.CanGoForward ?? false;

        public void GoBack() => _coreWebView2?.GoBack();

        public void GoForward() => _coreWebView2?.GoForward();

        public void Reload() => _coreWebView2?.Reload();

        /// <summary>Call on the UI thread: navigations continue on its synchronization context, so every event is raised there.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => _initialization ??= InitializeAsync(environment);

        /// <summary>
        /// Mono does not dock a plain Control's child again after the control is resized, so the page box
        /// is sized here.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            _page.Bounds = ClientRectangle;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _coreWebView2?.Close();
            }
            base.Dispose(disposing);
        }

        private async Task InitializeAsync(CoreWebView2Environment? environment)
        {
            environment ??= await CoreWebView2Environment.CreateAsync();
            _coreWebView2 = new CoreWebView2(environment, text => _page.Text = text, args => NavigationCompleted?.Invoke(this, args));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket,
        Manifest, SignedExchange, Ping, CspViolationReport, Other
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked,
        CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset,
        Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError,
        ValidAuthenticationCredentialsRequired, ValidProxyAuthenticationRequired
    }

    public enum CoreWebView2CookieSameSiteKind
    {
        None, Lax, Strict
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    /// <summary>
    /// A browser profile: its user data folder and its in-memory cookie jar, shared by every
    /// <see cref="CoreWebView2"/> created with it.
    /// </summary>
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string UserDataFolder { get; }

        internal CookieJar Cookies { get; } = new();

        /// <summary>Without a folder, the profile goes under the temp directory, named after the program.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null,
            CoreWebView2EnvironmentOptions? options = null)
        {
            var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), AppDomain.CurrentDomain.FriendlyName + ".WebView2"));
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder));
        }

        /// <summary><paramref name="Headers"/> holds "Name: value" lines; only Content-Type is read from it.</summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
            new(Content, StatusCode, ReasonPhrase, Headers ?? "");
    }

    /// <summary>
    /// Fetches pages and the resources they name (src attributes) over HTTP, raising WebResourceRequested
    /// before each request so handlers can inspect, change or answer it.
    /// </summary>
    public class CoreWebView2
    {
        private const string UserAgent = "Mozilla/5.0 (compatible; WebView2 stand-in)";
        private static readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly Regex _sourceAttribute = new(@"<([a-zA-Z][\w-]*)\s(?:[^>]*?\s)?src\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
        private static readonly Regex _tag = new(@"<(/?)([a-zA-Z][\w:-]*)(?:""[^""]*""|'[^']*'|[^'"">])*>");
        private static readonly HashSet<string> _blockTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "address", "article", "aside", "blockquote", "br", "dd", "div", "dl", "dt", "figcaption", "figure", "footer", "form",
            "h1", "h2", "h3", "h4", "h5", "h6", "header", "hr", "li", "main", "nav", "ol", "p", "pre", "section", "table", "tr", "ul"
        };

        private readonly List<(Regex Pattern, CoreWebView2WebResourceContext Context)> _filters = new();
        private readonly List<string> _history = new();
        private readonly Action<string> _showText;
        private readonly Action<CoreWebView2NavigationCompletedEventArgs> _navigationCompleted;
        private int _historyIndex = -1;
        private ulong _lastNavigationId;
        private (ulong Id, CancellationTokenSource Cancellation)? _active;

        internal CoreWebView2(CoreWebView2Environment environment, Action<string> showText, Action<CoreWebView2NavigationCompletedEventArgs> navigationCompleted)
        {
            Environment = environment;
            CookieManager = new CoreWebView2CookieManager(environment.Cookies);
            _showText = showText;
            _navigationCompleted = navigationCompleted;
        }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2CookieManager CookieManager { get; }

        /// <summary>The page's URI after redirects, without user info.</summary>
        public string Source { get; private set; } = "about:blank";

        public string DocumentTitle { get; private set; } = "";

        public bool CanGoBack => _historyIndex > 0;

        public bool CanGoForward => _historyIndex < _history.Count - 1;

        /// <summary>Patterns may use '*' for any run of characters.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
            _filters.Add((new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), ResourceContext));

        public void Navigate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var target))
            {
                throw new ArgumentException($"'{uri}' is not an absolute URI.", nameof(uri));
            }
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(target.AbsoluteUri);
            _historyIndex = _history.Count - 1;
            Start(target);
        }

        public void GoBack() => Revisit(_historyIndex - 1);

        public void GoForward() => Revisit(_historyIndex + 1);

        public void Reload() => Revisit(_historyIndex);

        /// <summary>Stops the running navigation without raising anything more; the control is going away.</summary>
        internal void Close()
        {
            _active?.Cancellation.Cancel();
            _active = null;
        }

        /// <summary>A running navigation is cancelled and completes as OperationCanceled, as a superseded one does in Edge.</summary>
        private void Supersede()
        {
            if (_active is { } old)
            {
                _active = null;
                old.Cancellation.Cancel();
                _navigationCompleted(new CoreWebView2NavigationCompletedEventArgs(false, 0, old.Id, CoreWebView2WebErrorStatus.OperationCanceled));
            }
        }

        /// <summary>Back, forward and reload navigate to a history entry without adding one.</summary>
        private void Revisit(int index)
        {
            if (index >= 0 && index < _history.Count)
            {
                _historyIndex = index;
                Start(new Uri(_history[index]));
            }
        }

        private void Start(Uri target)
        {
            Supersede();
            var navigation = (++_lastNavigationId, new CancellationTokenSource());
            _active = navigation;
            _ = RunAsync(navigation, target);
        }

        /// <summary>Runs on the caller's (UI) synchronization context; after every await it stops quietly if superseded.</summary>
        private async Task RunAsync((ulong Id, CancellationTokenSource Cancellation) navigation, Uri target)
        {
            var token = navigation.Cancellation.Token;
            bool IsCurrent() => _active == navigation;
            var request = CreateRequest(target, null);
            Page page;
            try
            {
                var response = await RaiseWebResourceRequestedAsync(request, CoreWebView2WebResourceContext.Document, token);
                page = response != null ? await ReadAsync(new Uri(request.Uri), response) : await FetchAsync(request, true, token);
            }
            catch (Exception ex)
            {
                if (IsCurrent())
                {
                    var status = ErrorStatusOf(ex);
                    Source = DocumentTitle = request.Uri;
                    _showText($"Navigation to {request.Uri} failed: {status}.\r\n{ex.Message}");
                    _active = null;
                    _navigationCompleted(new CoreWebView2NavigationCompletedEventArgs(false, 0, navigation.Id, status));
                }
                return;
            }
            if (!IsCurrent())
            {
                return;
            }
            Source = page.Uri.AbsoluteUri;
            DocumentTitle = page.IsHtml ? HtmlToText(Regex.Match(page.Body, @"<title\b[^>]*>([\s\S]*?)</title\s*>", RegexOptions.IgnoreCase).Groups[1].Value) : "";
            DocumentTitle = DocumentTitle.Length > 0 ? DocumentTitle : Source;
            _showText(page.IsHtml ? HtmlToText(page.Body) : page.Body);
            var authorization = request.Headers.Contains("Authorization") ? request.Headers.GetHeader("Authorization") : null;
            foreach (var (uri, context) in FindResources(page))
            {
                try
                {
                    var resourceRequest = CreateRequest(uri, IsSameOrigin(uri, page.Uri) ? authorization : null);
                    if (await RaiseWebResourceRequestedAsync(resourceRequest, context, token) == null)
                    {
                        await FetchAsync(resourceRequest, false, token);
                    }
                }
                catch (Exception)
                {
                    // A resource that fails to load does not fail the page.
                }
                if (!IsCurrent())
                {
                    return;
                }
            }
            _active = null;
            _navigationCompleted(new CoreWebView2NavigationCompletedEventArgs(true, page.StatusCode, navigation.Id, CoreWebView2WebErrorStatus.Unknown));
        }

        /// <summary>User info in the URI becomes Basic credentials, as a browser would send them, and is left out of the fetched URI.</summary>
        private static CoreWebView2WebResourceRequest CreateRequest(Uri uri, string? authorization)
        {
            var request = new CoreWebView2WebResourceRequest(uri.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped), "GET");
            request.Headers.SetHeader("User-Agent", UserAgent);
            request.Headers.SetHeader("Accept", "*/*");
            if (uri.UserInfo.Length > 0)
            {
                authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo)));
            }
            if (authorization != null)
            {
                request.Headers.SetHeader("Authorization", authorization);
            }
            return request;
        }

        private async Task<CoreWebView2WebResourceResponse?> RaiseWebResourceRequestedAsync(CoreWebView2WebResourceRequest request,
            CoreWebView2WebResourceContext context, CancellationToken token)
        {
            var handler = WebResourceRequested;
            if (handler == null || !_filters.Any(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == context) && f.Pattern.IsMatch(request.Uri)))
            {
                return null;
            }
            var args = new CoreWebView2WebResourceRequestedEventArgs(request, context);
            handler(this, args);
            if (args.Deferral is { } deferral)
            {
                await Task.WhenAny(deferral.Completion, Task.Delay(Timeout.Infinite, token));
            }
            token.ThrowIfCancellationRequested();
            return args.Response;
        }

        /// <summary>Follows redirects itself so the cookies each hop sets are stored and the jar's cookies go to each hop.</summary>
        private async Task<Page> FetchAsync(CoreWebView2WebResourceRequest request, bool readBody, CancellationToken token)
        {
            var original = new Uri(request.Uri);
            var uri = original;
            var method = new HttpMethod(request.Method);
            for (var hop = 0; ; hop++)
            {
                using var message = new HttpRequestMessage(method, uri);
                var cookies = new List<string>();
                foreach (var header in request.Headers)
                {
                    if (header.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase))
                    {
                        cookies.Add(header.Value);
                    }
                    else if (!header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase) || IsSameOrigin(uri, original))
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                cookies.AddRange(Environment.Cookies.Match(uri).Select(c => c.Name + "=" + c.Value));
                if (cookies.Count > 0)
                {
                    message.Headers.TryAddWithoutValidation("Cookie", string.Join("; ", cookies));
                }
                using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
                {
                    foreach (var setCookie in setCookies)
                    {
                        Environment.Cookies.Store(uri, setCookie);
                    }
                }
                var status = (int)response.StatusCode;
                if (status is 301 or 302 or 303 or 307 or 308 && response.Headers.Location is { } location && hop < 20)
                {
                    uri = new Uri(uri, location);
                    method = status == 303 ? HttpMethod.Get : method;
                    continue;
                }
                var mediaType = response.Content.Headers.ContentType?.MediaType;
                var body = readBody ? await response.Content.ReadAsStringAsync() : "";
                return new Page(uri, status, body, mediaType == null || mediaType.Contains("html"));
            }
        }

        private static async Task<Page> ReadAsync(Uri uri, CoreWebView2WebResourceResponse response)
        {
            var body = "";
            if (response.Content != null)
            {
                using var reader = new StreamReader(response.Content, Encoding.UTF8, true, 4096, leaveOpen: true);
                body = await reader.ReadToEndAsync();
            }
            var contentType = Regex.Match(response.RawHeaders, @"^\s*Content-Type\s*:\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline).Groups[1].Value;
            return new Page(uri, response.StatusCode, body, contentType.Length == 0 || contentType.Contains("html"));
        }

        /// <summary>Each distinct http(s) src attribute outside comments and inline script, resolved against the page.</summary>
        private static IEnumerable<(Uri Uri, CoreWebView2WebResourceContext Context)> FindResources(Page page)
        {
            if (!page.IsHtml)
            {
                yield break;
            }
            var html = Regex.Replace(page.Body, @"<!--[\s\S]*?-->", "");
            html = Regex.Replace(html, @"(<script\b[^>]*>)[\s\S]*?</script\s*>", "$1", RegexOptions.IgnoreCase);
            var seen = new HashSet<string>();
            foreach (Match match in _sourceAttribute.Matches(html))
            {
                var value = WebUtility.HtmlDecode(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value).Trim();
                if (Uri.TryCreate(page.Uri, value, out var uri) && uri.Scheme is "http" or "https" && seen.Add(uri.AbsoluteUri))
                {
                    yield return (uri, match.Groups[1].Value.ToLowerInvariant() switch
                    {
                        "img" => CoreWebView2WebResourceContext.Image,
                        "script" => CoreWebView2WebResourceContext.Script,
                        _ => CoreWebView2WebResourceContext.Other
                    });
                }
            }
        }

        /// <summary>Drops head, scripts, styles and tags (block tags become line breaks), decodes entities and collapses whitespace.</summary>
        private static string HtmlToText(string html)
        {
            html = Regex.Replace(html, @"<!--[\s\S]*?-->|<[!?][^>]*>|<(head|script|style|title|template)\b[\s\S]*?</\1\s*>", " ", RegexOptions.IgnoreCase);
            html = _tag.Replace(html, m => _blockTags.Contains(m.Groups[2].Value) ? "\n" : m.Groups[2].Value is "td" or "th" ? " " : "");
            var lines = WebUtility.HtmlDecode(html).Split('\n').Select(line => Regex.Replace(line, @"[\s\u00A0]+", " ").Trim());
            return string.Join("\r\n", lines.Where(line => line.Length > 0));
        }

        private static bool IsSameOrigin(Uri a, Uri b) => Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

        private static CoreWebView2WebErrorStatus ErrorStatusOf(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                switch (e)
                {
                    case WebException { Status: WebExceptionStatus.NameResolutionFailure }:
                    case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }:
                        return CoreWebView2WebErrorStatus.HostNameNotResolved;
                    case WebException { Status: WebExceptionStatus.ConnectFailure }:
                    case SocketException { SocketErrorCode: SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.NetworkUnreachable }:
                        return CoreWebView2WebErrorStatus.CannotConnect;
                    case WebException { Status: WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure }:
                    case SocketException { SocketErrorCode: SocketError.ConnectionAborted or SocketError.ConnectionReset }:
                        return CoreWebView2WebErrorStatus.ConnectionAborted;
                    case TaskCanceledException:
                    case WebException { Status: WebExceptionStatus.Timeout }:
                        return CoreWebView2WebErrorStatus.Timeout;
                }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        private sealed record Page(Uri Uri, int StatusCode, string Body, bool IsHtml);
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
        {
            Request = request;
            ResourceContext = context;
        }

        public CoreWebView2WebResourceRequest Request { get; }

        /// <summary>Set to answer the request without contacting the server.</summary>
        public CoreWebView2WebResourceResponse? Response { get; set; }

        public CoreWebView2WebResourceContext ResourceContext { get; }

        internal CoreWebView2Deferral? Deferral { get; private set; }

        /// <summary>The request waits until the deferral is completed, so a handler can decide asynchronously.</summary>
        public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
    }

    public class CoreWebView2Deferral
    {
        private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal CoreWebView2Deferral()
        {
        }

        internal Task Completion => _completion.Task;

        public void Complete() => _completion.TrySetResult(true);
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method)
        {
            Uri = uri;
            Method = method;
        }

        public string Uri { get; set; }

        public string Method { get; set; }

        public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    }

    /// <summary>Header names are compared case-insensitively; each name has one value.</summary>
    public class CoreWebView2HttpRequestHeaders : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> _headers = new();

        internal CoreWebView2HttpRequestHeaders()
        {
        }

        /// <summary>Null when the header is absent; check <see cref="Contains"/> first.</summary>
        public string GetHeader(string name) => _headers.FirstOrDefault(h => IsNamed(h, name)).Value;

        public bool Contains(string name) => _headers.Any(h => IsNamed(h, name));

        public void SetHeader(string name, string value)
        {
            var index = _headers.FindIndex(h => IsNamed(h, name));
            if (index >= 0)
            {
                _headers[index] = new KeyValuePair<string, string>(_headers[index].Key, value);
            }
            else
            {
                _headers.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _headers.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static bool IsNamed(KeyValuePair<string, string> header, string name) => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase);
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string rawHeaders)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            RawHeaders = rawHeaders;
        }

        public int StatusCode { get; }

        public string ReasonPhrase { get; }

        public Stream Content { get; }

        internal string RawHeaders { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode, ulong navigationId, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            HttpStatusCode = httpStatusCode;
            NavigationId = navigationId;
            WebErrorStatus = webErrorStatus;
        }

        /// <summary>True whenever a response arrived (from the server or a handler), whatever its status code.</summary>
        public bool IsSuccess { get; }

        public int HttpStatusCode { get; }

        public ulong NavigationId { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CookieJar _jar;

        internal CoreWebView2CookieManager(CookieJar jar)
        {
            _jar = jar;
        }

        /// <summary>Null or empty gives every cookie of the profile; otherwise those a request to that URI would send.</summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string? uri) =>
            Task.FromResult(_jar.Match(string.IsNullOrEmpty(uri) ? null : new Uri(uri)).Select(c => c.Copy()).ToList());
    }

    /// <summary>
    /// As in Edge, Domain is the host for host-only cookies and ".domain" for cookies that also go to subdomains;
    /// a session cookie's Expires is DateTime.MinValue.
    /// </summary>
    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path, bool isSession)
        {
            Name = name;
            Value = value;
            Domain = domain;
            Path = path;
            IsSession = isSession;
        }

        public string Name { get; }

        public string Value { get; set; }

        public string Domain { get; }

        public string Path { get; }

        public DateTime Expires { get; set; }

        public bool IsHttpOnly { get; set; }

        public CoreWebView2CookieSameSiteKind SameSite { get; set; }

        public bool IsSecure { get; set; }

        public bool IsSession { get; }

        internal CoreWebView2Cookie Copy() => (CoreWebView2Cookie)MemberwiseClone();
    }

    /// <summary>
    /// A profile's cookies, kept in memory. SameSite is recorded but not enforced: the stand-in sends every
    /// matching cookie, since all its requests come from the page the user navigated to.
    /// </summary>
    internal sealed class CookieJar
    {
        private readonly List<CoreWebView2Cookie> _cookies = new();

        /// <summary>Stores one Set-Cookie header received from <paramref name="uri"/>; an expiry in the past deletes the cookie.</summary>
        public void Store(Uri uri, string header)
        {
            var parts = header.Split(';');
            var separator = parts[0].IndexOf('=');
            var name = separator > 0 ? parts[0].Substring(0, separator).Trim() : "";
            if (name.Length == 0)
            {
                return;
            }
            var host = uri.Host.ToLowerInvariant();
            var domain = host;
            var path = uri.AbsolutePath.Substring(0, Math.Max(1, uri.AbsolutePath.LastIndexOf('/')));
            DateTime? expires = null;
            bool secure = false, httpOnly = false;
            var sameSite = CoreWebView2CookieSameSiteKind.Lax;
            foreach (var part in parts.Skip(1))
            {
                var equals = part.IndexOf('=');
                var key = (equals < 0 ? part : part.Substring(0, equals)).Trim().ToLowerInvariant();
                var value = equals < 0 ? "" : part.Substring(equals + 1).Trim();
                switch (key)
                {
                    case "domain" when value.TrimStart('.').Length > 0:
                        var attribute = value.TrimStart('.').ToLowerInvariant();
                        if (!DomainMatches(host, attribute) || (uri.HostNameType != UriHostNameType.Dns && attribute != host))
                        {
                            return;
                        }
                        domain = uri.HostNameType == UriHostNameType.Dns ? "." + attribute : host;
                        break;
                    case "path" when value.StartsWith("/", StringComparison.Ordinal):
                        path = value;
                        break;
                    case "expires" when expires == null && TryParseDate(value, out var date):
                        expires = date;
                        break;
                    case "max-age" when long.TryParse(value, out var seconds):
                        expires = seconds <= 0 ? DateTime.MinValue : DateTime.UtcNow.AddSeconds(Math.Min(seconds, 400L * 24 * 3600));
                        break;
                    case "secure":
                        secure = true;
                        break;
                    case "httponly":
                        httpOnly = true;
                        break;
                    case "samesite":
                        sameSite = Enum.TryParse<CoreWebView2CookieSameSiteKind>(value, true, out var kind) ? kind : CoreWebView2CookieSameSiteKind.Lax;
                        break;
                }
            }
            var cookie = new CoreWebView2Cookie(name, parts[0].Substring(separator + 1).Trim(), domain, path, expires == null)
            {
                Expires = expires?.ToLocalTime() ?? DateTime.MinValue,
                IsSecure = secure,
                IsHttpOnly = httpOnly,
                SameSite = sameSite
            };
            lock (_cookies)
            {
                _cookies.RemoveAll(c => c.Name == name && c.Domain == domain && c.Path == path);
                if (!IsExpired(cookie))
                {
                    _cookies.Add(cookie);
                }
            }
        }

        /// <summary>Unexpired cookies for <paramref name="uri"/> (all of them when null), longest path first.</summary>
        public List<CoreWebView2Cookie> Match(Uri? uri)
        {
            lock (_cookies)
            {
                _cookies.RemoveAll(IsExpired);
                return _cookies.Where(c => uri == null || IsSentTo(c, uri)).OrderByDescending(c => c.Path.Length).ToList();
            }
        }

        private static bool IsSentTo(CoreWebView2Cookie cookie, Uri uri)
        {
            var host = uri.Host.ToLowerInvariant();
            var domainMatches = cookie.Domain.StartsWith(".", StringComparison.Ordinal) ? DomainMatches(host, cookie.Domain.Substring(1)) : host == cookie.Domain;
            var path = uri.AbsolutePath;
            var pathMatches = path == cookie.Path
                || (path.StartsWith(cookie.Path, StringComparison.Ordinal) && (cookie.Path.EndsWith("/", StringComparison.Ordinal) || path[cookie.Path.Length] == '/'));
            return domainMatches && pathMatches && (!cookie.IsSecure || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static bool DomainMatches(string host, string domain) => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);

        private static bool IsExpired(CoreWebView2Cookie cookie) => !cookie.IsSession && cookie.Expires.ToUniversalTime() <= DateTime.UtcNow;

        private static bool TryParseDate(string value, out DateTime date) =>
            DateTime.TryParseExact(value, new[] { "r", "ddd, dd-MMM-yyyy HH:mm:ss 'GMT'", "ddd, dd-MMM-yy HH:mm:ss 'GMT'", "dddd, dd-MMM-yy HH:mm:ss 'GMT'" },
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)
            || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date);
    }
}
