/*
 * Supplies a TLS certificate validation callback that can accept a certificate whose name does not
 * match the host. ShouldArm tells a caller whether the settings and an M3U provider call for it,
 * and IsEnabled holds the switch. Validate then accepts only a name mismatch and logs each host
 * once.
 */
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace weldaRo.Infrastructure.Playback;

public sealed class M3uHttpsCompatibility
{
    /// <summary>
    /// Serves as a case-insensitive set of hosts already logged; the byte values are unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _reportedHosts;
    private ILiveDebugService? _liveDebug;
    /// <summary>
    /// 1 means on; Volatile access lets callbacks on other threads see a change.
    /// </summary>
    private int _enabled;

    public M3uHttpsCompatibility(ILiveDebugService? liveDebug = null)
    {
        _liveDebug = liveDebug;
        _reportedHosts = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
    }

    public bool IsEnabled
    {
        get => Volatile.Read(ref _enabled) == 1;
        set => Volatile.Write(ref _enabled, value ? 1 : 0);
    }

    public bool ShouldArm(AppSettings settings, ProviderProfile? activeProvider)
        => settings?.M3uHttpsCompatibility == true && activeProvider is not null && activeProvider.Kind == ProviderKind.M3U;

    public bool Validate(object? sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        if (!IsEnabled) return false;
        // The errors must equal exactly this one flag, so a name mismatch combined with chain
        // errors is still rejected.
        if (errors != SslPolicyErrors.RemoteCertificateNameMismatch) return false;

        // The host comes from the request URI, then from a string sender, then from the
        // certificate subject, and finally from fixed text.
        var host = (sender as HttpRequestMessage)?.RequestUri?.Host ?? sender as string ?? certificate?.Subject ?? "the upstream host";
        if (_reportedHosts.TryAdd(host, 0))
        {
            _liveDebug?.Write(LiveDebugLevel.Warning, "PROXY", "TLS", $"Accepted a certificate hostname mismatch for {host}; certificate chain validation remains enforced.");
        }

        return true;
    }
}
