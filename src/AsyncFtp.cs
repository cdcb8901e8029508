/*
 * Wraps FtpWebRequest in blocking calls that upload, download, delete, list and create directories
 * on an FTP server, using one stored credential, buffer size and passive-mode setting. Upload and
 * download copy data in BufferLength chunks and raise a progress event after every chunk. Delete,
 * list and create directory go through Send, which reads the whole reply text, and then each
 * raises its own completion event. Upload and download finish with an asynchronous
 * BeginGetResponse whose callback fills a per-call FtpState and signals its event while the
 * calling thread waits on it. Failures are stored on that state and rethrown to the caller, and
 * those caught on the calling thread also abort the request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Threading;
using AsyncFtp.EventArgs;

namespace AsyncFtp
{
    public class AsyncFtp
    {
        public delegate void UploadFileProgressChangedHandler(UploadFileProgressChangeEventdArgs e);
        private event UploadFileProgressChangedHandler uploadFileProgressChangedHander;
        /// <summary>
        /// Subscription swaps the handler field with Interlocked.CompareExchange instead of
        /// locking. It builds the combined delegate from the value it read and retries when another
        /// thread changed the field first, so concurrent add or remove calls never lose a handler.
        /// The same pattern is repeated for every event below.
        /// </summary>
        public event UploadFileProgressChangedHandler UploadFileProgessChanged
        {
            add { UploadFileProgressChangedHandler hander = uploadFileProgressChangedHander; UploadFileProgressChangedHandler prev; do { prev = hander; UploadFileProgressChangedHandler newhander = (UploadFileProgressChangedHandler)Delegate.Combine(prev, value); hander = Interlocked.CompareExchange(ref uploadFileProgressChangedHander, newhander, prev); } while ((object)hander != (object)prev); }
            remove { UploadFileProgressChangedHandler hander = uploadFileProgressChangedHander; UploadFileProgressChangedHandler prev; do { prev = hander; UploadFileProgressChangedHandler newhander = (UploadFileProgressChangedHandler)Delegate.Remove(prev, value); hander = Interlocked.CompareExchange(ref uploadFileProgressChangedHander, newhander, prev); } while ((object)hander != (object)prev); }
        }
        public delegate void DownloadFileProgressChangedHandler(DownloadFileProgressChangedEventArgs e); 
        private event DownloadFileProgressChangedHandler downloadFileProgressChangedHandler;
        public event DownloadFileProgressChangedHandler DownloadFileProgressChanged
        {
            add { DownloadFileProgressChangedHandler hander = downloadFileProgressChangedHandler; DownloadFileProgressChangedHandler prev; do { prev = hander; DownloadFileProgressChangedHandler newhander = (DownloadFileProgressChangedHandler)Delegate.Combine(prev, value); hander = Interlocked.CompareExchange(ref downloadFileProgressChangedHandler, newhander, prev); } while ((object)hander != (object)prev); }
            remove { DownloadFileProgressChangedHandler hander = downloadFileProgressChangedHandler; DownloadFileProgressChangedHandler prev; do { prev = hander; DownloadFileProgressChangedHandler newhander = (DownloadFileProgressChangedHandler)Delegate.Remove(prev, value); hander = Interlocked.CompareExchange(ref downloadFileProgressChangedHandler, newhander, prev); } while ((object)hander != (object)prev); }
        }
        public delegate void DeleteFileHandler(DeleteFileEventArgs e);
        private event DeleteFileHandler deleteFileHandler;
        public event DeleteFileHandler DeleteFile
        {
            add { DeleteFileHandler hander = deleteFileHandler; DeleteFileHandler prev; do { prev = hander; DeleteFileHandler newhander = (DeleteFileHandler)Delegate.Combine(prev, value); hander = Interlocked.CompareExchange(ref deleteFileHandler, newhander, prev); } while ((object)hander != (object)prev); }
            remove { DeleteFileHandler hander = deleteFileHandler; DeleteFileHandler prev; do { prev = hander; DeleteFileHandler newhander = (DeleteFileHandler)Delegate.Remove(prev, value); hander = Interlocked.CompareExchange(ref deleteFileHandler, newhander, prev); } while ((object)hander != (object)prev); }
        }
        public delegate void ListDirectoryHandler(ListDirectoryEventArgs e);
        private event ListDirectoryHandler listDirectoryHandler;
        public event ListDirectoryHandler ListDirectory
        {
            add { ListDirectoryHandler hander = listDirectoryHandler; ListDirectoryHandler prev; do { prev = hander; ListDirectoryHandler newhander = (ListDirectoryHandler)Delegate.Combine(prev, value); hander = Interlocked.CompareExchange(ref listDirectoryHandler, newhander, prev); } while ((object)hander != (object)prev); }
            remove { ListDirectoryHandler hander = listDirectoryHandler; ListDirectoryHandler prev; do { prev = hander; ListDirectoryHandler newhander = (ListDirectoryHandler)Delegate.Remove(prev, value); hander = Interlocked.CompareExchange(ref listDirectoryHandler, newhander, prev); } while ((object)hander != (object)prev); }
        }
        public delegate void CreateDirectoryHandler(CreateDirectoryEventArgs e);
        private event CreateDirectoryHandler createDirectoryHandler;
        public event CreateDirectoryHandler CreateDirectory
        {
            add { CreateDirectoryHandler hander = createDirectoryHandler; CreateDirectoryHandler prev; do { prev = hander; CreateDirectoryHandler newhander = (CreateDirectoryHandler)Delegate.Combine(prev, value); hander = Interlocked.CompareExchange(ref createDirectoryHandler, newhander, prev); } while ((object)hander != (object)prev); }
            remove { CreateDirectoryHandler hander = createDirectoryHandler; CreateDirectoryHandler prev; do { prev = hander; CreateDirectoryHandler newhander = (CreateDirectoryHandler)Delegate.Remove(prev, value); hander = Interlocked.CompareExchange(ref createDirectoryHandler, newhander, prev); } while ((object)hander != (object)prev); }
        }
        /// <summary>
        /// The private setter fixes the credential at construction, and every request from this
        /// instance uses it.
        /// </summary>
        public NetworkCredential Credential { get; private set; }
        /// <summary>
        /// Size of the byte array that each Upload and Download pass copies. It is not checked, so
        /// 0 makes the first Read return 0 and ends the copy after one empty pass, and a negative
        /// value throws when the buffer is allocated.
        /// </summary>
        public int BufferLength { get; set; }
        /// <summary>
        /// Copied onto every request; it stays false unless set, because the constructor does not
        /// set it.
        /// </summary>
        public bool UsePassive { get; set; }
        /// <summary>
        /// Stores the credential for all later requests and sets BufferLength to bufferLength as
        /// given.
        /// </summary>
        public AsyncFtp(string username, string password, int bufferLength)
        {
            this.Credential = new NetworkCredential(username, password);
            BufferLength = bufferLength;
        }
        /// <summary>
        /// Opens the local file read-only and keeps it open until the upload, including the final
        /// server reply, has finished.
        /// </summary>
        public void Upload(Uri ftpfile, string uploadfile)
        {
            using (var filestream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read))
            {
                Upload(ftpfile, filestream);
            }
        }
        /// <summary>
        /// Wraps the byte array in a MemoryStream so that its length is known for the progress
        /// total.
        /// </summary>
        public void Upload(Uri ftpfile, byte[] file)
        {
            using (var stream = new MemoryStream(file))
            {
                Upload(ftpfile, stream);
            }
        }
        public void Upload(Uri ftpfile, Stream stream)
        {
           
            var state = new FtpState();
            var request = WebRequest.Create(ftpfile) as FtpWebRequest;
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = Credential;
            request.UsePassive = UsePassive;
            state.Request = request;

            try
            {
                var reqstream = request.GetRequestStream();
                var buffer = new byte[BufferLength];
                long read = 0;
                long done = 0;
                long length = 0;
                // The progress total comes from stream.Length, so the stream must support seeking;
                // one that does not throws here and goes through the catch below. Reading starts
                // at the stream's current position, so a stream that was already partly read sends
                // only the rest while Total still reports its full length.
                length = stream.Length;

                // The loop stops only after a Read returns 0, and that last pass writes nothing
                // but still raises the event. Example: a 2500-byte stream with BufferLength 1024
                // reads 1024, 1024, 452 and 0, raising Done 1024, 2048, 2500 and 2500 against
                // Total 2500.
                do
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                    reqstream.Write(buffer, 0, (int)read);
                    done += read;

                    if (uploadFileProgressChangedHander != null)
                    {
                        uploadFileProgressChangedHander(new UploadFileProgressChangeEventdArgs(length, done));
                    }
                } while (read != 0);
                
                // Closing the request stream ends the data transfer, which has to happen before
                // the server sends its final reply.
                reqstream.Close();               
                // The final server reply is collected by the callback, and this method waits for it.
                state.Request.BeginGetResponse(new AsyncCallback(EndGetResponseCallBack), state);
                state.OperationComplete.WaitOne();
            }
            catch (Exception e)
            {
                state.OperationException = e;
                state.OperationComplete.Set();
                // Aborting closes the request stream and its data connection.
                request.Abort();

                // A bare throw keeps the original stack trace.
                throw;
            }
            // Set once the callback has run and failed.
            if (state.OperationException != null)
                throw state.OperationException;
        }
        /// <summary>
        /// Buffers the whole file in memory. The progress event carries only the running byte
        /// count, because no total is read from the response.
        /// </summary>
        public void Download(Uri ftpfile, out byte[] file)
        {
            var state = new FtpState();
            var request = WebRequest.Create(ftpfile) as FtpWebRequest;
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.Credentials = Credential;
            request.UsePassive = UsePassive;
            state.Request = request;
          
            try
            {
                Stream responsestream;
                var response = request.GetResponse() as FtpWebResponse;
                responsestream = response.GetResponseStream();
                var buffer = new byte[BufferLength];
                long read = 0;
                long done = 0;
               
                var memfile = new MemoryStream();

                // As in Upload, the final pass reads 0 bytes and raises the event again with Done
                // unchanged.
                do
                {
                    read = responsestream.Read(buffer, 0, buffer.Length);
                    memfile.Write(buffer, 0, (int)read);
                    done += read;

                    if (downloadFileProgressChangedHandler != null)
                    {
                        downloadFileProgressChangedHandler(new DownloadFileProgressChangedEventArgs(done));
                    }
                } while (read != 0);

                responsestream.Close();
                // ToArray copies only the bytes written, not the stream's spare capacity.
                file = memfile.ToArray();
                // The response was already obtained synchronously, so this second asynchronous
                // request reuses the same request object, and the callback closes it.
                state.Request.BeginGetResponse(new AsyncCallback(EndGetResponseCallBack), state);
                state.OperationComplete.WaitOne();

            }
            catch (Exception e)
            {
                // A failed download is recorded, its connections are closed, and it is passed on to
                // the caller.
                file = null;
                state.OperationException = e;
                state.OperationComplete.Set();
                request.Abort();
                throw;
            }
            if (state.OperationException != null)
                throw state.OperationException;

        }
        /// <summary>
        /// Creates or overwrites the local file only after the download returns. A failed download
        /// throws before the local file is touched.
        /// </summary>
        public void Download(Uri ftpfile, string downloadfile)
        {
            byte[] filebytes;
            Download(ftpfile, out filebytes);
            using (var filestream = new FileStream(downloadfile, FileMode.Create, FileAccess.Write))
            {
                // Writes the whole array in one call, so an empty remote file yields an empty
                // local file.
                filestream.Write(filebytes, 0, filebytes.Length);
            }
        }
        /// <summary>
        /// The reply text from Send is ignored. The DeleteFile event carries the server's status
        /// line instead and is raised only when the delete did not throw.
        /// </summary>
        public void Delete(Uri ftpfile)
        {
            var state = new FtpState();
            Send(ftpfile, WebRequestMethods.Ftp.DeleteFile, state);
            if (deleteFileHandler != null)
            {
                deleteFileHandler(new DeleteFileEventArgs(state.StatusDescription));
            }
        }
        /// <summary>
        /// Raises ListDirectory with the non-empty lines of the reply, the entry names.
        /// </summary>
        public void List(Uri ftpdirectory)
        {
            var state = new FtpState();
            var text = Send(ftpdirectory, WebRequestMethods.Ftp.ListDirectory, state);
            if (listDirectoryHandler != null)
            {
                // A reply of "a.txt\r\nb.txt\r\n" splits into a.txt and b.txt. Splitting on both
                // characters and dropping empty entries keeps CRLF pairs from producing blank
                // items.
                listDirectoryHandler(new ListDirectoryEventArgs(new List<string>(text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))));
            }
        }
        public void MakeDirectory(Uri ftpdirectory)
        {
            var state = new FtpState();
            Send(ftpdirectory, WebRequestMethods.Ftp.MakeDirectory, state);
            if (createDirectoryHandler != null)
            {
                createDirectoryHandler(new CreateDirectoryEventArgs(ftpdirectory.LocalPath));
            }
        }
        /// <summary>
        /// Takes the reply on the calling thread and returns its text. On failure the exception is
        /// recorded on the state, the request is aborted and the exception is rethrown.
        /// </summary>
        private string Send(Uri ftpuri, string method, FtpState state)
        {
            var request = WebRequest.Create(ftpuri) as FtpWebRequest;
            request.Method = method;
            request.Credentials = Credential;
            request.UsePassive = UsePassive;
            state.Request = request;

            try
            {
                // GetResponse blocks until the server replies, and an FTP error reply arrives as a
                // WebException that takes the catch path.
                var response = request.GetResponse() as FtpWebResponse;
                var reader = new StreamReader(response.GetResponseStream());
                var text = reader.ReadToEnd();
                reader.Close();
                response.Close();
                state.StatusDescription = response.StatusDescription;
                return text;
            }
            catch (Exception e)
            {
                state.OperationException = e;
                state.OperationComplete.Set();
                request.Abort();
                throw;
            }
        }
        /// <summary>
        /// Runs when the BeginGetResponse started by Upload or Download completes, possibly on
        /// another thread. It recovers the FtpState passed as the async state, and both branches
        /// set OperationComplete so the waiting caller always wakes. The status or exception is
        /// stored before Set, so the caller sees it once WaitOne returns.
        /// </summary>
        private void EndGetResponseCallBack(IAsyncResult ar)
        {
            var state = ar.AsyncState as FtpState;
            FtpWebResponse response = null;

            try
            {
                // EndGetResponse throws for an error reply, and the catch records it for the
                // waiting caller to rethrow.
                response = state.Request.EndGetResponse(ar) as FtpWebResponse;
                response.Close();
                state.StatusDescription = response.StatusDescription;
                state.OperationComplete.Set();
            }
            catch (Exception e)
            {
                state.OperationException = e;
                state.OperationComplete.Set();
            }
        }
    }
}
