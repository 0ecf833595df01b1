using System;
using System.IO;
using System.Reflection;
using Ralmevik.Stubs.Server;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>
    /// The proofing server stand-in on the code's own STYLEGUARD_DEV address, started once for all tests that go over
    /// HTTP, and a temporary home for the files the add-in writes, set before anything reads the add-in's paths.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// PelrilorSettingsUtils creates its HKEY_CURRENT_USER key on first use; Mono keeps that key under
        /// ~/.mono/registry, the home folder read once at start, in this field of its own.
        /// </summary>
        static readonly FieldInfo monoUserRegistry = typeof(Microsoft.Win32.Registry).Assembly
            .GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static);

        readonly string appData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly string localAppData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly object registry = monoUserRegistry?.GetValue(null);

        public ProofingServer Server { get; } = new ProofingServer(ProofingServer.DefaultPrefix);
        public string Home { get; } = Path.Combine(Path.GetTempPath(), "Ralmevik.Tests." + Guid.NewGuid().ToString("N"));

        public ServerFixture()
        {
            Server.Start();
            // Mono takes %APPDATA% from XDG_CONFIG_HOME and %LOCALAPPDATA% (user.config) from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, "AppData")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, "LocalAppData")).FullName);
            UseTestRegistry();
        }

        /// <summary>The registry under %APPDATA%; run in each AppDomain the tests start.</summary>
        public static void UseTestRegistry() =>
            monoUserRegistry?.SetValue(null, Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "Registry"));

        public void Dispose()
        {
            Server.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", localAppData);
            monoUserRegistry?.SetValue(null, registry);
            Directory.Delete(Home, true);
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
