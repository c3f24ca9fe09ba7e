/*
 * Fills the host's service container with the app's services, nearly all as singletons grouped by
 * feature. Where one concrete class serves several roles, it is registered once and each interface
 * forwards to that same instance. Two named HttpClients are set up against one API base address,
 * taken from an environment variable or a default. Both require https, send HTTP/1.1 and open IPv4
 * sockets with Nagle disabled; they differ only in timeout. The hotkey config is read from a JSON
 * file on first resolve, and NewClient builds a separate invoker with the same socket setup for
 * the streaming transcriber.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyneRen.Core.Audio;
using SyneRen.Core.Auth;
using SyneRen.Core.History;
using SyneRen.Core.Hotkey;
using SyneRen.Core.Injection;
using SyneRen.Core.Injection.Strategies;
using SyneRen.Core.Interfaces;
using SyneRen.Core.Meeting;
using SyneRen.Core.Relay;
using SyneRen.Core.UI;
using SyneRen.Core.Usage;
using SyneRen.WPF.Meeting;
using SyneRen.WPF.Overlay;
using SyneRen.WPF.Tray;

namespace SyneRen.WPF;

internal static class DependencyInjection
{
    internal static void Register(HostBuilderContext ctx, IServiceCollection services)
    {
        // Auth
        services.AddSingleton<ICredentialStore, WindowsCredentialStore>();
        services.AddSingleton<AuthApiClient>();
        services.AddSingleton<IAuthService, AuthService>();

        // Hotkey — load saved hotkey config before registering
        services.AddSingleton(_ => LoadHotkeyConfig());
        services.AddSingleton<ISystemClock, SystemClock>();
        services.AddSingleton<IFocusTracker, FocusTracker>();
        services.AddSingleton<HotkeyStateMachine>();
        services.AddSingleton<GlobalHook>();
        // Both interfaces forward to the single GlobalHook. Registering each against GlobalHook
        // directly would create a second, independent hook.
        services.AddSingleton<IGlobalHook>(sp => sp.GetRequiredService<GlobalHook>());
        services.AddSingleton<IGlobalHookHealth>(sp => sp.GetRequiredService<GlobalHook>());
        services.AddSingleton<IModifierWatchdog, ModifierWatchdog>();

        // Injection
        services.AddSingleton<CompatTable>();
        // Compat table reports go to the null reporter, the only implementation registered here.
        services.AddSingleton<ICompatTableReporter, NullCompatTableReporter>();
        services.AddSingleton<SendInputStrategy>();
        services.AddSingleton<WmCharStrategy>();
        services.AddSingleton<EditMsgStrategy>();
        services.AddSingleton<ClipboardStrategy>();
        services.AddSingleton<NullStrategy>();
        services.AddSingleton<InjectionEngine>();
        // Forwarding keeps one InjectionEngine behind both the concrete type and the interface.
        services.AddSingleton<IInjectionEngine>(sp => sp.GetRequiredService<InjectionEngine>());

        // Audio
        services.AddSingleton<LoopbackCapture>();

        // Meeting
        services.AddSingleton<AudioSessionManager>();
        services.AddSingleton<MeetingApiClient>();
        services.AddSingleton<IMeetingApiClient>(sp => sp.GetRequiredService<MeetingApiClient>());
        services.AddSingleton<IConflictDialogService, WpfConflictDialogService>();
        // A factory is needed because the transcriber takes an HttpMessageInvoker, which the
        // container does not provide. As a singleton it gets exactly one invoker from NewClient.
        services.AddSingleton<IStreamingTranscriber>(sp => new StreamingTranscriber(
            sp.GetRequiredService<IAuthService>(),
            sp.GetRequiredService<ILogger<StreamingTranscriber>>(),
            NewClient()));
        services.AddSingleton<MeetingViewModel>();

        // Dictation
        services.AddSingleton<MicCapture>();
        services.AddSingleton<IAudioCapture>(sp => sp.GetRequiredService<MicCapture>());
        services.AddSingleton<IBatchTranscriber, BatchTranscriber>();
        // Usage reporting resolves to the null client.
        services.AddSingleton<IUsageClient, NullUsageClient>();
        services.AddSingleton<ITranscriptionHistory, JsonTranscriptionHistory>();
        services.AddSingleton<DictationCoordinator>();

        // Account & Usage
        services.AddSingleton<IAccountService, AccountService>();

        // Dashboard & Settings
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<SettingsViewModel>();

        // UI
        services.AddSingleton<OverlayViewModel>();
        services.AddSingleton<TrayViewModel>();
        services.AddSingleton<TrayController>();
        services.AddSingleton<ITrayController>(sp => sp.GetRequiredService<TrayController>());

        services.AddSingleton<OverlayWindow>();
        services.AddSingleton<IOverlayWindow>(sp => sp.GetRequiredService<OverlayWindow>());

        // Socket handler: forces IPv4 + disables Nagle (NoDelay) for the named HttpClients.
        HttpMessageHandler Ipv4Http11Handler() => new SocketsHttpHandler
        {
            ConnectCallback = async (e, ct) =>
            {
                // InterNetwork limits the socket to IPv4. NoDelay sends small writes at once
                // instead of batching them.
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                // Passing InterNetwork on the DnsEndPoint makes name resolution consider only IPv4
                // addresses for the host.
                await socket.ConnectAsync(
                    new System.Net.DnsEndPoint(e.DnsEndPoint.Host, e.DnsEndPoint.Port, AddressFamily.InterNetwork),
                    ct).ConfigureAwait(false);
                // ownsSocket means disposing the returned stream also closes the socket, so the
                // handler's connection lifetime governs it.
                return new NetworkStream(socket, ownsSocket: true);
            }
        };

        // The handler factory is passed as a method group, so each primary handler built for this
        // client is a fresh SocketsHttpHandler.
        services.AddHttpClient("syneren-auth", c =>
        {
            c.BaseAddress = new Uri(Environment.GetEnvironmentVariable("SYNEREN_API_URL") ?? "https://api.voicetype.example");
            if (c.BaseAddress.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("syneren HttpClient must use https://");
            // Auth calls time out after 10 s. The general "syneren" client allows 30 s.
            c.Timeout = TimeSpan.FromSeconds(10);
            // Force HTTP/1.1
            c.DefaultRequestVersion = System.Net.HttpVersion.Version11;
        })
        .ConfigurePrimaryHttpMessageHandler(Ipv4Http11Handler);

        services.AddHttpClient("syneren", c =>
        {
            c.BaseAddress = new Uri(Environment.GetEnvironmentVariable("SYNEREN_API_URL") ?? "https://api.voicetype.example");
            if (c.BaseAddress.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("syneren HttpClient must use https://");
            c.Timeout = TimeSpan.FromSeconds(30);
            // Requests go out as HTTP/1.1 unless a request sets its own version.
            c.DefaultRequestVersion = System.Net.HttpVersion.Version11;
        })
        .ConfigurePrimaryHttpMessageHandler(Ipv4Http11Handler);
    }

    /// <summary>
    /// Falls back to a default HotkeyConfig when the file is missing, unreadable or not valid JSON.
    /// It also falls back when hotkey_vk_codes is absent or not an array of ints, or when it holds
    /// fewer than two distinct codes.
    /// </summary>
    private static HotkeyConfig LoadHotkeyConfig()
    {
        string cfgPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SyneRen", "config.json");
        if (!File.Exists(cfgPath)) return new HotkeyConfig();
        try
        {
            var json = File.ReadAllText(cfgPath);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("hotkey_vk_codes", out var arr))
            {
                // Duplicates collapse in the set. For example, [10, 10, 20] becomes {10, 20},
                // whose count is 2, so it is accepted; [10, 10] becomes {10} and falls through to
                // the default.
                var keys = arr.EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
                if (keys.Count >= 2) return new HotkeyConfig { ComboKeys = keys };
            }
        }
        catch { }
        return new HotkeyConfig();
    }

    /// <summary>
    /// Each call builds a new invoker with its own handler and the same IPv4, no-Nagle connect
    /// callback. It has no base address, timeout or default version, and the caller owns its
    /// disposal.
    /// </summary>
    internal static HttpMessageInvoker NewClient() => new(new SocketsHttpHandler
    {
        ConnectCallback = async (ctx, ct) =>
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            await socket.ConnectAsync(
                new System.Net.DnsEndPoint(ctx.DnsEndPoint.Host, ctx.DnsEndPoint.Port, AddressFamily.InterNetwork),
                ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
    });
}
