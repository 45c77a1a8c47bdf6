/*
 * Starts a WPF application with a MiniWindow and defines the helpers around it. ToolbarIdle times
 * how long hiding has been allowed. UpdatePanel shows a check button, a status line and a
 * download-site button, and can run one delayed automatic check that Dispose cancels. WebMiniAuth
 * calls the vendor API for a QR sign-in: the scene from CreateQr goes to PollQr, the ticket from
 * PollQr goes to ExchangeQr, and the resulting token goes to Entitlement, each call under its own
 * 10-second limit. WeReadFit uses WeReadLayout to set the WebView2 zoom on weread.qq.com pages and
 * restores the earlier zoom when fitting stops.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Selnorex.WebMini
{
    internal static class Program
    {
        /// <summary>
        /// WPF requires its UI thread to be single-threaded apartment, so Main must carry this
        /// attribute.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            new Application().Run(new MiniWindow());
        }
    }

    /// <summary>
    /// Returns true once mayHide has stayed true for at least 1000 clock units. For example, true
    /// at 500 and at 1400 gives false because only 900 has passed, and true at 1500 gives true; a
    /// single false call in between restarts the count.
    /// </summary>
    internal sealed class ToolbarIdle
    {
        /// <summary>
        /// Time at which the current uninterrupted run of mayHide began, or null when no run is
        /// under way.
        /// </summary>
        private long? since;

        // Deadline purely on the UI clock.
        internal bool Update(long now, bool mayHide)
        {
            if (!mayHide)
            {
                since = null;
                return false;
            }
            since ??= now;
            return now - since.Value >= 1000;
        }
    }

    internal sealed partial class UpdatePanel : StackPanel, IDisposable
    {
        private const string Website = "https://vendor.example/#webmini";
        /// <summary>
        /// Shared client for the default constructor: no cookies, credentials or redirects, a
        /// 4-second timeout, and responses buffered up to 8192 bytes.
        /// </summary>
        private static readonly HttpClient PublicHttp = new(new HttpClientHandler
        {
            UseCookies = false,
            UseDefaultCredentials = false,
            AllowAutoRedirect = false,
        })
        { Timeout = TimeSpan.FromSeconds(4), MaxResponseContentBufferSize = 8192 };
        private readonly HttpClient http;
        private readonly Button site;
        private readonly Button check;
        /// <summary>
        /// Hidden until SetStatus is given non-empty text.
        /// </summary>
        private readonly TextBlock status = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(3, 2, 3, 2),
            Visibility = Visibility.Collapsed,
        };
        /// <summary>
        /// Cancelled by Dispose, which ends a pending StartAsync delay.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();
        private bool busy;
        private bool manual;
        private bool checkedOnce;
        private bool disposed;

        internal event Action<bool>? AvailabilityChanged;

        /// <summary>
        /// Opens the URL through the shell so that the system's default handler, normally the
        /// browser, shows the page.
        /// </summary>
        internal UpdatePanel() : this(PublicHttp, url =>
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
        {
        }

        internal UpdatePanel(HttpClient http, Action<string> open)
        {
            this.http = http;
            check = MiniWindow.Button("检查更新", "检查网页小窗是否有新版本",
                async (_, _) => await CheckAsync(true));
            site = MiniWindow.Button("前往官网下载", "在浏览器中打开网页小窗官方下载页", (sender, _) =>
            {
                // Ignores clicks that arrive after disposal or while the button is not shown.
                if (disposed || ((FrameworkElement)sender!).Visibility != Visibility.Visible)
                {
                    return;
                }
                try
                {
                    open(Website);
                }
                catch (Exception error) when (error is Win32Exception || error is InvalidOperationException)
                {
                    // When no browser can be started, the URL is shown in the status text so the
                    // user can open it by hand.
                    SetStatus("未能打开浏览器，请访问 " + Website);
                }
            });
            // The download button starts collapsed, and the panel stacks check, status and
            // download in that order.
            site.Visibility = Visibility.Collapsed;
            Children.Add(check);
            Children.Add(status);
            Children.Add(site);
        }

        // UI thread only; an empty string collapses the control.
        private void SetStatus(string text)
        {
            status.Text = text;
            status.Visibility = text.Length == 0
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Waits, then runs a non-manual check (CheckAsync with false). Nothing runs if the panel
        /// was disposed first or a check already happened.
        /// </summary>
        internal async Task StartAsync(TimeSpan delay)
        {
            if (disposed)
            {
                return;
            }
            try
            {
                await Task.Delay(delay, lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation here only means Dispose ran during the wait, so the method returns
                // quietly.
                return;
            }
            // Both flags are read again because they may have changed during the delay.
            if (!checkedOnce && !disposed)
            {
                await CheckAsync(false);
            }
        }

        /// <summary>
        /// Accepts three or four dot-separated decimal fields, and a missing fourth field stays 0,
        /// so "1.2.3" becomes 1.2.3.0. Every rejection throws JsonException: a null value, the
        /// wrong field count, an empty field, a non-digit (including a sign) or an overflow.
        /// </summary>
        private static Version ParseVersion(string? text)
        {
            string[]? parts = text?.Split('.');
            if (parts is not { Length: 3 or 4 })
            {
                throw new JsonException();
            }
            int[] values = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0)
                {
                    throw new JsonException();
                }
                foreach (char c in parts[i])
                {
                    // Checks before multiplying that value*10+digit fits in an int, so an
                    // oversized field is rejected instead of wrapping around.
                    if (c < '0' || c > '9' || values[i] > (int.MaxValue - (c - '0')) / 10)
                    {
                        throw new JsonException();
                    }
                    values[i] = values[i] * 10 + (c - '0');
                }
            }
            return new Version(values[0], values[1], values[2], values[3]);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // The flag is set first so that repeated calls return early. The token is cancelled
            // before it is disposed, so an awaiting Task.Delay sees the cancellation.
            disposed = true;
            lifetime.Cancel();
            lifetime.Dispose();
        }
    }

    /// <summary>
    /// Subject and highest entitlement version accepted so far; Entitlement takes it in and returns
    /// an updated copy.
    /// </summary>
    internal sealed record EntitlementHistory(string Subject, long HighestVersion);

    internal sealed class WebMiniAuth : IDisposable
    {
        private readonly HttpClient http;

        /// <summary>
        /// The client timeout is infinite because CallPublic and Call each add their own 10-second
        /// limit linked to the caller's token.
        /// </summary>
        public WebMiniAuth()
        {
            http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            })
            {
                BaseAddress = ApiOrigin(),
                Timeout = Timeout.InfiniteTimeSpan,
            };
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        internal static Uri ApiOrigin()
        {
            // WEBMINI_API_ORIGIN points the client at another server, such as a test's own
            // listener; the entitlement must still carry the vendor's signature.
            return new Uri(Environment.GetEnvironmentVariable("WEBMINI_API_ORIGIN") is { Length: > 0 } origin
                ? origin : "https://vendor.example/");
        }

        /// <summary>
        /// Returns the scene, the decoded PNG bytes and a lifetime in seconds. A missing or
        /// non-integer expires_in gives 300, and the result is clamped to 1..600, so 900 becomes
        /// 600 and 0 becomes 1.
        /// </summary>
        public async Task<(string, byte[], int)> CreateQr(CancellationToken ct)
        {
            JsonElement root = await CallPublic(HttpMethod.Post, "/v1/wx/qrcode", new
            {
                app = "webmini",
                product = "window",
                page = "pages/index/index",
                check_path = true,
            }, ct).ConfigureAwait(false);
            string scene = RequiredString(root, "scene");
            string image = RequiredString(root, "image");
            byte[] png;
            try
            {
                // A data URL carries its base64 payload after the first comma.
                png = Convert.FromBase64String(image.Contains(',')
                    ? image[(image.IndexOf(',') + 1)..] : image);
            }
            catch (FormatException)
            {
                // Bad base64 is reported as a protocol error, the same as a missing field.
                throw new AuthProtocolException();
            }
            int expires = root.TryGetProperty("expires_in", out JsonElement value) &&
                value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int seconds) ? seconds : 300;
            return (scene, png, Math.Clamp(expires, 1, 600));
        }

        /// <summary>
        /// Returns the required status string, and the ticket only when the response has it as a
        /// JSON string, otherwise null.
        /// </summary>
        public async Task<(string, string?)> PollQr(string scene, CancellationToken ct)
        {
            JsonElement root = await CallPublic(HttpMethod.Get,
                "/v1/wx/poll?scene=" + Uri.EscapeDataString(scene), null, ct).ConfigureAwait(false);
            string state = RequiredString(root, "status");
            string? ticket = root.TryGetProperty("ticket", out JsonElement value) &&
                value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            return (state, ticket);
        }

        public async Task<string> ExchangeQr(string ticket, CancellationToken ct)
        {
            JsonElement root = await CallPublic(HttpMethod.Post, "/v1/wx/exchange", new
            {
                ticket,
                app = "webmini",
                product = "window",
                client = "mini",
            }, ct).ConfigureAwait(false);
            return RequiredString(root, "token");
        }

        /// <summary>
        /// Sends an optional JSON body without authorization. A non-success status throws
        /// WebMiniHttpException with that status. The body is parsed to at most 12 levels, and the
        /// root is cloned because the JsonDocument is disposed when the method returns.
        /// </summary>
        private async Task<JsonElement> CallPublic(HttpMethod method, string path, object? body,
            CancellationToken ct)
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using HttpRequestMessage request = new(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8,
                    "application/json");
            }
            using HttpResponseMessage response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new WebMiniHttpException(response.StatusCode);
            }
            byte[] payload = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(payload,
                new JsonDocumentOptions { MaxDepth = 12 });
            return document.RootElement.Clone();
        }

        /// <summary>
        /// The subject must be at most 256 characters and, once a history exists, equal its
        /// subject, and an envelope must be present. Verify gets the previous highest version (0 on
        /// first use) and the current UTC time, and the history returned records the verified
        /// entitlement's version.
        /// </summary>
        public async Task<(EntitlementHistory, WindowEntitlement)> Entitlement(string token,
            EntitlementHistory? previous, CancellationToken ct)
        {
            JsonElement root = await Call(HttpMethod.Get, "/v2/entitlement?product=window", token, ct)
                .ConfigureAwait(false);
            string subject = RequiredString(root, "entitlement_subject_id");
            if (subject.Length > 256 ||
                (previous is not null && subject != previous.Subject) ||
                !root.TryGetProperty("envelope", out JsonElement envelope))
            {
                throw new AuthProtocolException();
            }
            WindowEntitlement entitlement = WindowEntitlement.Verify(envelope, subject,
                previous?.HighestVersion ?? 0, DateTimeOffset.UtcNow);
            return (new EntitlementHistory(subject, entitlement.Version), entitlement);
        }

        /// <summary>
        /// Succeeds only for a present, string-typed, non-empty property; anything else becomes
        /// AuthProtocolException.
        /// </summary>
        private static string RequiredString(JsonElement root, string field)
        {
            if (root.TryGetProperty(field, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String &&
                value.GetString() is { Length: > 0 } text)
            {
                return text;
            }
            throw new AuthProtocolException();
        }

        /// <summary>
        /// Authenticated request whose body may not exceed 65536 bytes. A declared Content-Length
        /// above that fails at once, and the chunked read also counts bytes, which covers responses
        /// without a length header: exactly 65536 bytes is accepted, 65537 is not.
        /// </summary>
        private async Task<JsonElement> Call(HttpMethod method, string path, string token,
            CancellationToken ct)
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using HttpRequestMessage request = new(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new WebMiniHttpException(response.StatusCode);
            }
            if (response.Content.Headers.ContentLength > 65536)
            {
                throw new AuthProtocolException();
            }
            using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            using MemoryStream bytes = new();
            byte[] chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) != 0)
            {
                // The check runs before writing, so the buffer never holds more than the limit.
                if (bytes.Length + read > 65536)
                {
                    throw new AuthProtocolException();
                }
                bytes.Write(chunk, 0, read);
            }
            using JsonDocument document = JsonDocument.Parse(bytes.ToArray(),
                new JsonDocumentOptions { MaxDepth = 12 });
            JsonElement root = document.RootElement;
            // Duplicate property names are rejected rather than resolved.
            if (root.ValueKind != JsonValueKind.Object ||
                root.EnumerateObject().GroupBy(p => p.Name).Any(g => g.Count() > 1))
            {
                throw new AuthProtocolException();
            }
            return root.Clone();
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }

    /// <summary>
    /// Carries the HTTP status of a non-success response from the API calls.
    /// </summary>
    internal sealed class WebMiniHttpException : Exception
    {
        public WebMiniHttpException(HttpStatusCode status)
        {
            Status = status;
        }

        public HttpStatusCode Status { get; }
    }

    internal sealed class WeReadFit : IDisposable
    {
        /// <summary>
        /// Element whose actual size drives the zoom.
        /// </summary>
        private readonly FrameworkElement frame;
        private readonly WebView2CompositionControl web;
        private readonly PageCrop crop;
        private readonly Action refreshZoomUi;
        /// <summary>
        /// Classification of the current source; starts as Other, the enum's zero value.
        /// </summary>
        private WeReadPage page;
        /// <summary>
        /// Zoom captured when fitting began, restored by Stop.
        /// </summary>
        private double previousZoom;
        /// <summary>
        /// True while the SizeChanged handler is attached and the zoom is managed here.
        /// </summary>
        private bool active;
        /// <summary>
        /// Set while active to stop automatic zoom; Stop clears it.
        /// </summary>
        private bool manualZoom;

        public WeReadFit(FrameworkElement frame, WebView2CompositionControl web,
            PageCrop crop, Action refreshZoomUi)
        {
            this.frame = frame;
            this.web = web;
            this.crop = crop;
            this.refreshZoomUi = refreshZoomUi;
        }

        public bool Enabled { get; set; }
        public bool IsWeRead => page != WeReadPage.Other;
        public bool IsActive => active;
        public bool IsManualZoom => manualZoom;

        /// <summary>
        /// Reclassifies and refreshes, so moving to a non-WeRead page stops fitting and restores
        /// the zoom.
        /// </summary>
        public void UpdateSource(Uri source)
        {
            page = WeReadLayout.Classify(source);
            Refresh();
        }

        /// <summary>
        /// Has effect only while fitting is active, so a manual zoom outside fitting leaves no
        /// lasting flag.
        /// </summary>
        public void KeepManualZoom()
        {
            if (active)
            {
                manualZoom = true;
            }
        }

        /// <summary>
        /// Fits only when enabled, on a WeRead page, and when the crop reports that it is fitted;
        /// otherwise it stops. On first activation it records the current zoom and subscribes to
        /// SizeChanged once, and later size changes call back here.
        /// </summary>
        public void Refresh()
        {
            if (!Enabled || !IsWeRead || !crop.IsFitted)
            {
                Stop();
                return;
            }
            if (frame.ActualWidth <= 0 || frame.ActualHeight <= 0)
            {
                return; // e.g. Hidden window: try again when its bounds are real
            }
            if (!active)
            {
                // Preserve the pre-feature value, including a deliberate 1.
                previousZoom = web.ZoomFactor;
                active = true;
                frame.SizeChanged += OnFrameSizeChanged;
            }
            if (!manualZoom)
            {
                ApplyZoom(WeReadLayout.Zoom(page, frame.ActualWidth, frame.ActualHeight));
            }
        }

        private void OnFrameSizeChanged(object sender, SizeChangedEventArgs args)
        {
            Refresh();
        }

        /// <summary>
        /// Unsubscribes, clears both flags and puts back the zoom recorded at activation.
        /// </summary>
        private void Stop()
        {
            if (!active)
            {
                return;
            }
            frame.SizeChanged -= OnFrameSizeChanged;
            active = manualZoom = false;
            ApplyZoom(previousZoom);
        }

        private void ApplyZoom(double factor)
        {
            // Changes smaller than 0.0001 are skipped, which also avoids a redundant refreshZoomUi
            // call.
            if (Math.Abs(web.ZoomFactor - factor) < 0.0001)
            {
                return;
            }
            try
            {
                web.ZoomFactor = factor;
            }
            catch (Exception error) when (error is InvalidOperationException ||
                                       error is System.Runtime.InteropServices.COMException)
            {
                return; // webview/core close grace
            }
            refreshZoomUi();
        }

        /// <summary>
        /// Only detaches the size handler; the zoom is not restored here.
        /// </summary>
        public void Dispose()
        {
            frame.SizeChanged -= OnFrameSizeChanged;
        }
    }

    internal static class WeReadLayout
    {
        /// <summary>
        /// Thresholds in the same units as the frame's ActualWidth and ActualHeight.
        /// </summary>
        internal const double MinimumWidth = 800;
        internal const double MinimumReaderHeight = 550;
        internal const double MinimumZoom = 0.25;

        /// <summary>
        /// Only absolute http or https URIs whose IdnHost is weread.qq.com (any letter case) count.
        /// A path under /web/reader/ is Reader, and any other path on that host is Site.
        /// </summary>
        public static WeReadPage Classify(Uri? uri)
        {
            if (uri == null || !uri.IsAbsoluteUri ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                !uri.IdnHost.Equals("weread.qq.com", StringComparison.OrdinalIgnoreCase))
            {
                return WeReadPage.Other;
            }
            return uri.AbsolutePath.StartsWith("/web/reader/", StringComparison.Ordinal)
                ? WeReadPage.Reader : WeReadPage.Site;
        }

        /// <summary>
        /// Scales down so the page fits its minimum layout and never zooms in. For a 600×440 Reader
        /// frame, 600/800=0.75 and 440/550=0.8 give 0.75; a 100-wide frame gives 0.125, clamped to
        /// 0.25; a 1600-wide frame clamps to 1. Other pages and sizes that are non-finite or not
        /// positive give 1.
        /// </summary>
        public static double Zoom(WeReadPage page, double width, double height)
        {
            if (page == WeReadPage.Other || !double.IsFinite(width) ||
                !double.IsFinite(height) || width <= 0 || height <= 0)
            {
                return 1;
            }
            double factor = width / MinimumWidth;
            if (page == WeReadPage.Reader)
            {
                factor = Math.Min(factor, height / MinimumReaderHeight);
            }
            return Math.Clamp(factor, MinimumZoom, 1);
        }
    }

    /// <summary>
    /// Other is first, so a default or uninitialised value means not WeRead.
    /// </summary>
    internal enum WeReadPage
    {
        Other,
        Site,
        Reader,
    }
}
