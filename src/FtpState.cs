/*
 * Holds the per-operation state shared between an AsyncFtp call and its response callback: the
 * request, the completion event, any exception and the server's status line. Each public AsyncFtp
 * operation creates a new instance.
 */
using System;
using System.Net;
using System.Threading;

namespace AsyncFtp
{
    public class FtpState
    {
        private ManualResetEvent wait;
        private FtpWebRequest m_request;
        private string m_filename;
        private Exception m_operationException = null;
        private string status;

        public FtpState()
        {
            // Starts unsignaled. As a manual-reset event it stays signaled once set, so one
            // instance serves only one operation.
            wait = new ManualResetEvent(false);
        }
        public ManualResetEvent OperationComplete
        {
            get { return wait; }
        }
       
        public FtpWebRequest Request {
            get {return m_request;}
            set {m_request = value;}
        }
        public string FileName {
            get {return m_filename;}
            set {m_filename = value;}
        }
        public Exception OperationException
        {
            get { return m_operationException;}
            set { m_operationException = value;}
        }
        public string StatusDescription
        {
            get { return status; }
            set { status = value; }
        }
    
    }
}
