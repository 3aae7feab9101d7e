using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ObnoBex.Core;

namespace ObnoBex;

/// <summary>
/// The launcher's window: a borderless WPF window hosting WebView2 with the page built into the
/// assembly (WebUi/**), served from a virtual host. Page messages { action, value } go to
/// <see cref="LauncherController.Handle"/>; the controller's objects come back as JSON.
/// </summary>
public sealed class MainWindow : Window
{
    private const string Host = "https://launcher.zenlera/";
    private readonly WebView2 _web = new();
    private readonly LauncherController _controller;

    public MainWindow()
    {
        Title = "Sunvale RP";
        Width = 1100;
        Height = 680;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = _web;
        _controller = new LauncherController(this, Post);
        Loaded += async (_, _) => await ShowPageAsync();
        Closed += (_, _) => _controller.Dispose();
    }

    private async Task ShowPageAsync()
    {
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(LauncherPaths.LauncherData, "WebView2"));
        await _web.EnsureCoreWebView2Async(environment);
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // Only requests to the virtual host are answered locally; other URLs load normally.
        core.AddWebResourceRequestedFilter(Host + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => e.Response = PageResource(environment, new Uri(e.Request.Uri).AbsolutePath);
        core.WebMessageReceived += (_, e) => OnPageMessage(e.WebMessageAsJson);
        // Pop-ups open in the default browser instead of a WebView window.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        core.Navigate(Host + "index.html");
    }

    /// <summary>Answers the virtual host from the embedded WebUi resources; anything else is a 404.</summary>
    private static CoreWebView2WebResourceResponse PageResource(CoreWebView2Environment environment, string path)
    {
        // "/css/a%20b.css" becomes "WebUi/css/a b.css"; resource names are then matched with '\'
        // as '/' and ignoring case.
        var wanted = "WebUi/" + Uri.UnescapeDataString(path).TrimStart('/');
        var assembly = Assembly.GetExecutingAssembly();
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase));
        if (name is null) return environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        var type = Path.GetExtension(wanted).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => "application/octet-stream",
        };
        return environment.CreateWebResourceResponse(assembly.GetManifestResourceStream(name), 200, "OK", "Content-Type: " + type);
    }

    /// <summary>{ action, value }: a string value goes as it is, an object as its JSON text.</summary>
    private void OnPageMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A message without a string action is ignored without logging.
            if (!root.TryGetProperty("action", out var action) || action.ValueKind != JsonValueKind.String) return;
            string? value = null;
            if (root.TryGetProperty("value", out var v))
                value = v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    _ => v.GetRawText(),
                };
            _controller.Handle(action.GetString()!, value);
        }
        catch (JsonException ex) { Log.Write("bad page message: " + ex.Message); }
    }

    private void Post(object message)
    {
        // Controller callbacks may arrive off the UI thread, and CoreWebView2 must only be touched
        // from the thread that created it, so the post is re-queued on the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Post(message));
            return;
        }
        // Messages posted before EnsureCoreWebView2Async finishes are dropped, not queued.
        _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Toggling Topmost lifts the window over the browser the player signed in with.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>Moves the borderless window as if its title bar were held (the page's drag area).</summary>
    public void BeginDrag()
    {
        const int WmNcLButtonDown = 0xA1, HtCaption = 2;
        // The page's mouse press leaves capture with the WebView, so it is released first or the
        // system move loop never gets the mouse.
        ReleaseCapture();
        // A left press on the caption makes Windows run its own move loop, which gives the
        // borderless window its drag.
        SendMessage(new WindowInteropHelper(this).Handle, WmNcLButtonDown, HtCaption, IntPtr.Zero);
    }

    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // Quoting keeps a path with spaces as one argument; the folder is created first so
            // Explorer opens it even if missing.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Write("open folder failed: " + ex.Message); }
    }

    public static void OpenExternal(string? url)
    {
        if (url is null) return;
        // UseShellExecute lets the shell open the URL with its registered handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("open link failed: " + ex.Message); }
    }
}
