/*
 * Adapts the licensing library to the host: HttpLicenseTransport performs the GET and hands back
 * the status code with the body, and CreationArgsLicenseHost passes on the identity values the
 * host supplied at creation.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using EvvoNia.Crestron.Licensing;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>The licence check over HTTP.</summary>
    internal sealed class HttpLicenseTransport : ILicenseTransport
    {
        /// <summary>
        /// One client is shared by every instance, and its 15-second timeout applies to each
        /// request alongside the caller's token. An error status does not throw; it is returned
        /// with its body, while a timeout or network failure throws.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public async Task<LicenseHttpResponse> GetAsync(string url, CancellationToken cancellationToken)
        {
            using (var response = await Client.GetAsync(url, cancellationToken).ConfigureAwait(false))
                return new LicenseHttpResponse((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }
    }

    /// <summary>The identity the control system gave the driver, as the licence server asks for it.</summary>
    internal sealed class CreationArgsLicenseHost : ILicenseHost
    {
        private readonly DriverControllerCreationArgs _args;

        public CreationArgsLicenseHost(DriverControllerCreationArgs args) { _args = args; }

        public string Mac { get { return _args.Mac; } }
        public string InstanceId { get { return _args.InstanceId; } }
        public string SystemVersion { get { return _args.SystemVersion; } }
        public string SystemType { get { return _args.SystemType; } }
        public string ProjectName { get { return _args.ProjectName; } }
    }
}
