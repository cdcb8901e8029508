/*
 * Starts an in-process FTP server on the loopback address, serving a uniquely named temporary
 * folder, so tests can place files on disk and reach them by URI. The constructor creates the
 * folder, configures the server over it, and blocks until the server is listening. Dispose stops
 * the server before recursively deleting the folder along with everything the tests left in it.
 */
using System;
using System.IO;
using System.Threading;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement.Anonymous;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace AsyncFtp.Tests
{
    /// <summary>
    /// Runs a real FTP server on 127.0.0.1:2122 over a fresh temporary root folder for the tests.
    /// </summary>
    public class FtpServerFixture : IDisposable
    {
        private const int port = 2122;
        private readonly ServiceProvider provider;
        private readonly IFtpServerHost host;
        public string Root { get; private set; }

        public FtpServerFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "asyncftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            var services = new ServiceCollection()
                .Configure<DotNetFileSystemOptions>(o => o.RootPath = Root)
                .Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = port; })
                .AddFtpServer(b => b.UseDotNetFileSystem().EnableAnonymousAuthentication())
                .AddSingleton<IAnonymousPasswordValidator, NoValidation>();
            provider = services.BuildServiceProvider();
            host = provider.GetRequiredService<IFtpServerHost>();
            // Blocking here makes sure the server accepts connections before the first test runs.
            host.StartAsync(CancellationToken.None).Wait();
        }
        public Uri Uri(string path)
        {
            // The path is appended as given, so a trailing slash, as in "listed/", is kept in the
            // URI.
            return new Uri("ftp://127.0.0.1:" + port + "/" + path);
        }
        public void Dispose()
        {
            host.StopAsync(CancellationToken.None).Wait();
            provider.Dispose();
            Directory.Delete(Root, true);
        }
        /// <summary>
        /// Registered in place of the default validator, it accepts every anonymous password.
        /// </summary>
        private class NoValidation : IAnonymousPasswordValidator
        {
            public bool IsValid(string password)
            {
                return true;
            }
        }
    }
}
