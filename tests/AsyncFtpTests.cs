/*
 * Runs the AsyncFtp client against a live local FTP server shared through FtpServerFixture,
 * checking each operation by the files it leaves in the server's root folder and by the events it
 * raises. Each test writes its own file or folder name because all tests in the class share one
 * root folder that is not cleared between tests. Clients log in anonymously, except one that uses
 * a named account to provoke a login failure. The third constructor argument 4 makes progress
 * arrive in steps of four bytes, so the ten-byte content gives predictable event sequences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using Xunit;

namespace AsyncFtp.Tests
{
    /// <summary>
    /// xUnit builds one FtpServerFixture for the whole class and hands the same instance to every
    /// test's constructor.
    /// </summary>
    public class AsyncFtpTests : IClassFixture<FtpServerFixture>
    {
        /// <summary>
        /// Ten bytes fit in the steps of four as 4, 8, then a short final 2, so a partial last
        /// chunk is exercised.
        /// </summary>
        private static readonly byte[] content = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        private readonly FtpServerFixture server;

        public AsyncFtpTests(FtpServerFixture server)
        {
            this.server = server;
        }
        private AsyncFtp Anonymous(bool usePassive)
        {
            // The anonymous password is any string, since the fixture's validator accepts every
            // password.
            return new AsyncFtp("anonymous", "test@example.org", 4) { UsePassive = usePassive };
        }

        [Fact]
        public void UploadOfLocalFileInActiveModeStoresItsBytesAndReportsProgress()
        {
            var local = Path.GetTempFileName();
            File.WriteAllBytes(local, content);
            var ftp = Anonymous(false);
            var events = new List<string>();
            ftp.UploadFileProgessChanged += e => events.Add(e.Total + ":" + e.Done);

            ftp.Upload(server.Uri("upload.bin"), local);

            File.Delete(local);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(server.Root, "upload.bin")));
            // Steps of four give 4, 8 and 10, and a further report of the full 10 follows once the
            // transfer completes, so the total appears twice.
            Assert.Equal(new[] { "10:4", "10:8", "10:10", "10:10" }, events);
        }

        [Fact]
        public void DownloadIntoByteArrayInPassiveModeReturnsTheBytesAndReportsProgress()
        {
            File.WriteAllBytes(Path.Combine(server.Root, "download.bin"), content);
            var ftp = Anonymous(true);
            var done = new List<long>();
            ftp.DownloadFileProgressChanged += e => done.Add(e.Done);
            byte[] file;

            ftp.Download(server.Uri("download.bin"), out file);

            Assert.Equal(content, file);
            Assert.Equal(new long[] { 4, 8, 10, 10 }, done);
        }

        [Fact]
        public void DownloadIntoLocalFileWritesTheServersBytes()
        {
            File.WriteAllBytes(Path.Combine(server.Root, "tofile.bin"), content);
            var local = Path.GetTempFileName();

            Anonymous(true).Download(server.Uri("tofile.bin"), local);

            Assert.Equal(content, File.ReadAllBytes(local));
            File.Delete(local);
        }

        [Fact]
        public void FailedDownloadsThrowTheServersErrorAndLeaveNoLocalFile()
        {
            byte[] file;
            Assert.Throws<WebException>(() => Anonymous(true).Download(server.Uri("missing.bin"), out file));

            File.WriteAllBytes(Path.Combine(server.Root, "private.bin"), content);
            // The server only enables anonymous authentication, so the named account fails to log
            // in and the download throws.
            Assert.Throws<WebException>(() => new AsyncFtp("someone", "wrong", 4) { UsePassive = true }.Download(server.Uri("private.bin"), out file));

            var local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.Throws<WebException>(() => Anonymous(true).Download(server.Uri("missing.bin"), local));
            // A failed download into a path must not create the file, so a fresh random name is
            // used and checked afterwards.
            Assert.False(File.Exists(local));
        }

        [Fact]
        public void UploadOfStreamWithoutLengthThrowsWithoutProgress()
        {
            var ftp = Anonymous(true);
            var raised = false;
            ftp.UploadFileProgessChanged += e => raised = true;

            // A decompressing GZipStream throws NotSupportedException when its Length is read, so
            // Upload must fail before reporting any progress.
            using (var stream = new GZipStream(new MemoryStream(), CompressionMode.Decompress))
            {
                Assert.Throws<NotSupportedException>(() => ftp.Upload(server.Uri("nolength.bin"), stream));
            }

            Assert.False(raised);
        }

        [Fact]
        public void DeleteRemovesTheFileWithThe250ReplyAndThrowsForAMissingFile()
        {
            var path = Path.Combine(server.Root, "delete.bin");
            File.WriteAllBytes(path, content);
            var ftp = Anonymous(true);
            var messages = new List<string>();
            ftp.DeleteFile += e => messages.Add(e.Message);

            ftp.Delete(server.Uri("delete.bin"));
            Assert.Throws<WebException>(() => ftp.Delete(server.Uri("delete.bin")));

            Assert.False(File.Exists(path));
            // Assert.Single also proves that the second, failing delete raised no DeleteFile
            // event.
            Assert.StartsWith("250", Assert.Single(messages));
        }

        [Fact]
        public void ListNamesTheFilesInAFolder()
        {
            Directory.CreateDirectory(Path.Combine(server.Root, "listed"));
            File.WriteAllBytes(Path.Combine(server.Root, "listed", "a.bin"), content);
            File.WriteAllBytes(Path.Combine(server.Root, "listed", "b.bin"), content);
            var ftp = Anonymous(true);
            List<string> items = null;
            ftp.ListDirectory += e => items = e.Items;

            ftp.List(server.Uri("listed/"));

            Assert.Contains("a.bin", items);
            Assert.Contains("b.bin", items);
        }

        [Fact]
        public void MakeDirectoryCreatesTheFolderAndReportsItsPath()
        {
            var ftp = Anonymous(true);
            string directory = null;
            ftp.CreateDirectory += e => directory = e.Directory;

            ftp.MakeDirectory(server.Uri("made"));

            Assert.True(Directory.Exists(Path.Combine(server.Root, "made")));
            // The event reports the server-side path "/made", not the full URI that was passed in.
            Assert.Equal("/made", directory);
        }
    }
}
