using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Forms = System.Windows.Forms;

namespace ParagonPlayer
{
    public partial class MonitorWindow : Window
    {
        private Forms.Screen _screen;
        private readonly int _displayNumber;
        private string _currentContentUrl;
        private string _currentContentType; // "direct_link", "video", or "pdf"
        private List<string> _currentPdfPages;
        private int? _currentRotationSeconds;
        private string _currentDisplayId;

        // Identifiers for whatever content is currently assigned -- what the
        // local content cache (ContentCache) keys on, so a given piece of
        // content is only downloaded once per version.
        private string _currentContentId;
        private int? _currentVersion;
        private string _currentChecksumSha256;
        private List<string> _currentPdfPageChecksumsSha256;

        // Alternation: a schedule can carry alternate content sources that
        // swap in on this Display on a fixed rotation timer. The base fields
        // above always reflect whichever source is currently on screen -- see
        // ApplyContentAsync/AlternationTimer_Tick.
        private List<AlternateSourceItem> _alternateSources;
        private int? _alternationSecondsConfigured;
        private string _primaryContentUrl;
        private string _primaryContentType;
        private List<string> _primaryPdfPages;
        private int? _primaryRotationSeconds;
        private string _primaryContentId;
        private int? _primaryVersion;
        private string _primaryChecksumSha256;
        private List<string> _primaryPdfPageChecksumsSha256;
        private int _alternationCycle;

        // Stored as a Task (not just a bool) so overlapping update-check ticks
        // don't both attempt the one-time initialization -- see
        // ApplyContentAsync/EnsureWebViewInitializedAsync.
        private System.Threading.Tasks.Task _webViewInitializationTask;

        // Tracked so a rebuild can build a replacement control with a
        // different user-data folder and only discard the old one once the
        // new one is actually showing content.
        private bool _webViewUsingAlternateProfile;
        private int _consecutiveLoadFailures;
        private System.Windows.Threading.DispatcherTimer _retryTimer;
        private string _pendingRetryKey;

        // Alternation timer -- see the field comment block above.
        private System.Windows.Threading.DispatcherTimer _alternationTimer;

        /// <summary>
        /// True only while a timer is running and a source other than primary is selected.
        /// </summary>
        public bool IsAlternationShowingAlternate => _alternationTimer != null && _alternationCycle != 0;

        public string CurrentDisplayId => _currentDisplayId;

        public string CurrentContentUrl => _currentContentUrl;

        public string LoadStatus
        {
            get
            {
                // A null or empty source counts as "no_content". While the placeholder is still up
                // over assigned content, the status is "loading".
                if (_currentContentUrl != null || (_currentPdfPages != null && _currentPdfPages.Count != 0))
                {
                    if (PlaceholderOverlay.Visibility != Visibility.Collapsed)
                    {
                        return "loading";
                    }
                    return "loaded";
                }
                return "no_content";
            }
        }

        public MonitorWindow(Forms.Screen screen, int displayNumber, string contentUrl, string displayId = null, string contentSourceType = null, List<string> pdfPages = null, int? rotationSeconds = null, string resolvedSourceId = null, int? resolvedVersion = null, string resolvedChecksumSha256 = null, List<string> resolvedPdfPageChecksumsSha256 = null)
        {
            InitializeComponent();

            _screen = screen;
            _displayNumber = displayNumber;
            _currentContentUrl = contentUrl;
            _currentContentType = contentSourceType;
            _currentPdfPages = pdfPages;
            _currentRotationSeconds = rotationSeconds;
            _currentDisplayId = displayId;
            _currentContentId = resolvedSourceId;
            _currentVersion = resolvedVersion;
            _currentChecksumSha256 = resolvedChecksumSha256;
            _currentPdfPageChecksumsSha256 = resolvedPdfPageChecksumsSha256;

            DisplayNumberText.Text = displayNumber.ToString();
            DetailsText.Text = $"{screen.DeviceName}  •  {screen.Bounds.Width}x{screen.Bounds.Height}"
                             + (screen.Primary ? "  •  Primary" : "");
        }

        private void MonitorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyPhysicalBounds(_screen);
            ApplyContentAsync(_currentContentUrl, _currentDisplayId, isInitialLoad: true,
                sourceType: _currentContentType, pdfPages: _currentPdfPages, rotationSeconds: _currentRotationSeconds,
                contentId: _currentContentId, version: _currentVersion,
                checksumSha256: _currentChecksumSha256, pdfPageChecksumsSha256: _currentPdfPageChecksumsSha256);
        }

        /// <summary>
        /// Uses raw Win32 SetWindowPos (in physical pixel coordinates) instead of
        /// WPF's Left/Top/Width/Height property assignment, so the window lands
        /// exactly on the requested monitor on mixed-DPI/multi-monitor setups.
        /// Afterwards the window is resized one pixel smaller and back again to
        /// force a fresh layout at the final size.
        /// </summary>
        public void ApplyPhysicalBounds(Forms.Screen screen)
        {
            _screen = screen;

            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            var bounds = screen.Bounds;
            bool result = NativeMethods.SetWindowPos(
                hwnd,
                NativeMethods.HWND_TOPMOST,
                bounds.X,
                bounds.Y,
                bounds.Width,
                bounds.Height,
                NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);

            if (!result)
            {
                int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                PlayerLog.Write($"Display {_displayNumber}: SetWindowPos FAILED (Win32 error {error}) "
                    + $"while applying bounds {bounds} to {screen.DeviceName} -- this window may not "
                    + "be positioned correctly right now. Will retry automatically on the next resync/poll.");
            }

            // Resizing to one pixel smaller and back forces a fresh layout. Bounds of 1 pixel or
            // less are skipped so the size never becomes zero.
            if (bounds.Width > 1 && bounds.Height > 1)
            {
                NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST,
                    bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1,
                    NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
                NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST,
                    bounds.X, bounds.Y, bounds.Width, bounds.Height,
                    NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
            }

            DetailsText.Text = $"{screen.DeviceName}  •  {screen.Bounds.Width}x{screen.Bounds.Height}"
                             + (screen.Primary ? "  •  Primary" : "");
        }

        /// <summary>
        /// Navigates to new content if it differs from what's currently shown.
        /// Calling this again with the same content (e.g. several polls in a row
        /// finding an unchanged schedule) is a deliberate no-op, so the already
        /// loaded media never restarts.
        /// </summary>
        public async System.Threading.Tasks.Task ApplyContentAsync(string url, string displayId = null, bool isInitialLoad = false, string applyReason = null, string sourceType = null, List<string> pdfPages = null, int? rotationSeconds = null, string contentId = null, int? version = null, string checksumSha256 = null, List<string> pdfPageChecksumsSha256 = null)
        {
            string label = applyReason ?? $"Display {_displayNumber}";

            string newKey = BuildContentKey(url, sourceType, pdfPages, rotationSeconds);
            string currentKey = BuildContentKey(_currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds);
            // Unchanged content is a no-op only when the key, the type and the version all match;
            // a new version of the same URL still re-navigates. The initial load always navigates,
            // even when the key matches the constructor's fields.
            if (!isInitialLoad && newKey == currentKey && sourceType == _currentContentType
                && version == _currentVersion)
            {
                PlayerLog.Write(label + ": resolved content unchanged (" + DescribeContent(url, sourceType, pdfPages) + ") — not re-navigating.");
                return;
            }

            CancelPendingRetry();

            // Uses the key from before the fields are overwritten, so it reflects whether anything
            // was being shown when this call began.
            bool hadContentAlready = currentKey != null;
            string oldDescription = DescribeContent(_currentContentUrl, _currentContentType, _currentPdfPages);
            _currentContentUrl = url;
            _currentContentType = sourceType;
            _currentPdfPages = pdfPages;
            _currentRotationSeconds = rotationSeconds;
            _currentDisplayId = displayId;
            _currentContentId = contentId;
            _currentVersion = version;
            _currentChecksumSha256 = checksumSha256;
            _currentPdfPageChecksumsSha256 = pdfPageChecksumsSha256;
            string newDescription = DescribeContent(url, sourceType, pdfPages);
            PlayerLog.Write($"{label}: applying new content — '{oldDescription}' -> '{newDescription}' (type: {sourceType ?? "direct_link"}).");

            // A PDF with no pages, or a null URL for other types, produces a null key. That means
            // nothing is assigned: the placeholder stays up and no retry is scheduled.
            if (newKey == null)
            {
                StatusText.Text = "No content assigned to this display yet. Press Esc to quit.";
                PlaceholderOverlay.Visibility = Visibility.Visible;
                return;
            }

            // The placeholder is raised only for a first load or when nothing was showing.
            // Replacing content that is already visible leaves the old content on screen until the
            // new navigation finishes.
            if (isInitialLoad || !hadContentAlready)
            {
                StatusText.Text = "Loading content... (Press Esc to quit)";
                PlaceholderOverlay.Visibility = Visibility.Visible;
            }

            try
            {
                await EnsureWebViewInitializedAsync();
                // The fields can be overwritten by another call while the initialization await is
                // pending. Comparing against the latest key stops an older call from navigating
                // over newer content.
                string latestKey = BuildContentKey(_currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds);
                if (newKey != latestKey)
                {
                    PlayerLog.Write($"{label}: skipped navigating to '{newDescription}' -- superseded by a newer update "
                        + $"that arrived while WebView2 was initializing (current target is now '{DescribeContent(_currentContentUrl, _currentContentType, _currentPdfPages)}').");
                    return;
                }

                PlayerLog.Write($"{label}: navigating to '{newDescription}' (type: {sourceType ?? "direct_link"}).");
                NavigateToResolvedContent(Browser, url, sourceType, pdfPages, rotationSeconds, contentId, version, checksumSha256, pdfPageChecksumsSha256);
            }
            catch (Exception ex)
            {
                PlayerLog.Write($"Display {_displayNumber}: WebView2 failed to initialize — {ex.Message}");
                // The error text goes on the placeholder only when nothing else was showing.
                // Existing content stays visible.
                if (!hadContentAlready)
                {
                    StatusText.Text = "WebView2 failed to initialize: " + ex.Message;
                    PlaceholderOverlay.Visibility = Visibility.Visible;
                }
                // ScheduleRetry ignores a null key, but newKey is known to be non-null at this
                // point.
                ScheduleRetry(newKey);
            }
        }

        /// <summary>
        /// Forced reload of the content already known to this display, as
        /// opposed to applying new content (that's ApplyContentAsync above).
        /// On failure the previous content is simply left in place (no
        /// placeholder) and a retry is scheduled.
        /// </summary>
        public async System.Threading.Tasks.Task ForceReloadAsync()
        {
            // With nothing assigned there is nothing to reload, and no retry is scheduled.
            if (_currentContentUrl == null && (_currentPdfPages == null || _currentPdfPages.Count == 0))
            {
                return;
            }

            CancelPendingRetry();

            try
            {
                await EnsureWebViewInitializedAsync();
                Browser.CoreWebView2.Reload();
            }
            catch (Exception ex)
            {
                PlayerLog.Write($"Display {_displayNumber}: forced reload failed — {ex.Message}. Keeping current content visible.");
                ScheduleRetry(BuildContentKey(_currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds));
            }
        }

        /// <summary>
        /// Shared one-time WebView2 initialization path used by both the normal
        /// update flow and the forced-reload flow, so either one can be the
        /// entry point without double-initializing. A Task (not a bool) is
        /// stored so two callers overlapping mid-initialization both await the
        /// same attempt instead of each starting their own.
        /// </summary>
        private System.Threading.Tasks.Task EnsureWebViewInitializedAsync()
        {
            // IsFaulted is false for a cancelled task, so a cancelled initialization would stay
            // cached.
            if (_webViewInitializationTask != null && _webViewInitializationTask.IsFaulted)
            {
                // A previous attempt failed outright. Reset so the next caller
                // tries fresh rather than re-awaiting a permanently-dead task.
                _webViewInitializationTask = null;
            }

            if (_webViewInitializationTask == null)
            {
                _webViewInitializationTask = InitializeWebViewCoreAsync();
            }
            return _webViewInitializationTask;
        }

        private async System.Threading.Tasks.Task InitializeWebViewCoreAsync()
        {
            string userDataFolder = BuildUserDataFolder(useAlternateProfile: false);
            // A null browser folder selects the installed WebView2 runtime. Each Display gets its
            // own user-data folder.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await Browser.EnsureCoreWebView2Async(env);
            ApplyStandardWebViewSettings(Browser.CoreWebView2);
            // These handlers are attached only to the original control. RebuildWebViewAsync
            // attaches them to its replacement itself.
            Browser.CoreWebView2.NavigationCompleted += Browser_NavigationCompleted;
            Browser.CoreWebView2.NewWindowRequested += Browser_NewWindowRequested;
        }

        /// <summary>
        /// Each Display keeps a stable user-data folder, but a full WebView2
        /// rebuild alternates with a "_rebuild" folder so the replacement
        /// control gets a separate environment from the one it replaces.
        /// </summary>
        private string BuildUserDataFolder(bool useAlternateProfile)
        {
            string suffix = useAlternateProfile ? $"Display{_displayNumber}_rebuild" : $"Display{_displayNumber}";
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ParagonPlayer", "WebView2", suffix);
        }

        /// <summary>
        /// Shared WebView2 settings used both at initial setup and when the
        /// replacement control is built for a rebuild, so both end up identical.
        /// </summary>
        private static void ApplyStandardWebViewSettings(CoreWebView2 core)
        {
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;

            // Serve the locally-cached content through a virtual host mapped
            // onto the cache folder, so the generated pages can reference
            // cached files over https instead of file://.
            ContentCache.EnsureRootExists();
            core.SetVirtualHostNameToFolderMapping(
                ContentCache.VirtualHostName, ContentCache.RootPath,
                CoreWebView2HostResourceAccessKind.Allow);
        }

        /// <summary>
        /// Full WebView2 replacement. Builds a replacement control, navigates it
        /// to the current content, and only swaps it in (old one disposed) once
        /// the new one reports a successful load. If the replacement can't
        /// initialize or load, the old control and its current content are left
        /// untouched.
        /// </summary>
        public async System.Threading.Tasks.Task RebuildWebViewAsync()
        {
            // Skips rebuilding when no content is assigned, since the rebuild's success depends on
            // a completed navigation.
            if (_currentContentUrl == null && (_currentPdfPages == null || _currentPdfPages.Count == 0))
            {
                return;
            }

            var parent = Browser.Parent as System.Windows.Controls.Panel;
            if (parent == null)
            {
                PlayerLog.Write($"Display {_displayNumber}: skipped WebView2 rebuild -- Browser has no Panel parent.");
                return;
            }

            PlayerLog.Write($"Display {_displayNumber}: starting scheduled WebView2 rebuild (currently showing '{DescribeContent(_currentContentUrl, _currentContentType, _currentPdfPages)}').");

            var oldBrowser = Browser;
            var newBrowser = new Microsoft.Web.WebView2.Wpf.WebView2();
            // Each rebuild flips between the two profile folders. The replacement therefore never
            // reuses the folder the old control still holds open.
            bool useAlternateProfile = !_webViewUsingAlternateProfile;

            // Insert the replacement BEHIND the existing Browser so the old
            // control keeps showing until the swap.
            parent.Children.Insert(0, newBrowser);

            try
            {
                string newFolder = BuildUserDataFolder(useAlternateProfile);
                var env = await CoreWebView2Environment.CreateAsync(null, newFolder);
                await newBrowser.EnsureCoreWebView2Async(env);
                ApplyStandardWebViewSettings(newBrowser.CoreWebView2);

                var navigationResult = new System.Threading.Tasks.TaskCompletionSource<bool>();
                // This handler is used only for the rebuild navigation. Its result decides whether
                // the swap happens, and the main failure and retry handler stays out of it.
                void onceOnlyNavigation(object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    // TrySetResult keeps the first result. Any later NavigationCompleted, or one
                    // that fires after the timeout, is ignored.
                    navigationResult.TrySetResult(e.IsSuccess);
                }
                newBrowser.CoreWebView2.NavigationCompleted += onceOnlyNavigation;
                string rebuildKey = BuildContentKey(_currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds);
                int? rebuildVersion = _currentVersion;
                try
                {
                    NavigateToResolvedContent(newBrowser, _currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds, _currentContentId, _currentVersion, _currentChecksumSha256, _currentPdfPageChecksumsSha256);

                    // Any navigation that does not finish within 30 seconds is treated as failed,
                    // and the old control is kept.
                    var timeout = System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(30));
                    var completed = await System.Threading.Tasks.Task.WhenAny(navigationResult.Task, timeout);
                    if (completed != navigationResult.Task)
                    {
                        throw new TimeoutException("timed out waiting for the rebuilt WebView2 to finish loading");
                    }
                    // The handler has already completed the task here, so Result returns without
                    // blocking.
                    if (!navigationResult.Task.Result)
                    {
                        throw new InvalidOperationException("the rebuilt WebView2 reported a failed navigation");
                    }
                }
                finally
                {
                    newBrowser.CoreWebView2.NavigationCompleted -= onceOnlyNavigation;
                }

                // Hook the normal long-running handlers onto the new control
                // only after the rebuild navigation above has finished.
                newBrowser.CoreWebView2.NavigationCompleted += Browser_NavigationCompleted;
                newBrowser.CoreWebView2.NewWindowRequested += Browser_NewWindowRequested;

                // Content applied while the replacement was loading went to the old control only;
                // the replacement follows it before the swap.
                if (rebuildKey != BuildContentKey(_currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds)
                    || rebuildVersion != _currentVersion)
                {
                    NavigateToResolvedContent(newBrowser, _currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds, _currentContentId, _currentVersion, _currentChecksumSha256, _currentPdfPageChecksumsSha256);
                }

                // This reassigns the code-behind field that other methods use. The x:Name
                // registration in the XAML namescope is not changed.
                Browser = newBrowser;
                // Marks initialization as done so later calls to EnsureWebViewInitializedAsync do
                // not run InitializeWebViewCoreAsync on the new control.
                _webViewInitializationTask = System.Threading.Tasks.Task.CompletedTask;
                _webViewUsingAlternateProfile = useAlternateProfile;

                if (oldBrowser.CoreWebView2 != null)
                {
                    oldBrowser.CoreWebView2.NavigationCompleted -= Browser_NavigationCompleted;
                    oldBrowser.CoreWebView2.NewWindowRequested -= Browser_NewWindowRequested;
                }
                parent.Children.Remove(oldBrowser);
                oldBrowser.Dispose();

                PlayerLog.Write($"Display {_displayNumber}: WebView2 rebuild complete -- now running in a fresh process.");
            }
            catch (Exception ex)
            {
                PlayerLog.Write($"Display {_displayNumber}: WebView2 rebuild failed -- {ex.Message}. Keeping the existing WebView2 and current content untouched.");
                // Only the replacement is torn down. Browser, the profile flag and the
                // initialization task are set only after a successful load, so on failure they
                // still point at the old control.
                parent.Children.Remove(newBrowser);
                newBrowser.Dispose();
                ScheduleRetry(BuildContentKey(_currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds));
            }
        }

        /// <summary>
        /// Picks what actually gets navigated to for this Display's current
        /// content type. "video"/"pdf" content is wrapped in an HTML page this
        /// client generates itself (see BuildVideoHtml/BuildPdfSlideshowHtml
        /// below), so this client controls looping and per-page timing. Plain
        /// `direct_link` content navigates directly.
        /// </summary>
        private void NavigateToResolvedContent(Microsoft.Web.WebView2.Wpf.WebView2 target, string url, string sourceType, List<string> pdfPages = null, int? rotationSeconds = null, string contentId = null, int? version = null, string checksumSha256 = null, List<string> pdfPageChecksumsSha256 = null)
        {
            if (sourceType == "video")
            {
                // Prefer the local copy, but always kick the download off in the
                // background too if it's missing or stale, with the remote URL
                // as the fallback until a cached copy exists.
                string cachedUrl = ContentCache.TryGetCachedVideoUrl(contentId, version);
                // The download is started fire-and-forget on every navigation, and its outcome is
                // not observed here. A video navigated with the remote URL switches to the cached
                // copy only when the next navigation happens.
                ContentCache.EnsureVideoCachedAsync(contentId, url, version, checksumSha256);
                target.CoreWebView2.NavigateToString(BuildVideoHtml(cachedUrl ?? url));
            }
            else if (sourceType == "pdf")
            {
                // Same approach for PDF page images: cached pages if available,
                // otherwise the remote page URLs.
                List<string> pageUrlsToUse = ContentCache.TryGetCachedPdfUrls(contentId, version, (pdfPages ?? new List<string>()).Count)
                    ?? pdfPages ?? new List<string>();
                ContentCache.EnsurePdfCachedAsync(contentId, pdfPages, version, pdfPageChecksumsSha256);
                target.CoreWebView2.NavigateToString(BuildPdfSlideshowHtml(pageUrlsToUse, rotationSeconds));
            }
            else
            {
                target.CoreWebView2.Navigate(url);
            }
        }

        /// <summary>
        /// Identity key for "is this already the content this Display is
        /// showing?" checks -- uses the full pdfPages list (not just its count)
        /// for PDFs so a genuine page edit still triggers a reload, while a
        /// redundant re-push of an identical schedule doesn't.
        /// </summary>
        private static string BuildContentKey(string url, string sourceType, List<string> pdfPages, int? rotationSeconds)
        {
            if (sourceType == "pdf")
            {
                if (pdfPages == null || pdfPages.Count == 0) return null;
                // Example: rotation 8 with pages "a" and "b" gives "pdf:8:a|b". Changing the
                // rotation therefore also counts as new content. For other types the rotation is
                // ignored and the key is just the URL.
                return $"pdf:{rotationSeconds}:" + string.Join("|", pdfPages);
            }
            return url;
        }

        private static string DescribeContent(string url, string sourceType, List<string> pdfPages)
        {
            if (sourceType == "pdf")
            {
                if (pdfPages == null || pdfPages.Count == 0) return "(none)";
                return $"PDF ({pdfPages.Count} page(s))";
            }
            return url ?? "(none)";
        }

        private static string BuildVideoHtml(string videoUrl)
        {
            // HTML-encoding the URL keeps a quote or angle bracket in it from breaking out of the
            // src attribute.
            string safeUrl = WebUtility.HtmlEncode(videoUrl);
            // object-fit:cover scales the video to fill the whole Display,
            // center-cropping the excess with no letterbox. `loop` restarts the
            // clip the instant it ends.
            return $@"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"" />
<style>
  html, body {{ margin: 0; padding: 0; overflow: hidden; background: #000; width: 100%; height: 100%; }}
  video {{ position: fixed; top: 0; left: 0; width: 100vw; height: 100vh; object-fit: cover; }}
</style>
</head>
<body>
<video src=""{safeUrl}"" autoplay loop muted playsinline crossorigin=""anonymous""></video>
</body>
</html>";
        }

        /// <summary>
        /// Builds a page that stacks the PDF page images full-width in one strip
        /// and, once they have all loaded or failed, pans the strip slowly down
        /// to its bottom and back up, holding 5 seconds at each end. Panning one
        /// screen height takes the rotation seconds (5 by default). A strip that
        /// already fits on one screen stays static.
        /// </summary>
        private static string BuildPdfSlideshowHtml(List<string> pageUrls, int? rotationSeconds)
        {
            // Example: with 5 seconds per screen height, a 1080-pixel viewport and a 3240-pixel
            // strip, the overflow is 2160 pixels. Each pass then takes 2160 / 1080 × 5000 = 10000
            // ms, and each end holds 5 seconds.
            int secondsPerScreenHeight = rotationSeconds ?? 5;
            var encodedPages = pageUrls.Select(u => WebUtility.HtmlEncode(u)).ToList();
            // These are the C# encoded URLs. In the script, an image that is already complete
            // counts immediately; the others count on load or error. Panning starts only after
            // every image has settled, so the strip height is final.
            var imgTags = string.Join("\n  ", encodedPages.Select(u => $"<img src=\"{u}\" />"));

            return $@"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"" />
<style>
  html, body {{ margin: 0; padding: 0; overflow: hidden; background: #000; width: 100%; height: 100%; }}
  #viewport {{ position: fixed; top: 0; left: 0; width: 100vw; height: 100vh; overflow: hidden; background: #000; }}
  #strip {{ position: absolute; top: 0; left: 0; width: 100%; }}
  #strip img {{ display: block; width: 100%; height: auto; }}
</style>
</head>
<body>
<div id=""viewport""><div id=""strip"">
  {imgTags}
</div></div>
<script>
  var rotationSeconds = {secondsPerScreenHeight};
  var bottomHoldMs = 5000;
  var topHoldMs = 5000;
  var viewport = document.getElementById('viewport');
  var strip = document.getElementById('strip');
  var imgs = Array.prototype.slice.call(strip.querySelectorAll('img'));
  var loadedCount = 0;
  var started = false;

  function onImageSettled() {{
    loadedCount++;
    if (loadedCount >= imgs.length && !started) {{
      started = true;
      startLoop();
    }}
  }}

  if (imgs.length === 0) {{
    // Nothing to show -- leave the black background.
  }} else {{
    imgs.forEach(function (img) {{
      if (img.complete && img.naturalWidth > 0) {{
        onImageSettled();
      }} else {{
        img.onload = onImageSettled;
        img.onerror = onImageSettled; // don't let one bad page stall the whole strip forever
      }}
    }});
  }}

  // Animates #strip's CSS top from wherever it currently is to `toTop`,
  // over `durationMs`, via a CSS transition (simpler and smooth enough for
  // a slow, linear pan like this -- no JS-driven rAF loop needed).
  function animatePass(toTop, durationMs, onDone) {{
    strip.style.transition = 'top ' + (durationMs / 1000) + 's linear';
    void strip.offsetHeight; // force a reflow so the transition actually applies
    strip.style.top = toTop + 'px';
    setTimeout(onDone, durationMs);
  }}

  function startLoop() {{
    var overflow = strip.scrollHeight - viewport.clientHeight;

    if (overflow <= 2) {{
      // The whole document already fits one screen -- nothing to pan,
      // just leave it displayed statically.
      return;
    }}

    // Calibrate speed so panning one full screen-height of content takes
    // `rotationSeconds` -- total pass duration then scales with how much
    // overflow content there actually is.
    var msPerScreenHeight = rotationSeconds * 1000;
    var passDurationMs = Math.round((overflow / viewport.clientHeight) * msPerScreenHeight);

    function goDown() {{
      animatePass(-overflow, passDurationMs, function () {{
        setTimeout(goUp, bottomHoldMs);
      }});
    }}
    function goUp() {{
      animatePass(0, passDurationMs, function () {{
        setTimeout(goDown, topHoldMs);
      }});
    }}

    goDown();
  }}
</script>
</body>
</html>";
        }

        /// <summary>
        /// Success/failure tracking for loads: success hides the placeholder and
        /// resets the failure count; failure schedules a retry with exponential
        /// backoff and keeps the existing content visible.
        /// </summary>
        private void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string desc = DescribeContent(_currentContentUrl, _currentContentType, _currentPdfPages);
            if (e.IsSuccess)
            {
                PlayerLog.Write($"Display {_displayNumber}: navigation to '{desc}' succeeded.");
                PlaceholderOverlay.Visibility = Visibility.Collapsed;
                // A success resets the backoff, so the next failure waits 5 seconds again.
                _consecutiveLoadFailures = 0;
                CancelPendingRetry();
                return;
            }

            PlayerLog.Write($"Display {_displayNumber}: navigation to '{desc}' failed "
                + $"(error {e.WebErrorStatus}), consecutive failures = {_consecutiveLoadFailures + 1}.");
            // The text is updated only while the placeholder is showing. A Display that already
            // shows content keeps it and gives no visible sign of the failure.
            if (PlaceholderOverlay.Visibility == Visibility.Visible)
            {
                StatusText.Text = $"Content failed to load (error {e.WebErrorStatus}). Retrying...";
            }
            ScheduleRetry(BuildContentKey(_currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds));
        }

        /// <summary>
        /// Suppresses any new-window/popup request (e.g. clicking a link inside
        /// the displayed content) and logs it.
        /// </summary>
        private void Browser_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request Handled without setting a new window stops any popup from
            // opening.
            e.Handled = true;
            PlayerLog.Write($"Display {_displayNumber}: suppressed a new-window request for '{e.Uri}' "
                + $"(user-initiated: {e.IsUserInitiated}).");
        }

        /// <summary>
        /// Schedules an exponential-backoff retry for the given content key:
        /// 5s, 10s, 20s, ..., capped at 2 minutes. Never touches the placeholder
        /// overlay -- a Display that was showing content keeps showing it while
        /// retries happen.
        /// </summary>
        private void ScheduleRetry(string contentKey)
        {
            if (contentKey == null)
            {
                // No real content assigned at all -- retrying a navigation that
                // intentionally points nowhere would just fail forever. The
                // placeholder overlay already communicates this.
                return;
            }

            _consecutiveLoadFailures++;
            _pendingRetryKey = contentKey;

            // The delay is 5·2^(n−1) seconds, capped at 120. Failures 1 to 5 give 5, 10, 20, 40
            // and 80 seconds, and failure 6 onward gives 120 seconds.
            double delaySeconds = Math.Min(5 * Math.Pow(2, _consecutiveLoadFailures - 1), 120);

            // The old timer is stopped first, so only one retry is ever pending. A new failure
            // replaces the queued retry instead of adding a second one.
            CancelPendingRetry();
            _retryTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(delaySeconds)
            };
            _retryTimer.Tick += RetryTimer_Tick;
            _retryTimer.Start();

            PlayerLog.Write($"Display {_displayNumber}: retrying '{DescribeContent(_currentContentUrl, _currentContentType, _currentPdfPages)}' in {delaySeconds:0}s "
                + $"(attempt {_consecutiveLoadFailures}).");
        }

        private async void RetryTimer_Tick(object sender, EventArgs e)
        {
            // The DispatcherTimer repeats, so it is stopped on its first tick to make each retry
            // fire only once.
            CancelPendingRetry();

            string key = _pendingRetryKey;
            string currentKey = BuildContentKey(_currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds);
            // A retry queued for older content is dropped silently. ApplyContentAsync has already
            // cancelled the timer when the content changed, so this covers the race in between.
            if (key == null || key != currentKey)
            {
                // Content changed (or was cleared) since this retry was queued
                // -- don't retry something nothing needs anymore.
                return;
            }

            try
            {
                await EnsureWebViewInitializedAsync();
                NavigateToResolvedContent(Browser, _currentContentUrl, _currentContentType, _currentPdfPages, _currentRotationSeconds, _currentContentId, _currentVersion, _currentChecksumSha256, _currentPdfPageChecksumsSha256);
            }
            catch (Exception ex)
            {
                PlayerLog.Write($"Display {_displayNumber}: retry navigation threw — {ex.Message}");
                ScheduleRetry(key);
            }
        }

        private void CancelPendingRetry()
        {
            if (_retryTimer == null)
            {
                return;
            }
            _retryTimer.Stop();
            _retryTimer.Tick -= RetryTimer_Tick;
            _retryTimer = null;
        }

        /// <summary>
        /// Alternation: if <paramref name="alternateSources"/> is null/empty (or
        /// there's no positive <paramref name="alternationSeconds"/>), any
        /// running alternation is stopped and this Display goes back to showing
        /// primary content only. Otherwise an alternation timer is
        /// (re)configured: it starts on primary (<see cref="_alternationCycle"/>
        /// 0), then every <paramref name="alternationSeconds"/> cycles to the
        /// next alternate source in order, wrapping back to primary after the
        /// last one. An unchanged configuration leaves the running cycle alone.
        /// </summary>
        public void UpdateAlternation(
            string primaryUrl, string primarySourceType, List<string> primaryPdfPages, int? rotationSeconds,
            List<AlternateSourceItem> alternateSources, int? alternationSeconds,
            string primaryContentId = null, int? primaryVersion = null, string primaryChecksumSha256 = null, List<string> primaryPdfPageChecksumsSha256 = null)
        {
            _primaryContentUrl = primaryUrl;
            _primaryContentType = primarySourceType;
            _primaryPdfPages = primaryPdfPages;
            _primaryRotationSeconds = rotationSeconds;
            _primaryContentId = primaryContentId;
            _primaryVersion = primaryVersion;
            _primaryChecksumSha256 = primaryChecksumSha256;
            _primaryPdfPageChecksumsSha256 = primaryPdfPageChecksumsSha256;

            // Alternation needs at least one alternate source and a positive interval. Anything
            // else turns it off and leaves the Display showing whatever is currently on screen.
            bool alternationActive = alternateSources != null && alternateSources.Count > 0
                                     && alternationSeconds.HasValue && alternationSeconds.Value > 0;

            if (!alternationActive)
            {
                if (_alternationTimer != null)
                {
                    PlayerLog.Write($"Display {_displayNumber}: alternation stopped -- this Display's active schedule no longer has an alternate source.");
                }
                StopAlternationTimer();
                _alternateSources = null;
                _alternationSecondsConfigured = null;
                return;
            }

            // Only the alternate sources and the interval are compared. A change to the primary
            // fields updates what the next wrap to cycle 0 will show, but does not restart the
            // timer.
            if (_alternationTimer != null && _alternationSecondsConfigured == alternationSeconds
                && AlternateSourcesEqual(_alternateSources, alternateSources))
            {
                return; // unchanged across polls -- leave the running cycle alone
            }

            PlayerLog.Write($"Display {_displayNumber}: alternation (re)configured -- {alternateSources.Count + 1} source(s) total, swapping every {alternationSeconds}s.");
            StopAlternationTimer();
            _alternateSources = alternateSources;
            _alternationSecondsConfigured = alternationSeconds;
            // A reconfigure always restarts at primary. The first swap happens one full interval
            // later, and nothing is navigated at the moment of reconfiguring.
            _alternationCycle = 0;

            _alternationTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(alternationSeconds.Value)
            };
            _alternationTimer.Tick += AlternationTimer_Tick;
            _alternationTimer.Start();
        }

        private async void AlternationTimer_Tick(object sender, EventArgs e)
        {
            if (_alternateSources == null || _alternateSources.Count == 0)
            {
                return;
            }

            // The cycle runs from 0 (primary) to Count. Example: with 2 alternates it goes 1, 2,
            // 0, 1, and so on.
            _alternationCycle = (_alternationCycle + 1) % (_alternateSources.Count + 1);
            int totalSources = _alternateSources.Count + 1;
            string reason = $"Display {_displayNumber} (alternating, source {_alternationCycle + 1} of {totalSources})";

            try
            {
                if (_alternationCycle == 0)
                {
                    // The primary comes back with its content ID, version and checksums, so it is
                    // served from the cache again. The alternates below carry none, so video and
                    // PDF caching look up a null ID for them.
                    await ApplyContentAsync(_primaryContentUrl, _currentDisplayId, isInitialLoad: false,
                        applyReason: reason, sourceType: _primaryContentType, pdfPages: _primaryPdfPages, rotationSeconds: _primaryRotationSeconds,
                        contentId: _primaryContentId, version: _primaryVersion,
                        checksumSha256: _primaryChecksumSha256, pdfPageChecksumsSha256: _primaryPdfPageChecksumsSha256);
                }
                else
                {
                    AlternateSourceItem alternate = _alternateSources[_alternationCycle - 1];
                    await ApplyContentAsync(alternate.ResolvedSourceUrl, _currentDisplayId, isInitialLoad: false,
                        applyReason: reason, sourceType: alternate.ResolvedSourceType,
                        pdfPages: alternate.ResolvedPdfPages, rotationSeconds: _primaryRotationSeconds);
                }
            }
            catch (Exception ex)
            {
                PlayerLog.Write($"Display {_displayNumber}: alternation swap threw — {ex.Message}. Will retry on the next swap in {_alternationSecondsConfigured}s.");
            }
        }

        private void StopAlternationTimer()
        {
            if (_alternationTimer == null)
            {
                return;
            }
            _alternationTimer.Stop();
            _alternationTimer.Tick -= AlternationTimer_Tick;
            _alternationTimer = null;
        }

        private static bool AlternateSourcesEqual(List<AlternateSourceItem> a, List<AlternateSourceItem> b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].ResolvedSourceType != b[i].ResolvedSourceType
                    || a[i].ResolvedSourceUrl != b[i].ResolvedSourceUrl)
                {
                    return false;
                }
                List<string> pagesA = a[i].ResolvedPdfPages;
                List<string> pagesB = b[i].ResolvedPdfPages;
                if (pagesA == null || pagesB == null)
                {
                    // When only one side's list is null, the two count as different. When both are
                    // null, they count as equal.
                    if (!ReferenceEquals(pagesA, pagesB))
                    {
                        return false;
                    }
                }
                else if (!pagesA.SequenceEqual(pagesB))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Esc marks the exit as intentional and shuts the application down.
        /// </summary>
        private void MonitorWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // The exit is marked as intentional before Shutdown is called.
                WatchdogCoordination.MarkIntentionalExit();
                Application.Current.Shutdown();
            }
        }
    }
}
