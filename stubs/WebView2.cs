// Stand-in for the WebView2 control (Microsoft.Web.WebView2 1.0.2903.40) used off Windows, where the
// Edge runtime it needs does not exist. It does plain HTTP fetches and shows the page's text: it is not
// a renderer and runs no scripts. Only the members the application calls are mirrored, with the real
// package's names and signatures, so the same code compiles against the real control on Windows.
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

        /// <summary>Call on the UI thread: navigations continue on its synchronization context, so every event is raised there.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            _coreWebView2 ??= new CoreWebView2(environment, text => _page.Text = text, args => NavigationCompleted?.Invoke(this, args));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Mono does not dock a plain Control's child again after the control is resized, so the page box
        /// is sized here.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            _page.Bounds = ClientRectangle;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown, CannotConnect, HostNameNotResolved
    }

    public enum CoreWebView2CookieSameSiteKind
    {
        None, Lax, Strict
    }

    /// <summary>A browser profile: its own in-memory cookies, shared by every <see cref="CoreWebView2"/> created with it.</summary>
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        internal CoreWebView2CookieManager Cookies { get; } = new();

        /// <summary>The profile folder is left alone: the stand-in keeps its cookies in memory.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());

        /// <summary>The content is shown as the page's text; the status, reason and headers are not read.</summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers) =>
            new(Content);
    }

    /// <summary>
    /// Fetches pages and the resources they name (src attributes) over HTTP, raising WebResourceRequested
    /// before each request so handlers can inspect it or answer it themselves.
    /// </summary>
    public class CoreWebView2
    {
        private static readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly Regex _sourceAttribute = new(@"\ssrc\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);

        private readonly List<Regex> _filters = new();
        private readonly List<string> _history = new();
        private readonly Action<string> _showText;
        private readonly Action<CoreWebView2NavigationCompletedEventArgs> _navigationCompleted;
        private int _historyIndex = -1;
        /// <summary>Counts navigations; one that sees a newer number after an await stops quietly.</summary>
        private int _navigation;

        internal CoreWebView2(CoreWebView2Environment environment, Action<string> showText, Action<CoreWebView2NavigationCompletedEventArgs> navigationCompleted)
        {
            Environment = environment;
            _showText = showText;
            _navigationCompleted = navigationCompleted;
        }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2CookieManager CookieManager => Environment.Cookies;

        /// <summary>The page's URI after redirects, without user info.</summary>
        public string Source { get; private set; } = "about:blank";

        public string DocumentTitle { get; private set; } = "";

        public bool CanGoBack => _historyIndex > 0;

        public bool CanGoForward => _historyIndex < _history.Count - 1;

        /// <summary>Patterns may use '*' for any run of characters; every filter here covers all contexts.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) =>
            _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline));

        public void Navigate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var target))
            {
                throw new ArgumentException($"'{uri}' is not an absolute URI.", nameof(uri));
            }
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(target.AbsoluteUri);
            Revisit(_history.Count - 1);
        }

        public void GoBack() => Revisit(_historyIndex - 1);

        public void GoForward() => Revisit(_historyIndex + 1);

        public void Reload() => Revisit(_historyIndex);

        /// <summary>Back, forward and reload navigate to a history entry without adding one.</summary>
        private void Revisit(int index)
        {
            if (index >= 0 && index < _history.Count)
            {
                _historyIndex = index;
                _ = RunAsync(++_navigation, new Uri(_history[index]));
            }
        }

        /// <summary>
        /// Runs on the caller's (UI) synchronization context, so the text and events reach the control there. A
        /// handler's answer stands for the page or resource, and a page's answer is shown as its text.
        /// </summary>
        private async Task RunAsync(int navigation, Uri target)
        {
            // User info in the address becomes Basic credentials, as a browser would send them.
            var authorization = target.UserInfo.Length > 0 ? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(target.UserInfo))) : null;
            var request = CreateRequest(target, authorization);
            try
            {
                var answer = await RaiseWebResourceRequestedAsync(request);
                var (uri, html) = answer == null ? await FetchAsync(request) : (new Uri(request.Uri), await new StreamReader(answer.Content).ReadToEndAsync());
                if (navigation != _navigation)
                {
                    return;
                }
                Source = uri.AbsoluteUri;
                var title = WebUtility.HtmlDecode(Regex.Match(html, @"<title\b[^>]*>([\s\S]*?)</title\s*>", RegexOptions.IgnoreCase).Groups[1].Value).Trim();
                DocumentTitle = title.Length > 0 ? title : Source;
                var text = WebUtility.HtmlDecode(Regex.Replace(html, @"<(head|script|style)\b[\s\S]*?</\1\s*>|<[^>]*>", " ", RegexOptions.IgnoreCase));
                _showText(string.Join("\r\n", from line in text.Split('\n')
                                              let words = Regex.Replace(line, @"\s+", " ").Trim()
                                              where words.Length > 0
                                              select words));
                foreach (var resource in (from Match match in _sourceAttribute.Matches(html)
                                          let resolved = Uri.TryCreate(uri, WebUtility.HtmlDecode(match.Groups[1].Value).Trim(), out var found) ? found : null
                                          where resolved?.Scheme is "http" or "https"
                                          select resolved).Distinct().ToList())
                {
                    try
                    {
                        var sameOrigin = Uri.Compare(resource, uri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
                        var resourceRequest = CreateRequest(resource, sameOrigin ? authorization : null);
                        if (await RaiseWebResourceRequestedAsync(resourceRequest) == null)
                        {
                            await FetchAsync(resourceRequest);
                        }
                    }
                    catch (Exception)
                    {
                        // A resource that fails to load does not fail the page.
                    }
                    if (navigation != _navigation)
                    {
                        return;
                    }
                }
                _navigationCompleted(new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
            }
            catch (Exception ex) when (navigation == _navigation)
            {
                var status = ErrorStatusOf(ex);
                Source = DocumentTitle = request.Uri;
                _showText($"Navigation to {request.Uri} failed: {status}.\r\n{ex.Message}");
                _navigationCompleted(new CoreWebView2NavigationCompletedEventArgs(false, status));
            }
        }

        /// <summary>The request's URI leaves the user info out, as the page's Source does.</summary>
        private static CoreWebView2WebResourceRequest CreateRequest(Uri uri, string? authorization)
        {
            var request = new CoreWebView2WebResourceRequest(uri.GetComponents(UriComponents.AbsoluteUri & ~UriComponents.UserInfo, UriFormat.UriEscaped));
            if (authorization != null)
            {
                request.Headers.Values["Authorization"] = authorization;
            }
            return request;
        }

        /// <summary>Null when no filter matches or no handler answered; a handler's deferral is awaited first.</summary>
        private async Task<CoreWebView2WebResourceResponse?> RaiseWebResourceRequestedAsync(CoreWebView2WebResourceRequest request)
        {
            if (WebResourceRequested is not { } handler || !_filters.Any(filter => filter.IsMatch(request.Uri)))
            {
                return null;
            }
            var args = new CoreWebView2WebResourceRequestedEventArgs(request);
            handler(this, args);
            if (args.Deferral is { } deferral)
            {
                await deferral.Completion;
            }
            return args.Response;
        }

        /// <summary>
        /// Sends the request with the profile's cookies for its host and keeps the cookies the response sets;
        /// HttpClient follows the redirects.
        /// </summary>
        private async Task<(Uri Uri, string Body)> FetchAsync(CoreWebView2WebResourceRequest request)
        {
            var uri = new Uri(request.Uri);
            using var message = new HttpRequestMessage(HttpMethod.Get, uri);
            foreach (var header in request.Headers.Values)
            {
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            var cookies = CookieManager.HeaderFor(uri);
            if (cookies.Length > 0)
            {
                message.Headers.TryAddWithoutValidation("Cookie", cookies);
            }
            using var response = await _http.SendAsync(message);
            var final = response.RequestMessage?.RequestUri ?? uri;
            if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
            {
                foreach (var setCookie in setCookies)
                {
                    CookieManager.Store(final, setCookie);
                }
            }
            return (final, await response.Content.ReadAsStringAsync());
        }

        /// <summary>Mono's HttpClient reports a failed connection as a SocketException under the HttpRequestException.</summary>
        private static CoreWebView2WebErrorStatus ErrorStatusOf(Exception ex) => (ex.GetBaseException() as SocketException)?.SocketErrorCode switch
        {
            SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => CoreWebView2WebErrorStatus.HostNameNotResolved,
            SocketError.ConnectionRefused => CoreWebView2WebErrorStatus.CannotConnect,
            _ => CoreWebView2WebErrorStatus.Unknown
        };
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request)
        {
            Request = request;
        }

        public CoreWebView2WebResourceRequest Request { get; }

        /// <summary>Set to answer the request without contacting the server.</summary>
        public CoreWebView2WebResourceResponse? Response { get; set; }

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
        internal CoreWebView2WebResourceRequest(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; set; }

        public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    }

    /// <summary>Header names are compared case-insensitively.</summary>
    public class CoreWebView2HttpRequestHeaders
    {
        internal CoreWebView2HttpRequestHeaders()
        {
        }

        internal Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string name) => Values.ContainsKey(name);
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content)
        {
            Content = content;
        }

        public Stream Content { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        /// <summary>True whenever a response arrived (from the server or a handler), whatever its status code.</summary>
        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> _cookies = new();

        internal CoreWebView2CookieManager()
        {
        }

        /// <summary>Every cookie of the profile; the stand-in is only asked for all of them.</summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string? uri) => Task.FromResult(_cookies.ToList());

        /// <summary>A cookie set again replaces the one with the same name, domain and path; one already expired is only removed.</summary>
        internal void Store(Uri uri, string header)
        {
            var parts = header.Split(';').Select(part => part.Split(new[] { '=' }, 2)).ToArray();
            if (parts[0].Length < 2 || parts[0][0].Trim().Length == 0)
            {
                return;
            }
            var cookie = new CoreWebView2Cookie { Name = parts[0][0].Trim(), Value = parts[0][1].Trim(), Domain = uri.Host };
            foreach (var part in parts.Skip(1))
            {
                var value = part.Length > 1 ? part[1].Trim() : "";
                switch (part[0].Trim().ToLowerInvariant())
                {
                    case "domain" when value.Length > 0:
                        cookie.Domain = value.ToLowerInvariant();
                        break;
                    case "path" when value.StartsWith("/", StringComparison.Ordinal):
                        cookie.Path = value;
                        break;
                    case "expires" when cookie.IsSession && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var date):
                        cookie.Expires = date.ToLocalTime();
                        break;
                    case "max-age" when int.TryParse(value, out var seconds):
                        cookie.Expires = DateTime.Now.AddSeconds(seconds);
                        break;
                    case "secure":
                        cookie.IsSecure = true;
                        break;
                    case "httponly":
                        cookie.IsHttpOnly = true;
                        break;
                    case "samesite" when Enum.TryParse<CoreWebView2CookieSameSiteKind>(value, true, out var kind):
                        cookie.SameSite = kind;
                        break;
                }
            }
            _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            if (cookie.IsSession || cookie.Expires > DateTime.Now)
            {
                _cookies.Add(cookie);
            }
        }

        /// <summary>The cookies whose domain is the host or one of its parent domains.</summary>
        internal string HeaderFor(Uri uri) =>
            string.Join("; ", from cookie in _cookies
                              let domain = cookie.Domain.TrimStart('.')
                              where uri.Host == domain || uri.Host.EndsWith("." + domain, StringComparison.Ordinal)
                              select cookie.Name + "=" + cookie.Value);
    }

    /// <summary>Domain is the host, or the Domain attribute when one was set; a session cookie's Expires is DateTime.MinValue.</summary>
    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie()
        {
        }

        public string Name { get; internal set; } = "";

        public string Value { get; set; } = "";

        public string Domain { get; internal set; } = "";

        public string Path { get; internal set; } = "/";

        public DateTime Expires { get; set; } = DateTime.MinValue;

        public bool IsHttpOnly { get; set; }

        public CoreWebView2CookieSameSiteKind SameSite { get; set; } = CoreWebView2CookieSameSiteKind.Lax;

        public bool IsSecure { get; set; }

        public bool IsSession => Expires == DateTime.MinValue;
    }
}
