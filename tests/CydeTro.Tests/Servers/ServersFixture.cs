using System;
using Xunit;

namespace CydeTro.Tests.Servers
{
    // The SSH and WebDAV servers, each started on first use and stopped when the test run ends.
    public sealed class ServersFixture : IDisposable
    {
        private readonly Lazy<SshServer> ssh = new Lazy<SshServer>(() => new SshServer());
        private readonly Lazy<DavServer> dav = new Lazy<DavServer>(() => new DavServer());

        public SshServer Ssh => ssh.Value;
        public DavServer Dav => dav.Value;

        public void Dispose()
        {
            if (ssh.IsValueCreated) ssh.Value.Dispose();
            if (dav.IsValueCreated) dav.Value.Dispose();
        }
    }

    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<ServersFixture>
    {
    }
}
