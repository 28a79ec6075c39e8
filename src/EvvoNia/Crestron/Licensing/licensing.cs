/*
 * Declares the licensing abstractions: a verdict, host identity fields, a scheduler of named
 * timers with its own UTC clock, a key/value store, and an HTTP transport returning
 * LicenseHttpResponse.
 */
using System;
using System.Net.Http;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Unknown is declared first and so has value 0, making it the default verdict before any
    /// check.
    /// </summary>
    public enum LicenseVerdict
    {
        Unknown,
        Ok,
        Pending,
        Revoked
    }

    public interface ILicenseHost
    {
        string Mac { get; }
        string InstanceId { get; }
        string SystemVersion { get; }
        string SystemType { get; }
        string ProjectName { get; }
    }

    public interface ILicenseScheduler : IDisposable
    {
        void Start(string name, TimeSpan interval, bool repeat, Action callback);
        void Stop(string name);
        bool IsRunning(string name);
        DateTime UtcNow { get; }
    }

    public interface ILicenseStore
    {
        string Get(string key);
        void Set(string key, string value);
    }

    public interface ILicenseTransport
    {
        System.Threading.Tasks.Task<LicenseHttpResponse> GetAsync(string url,
            System.Threading.CancellationToken cancellationToken);
    }
}
