using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using EventData;

namespace SingleInstance
{
    /// <summary>
    /// A wrapper class to handle single instance detection and inter-process communication.
    /// </summary>
    internal sealed class SingleInstanceGuard:IDisposable
    {
        #region Fields

        private readonly bool firstCreation;

        //Named pipe interprocess communication
        private Mutex instance;
        private Guid mGuid;
        public event EventHandler<DataEventArgs<string>> MessageReceived;

        #endregion

        #region Constructors

        public SingleInstanceGuard(Guid iCode)
        {
            mGuid = iCode;
            // The mutex and the pipe share the GUID string as their name. The constructor claims
            // ownership, and firstCreation is true only in the process that created the mutex.
            instance = new Mutex(true, @mGuid.ToString(), out firstCreation);
           
        }

        public bool IsFirstInstance()
        {
            return firstCreation;
        }

        public void Dispose()
        {
            // Only the creating instance owns the mutex, and ReleaseMutex throws for a non-owner.
            // It must run on the thread that built this object.
            if (instance != null && firstCreation)
            {
                instance.ReleaseMutex();
                instance.Close();
                instance = null;
            }
        }

        #endregion



        #region PipeServerCommunication
        /// <summary>
        /// Sends the specified message to the first instance of the named pipe and the parameter comes from a different process
        /// </summary>
        /// <param name="message"></param>
        public void SendMessage(string message)
        {
            try {
                NamedPipeClientStream pipeStream = new NamedPipeClientStream(mGuid.ToString());
                using (var writer = new StreamWriter(pipeStream))
                {

                    // Waits at most 200 ms for a listener. The timeout and any other failure are
                    // swallowed, so the caller never learns whether delivery happened.
                    pipeStream.Connect(200); //time to wait for the inner communication before go through to open a new CLuster.exe
                    writer.WriteLine(message);
                }
            }
            catch (Exception ) { 
                
            }
        }

        /// <summary>
        /// Runs a pipe server to recieve parameters on the current process after disconnected
        /// </summary>
        public void StartListening()
        {
            // The task is never awaited, so exceptions from the listener are not observed here.
            Task.Factory.StartNew(PipeServerListener);
        }

        public void OnMessageReceived(object args)
        {
            //If something is subscribed
            if (MessageReceived != null)
            {
                if (args == null) args = string.Empty;
                
                // Handlers run on the listener's thread-pool thread, not the caller's.
                MessageReceived(this, new DataEventArgs<string>() { Data = args.ToString() });
            }
        }
        /// <summary>
        /// Pipe server runner
        /// </summary>
        private void PipeServerListener()
        {
            PipeSecurity ps = new PipeSecurity();
            PipeAccessRule par = new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.ReadWrite, AccessControlType.Allow);


            ps.AddAccessRule(par);
            // Only one server with this name may exist. The ACL admits only the current user's
            // account.
            NamedPipeServerStream pipeStream =

                 new NamedPipeServerStream(mGuid.ToString(), PipeDirection.InOut,1,
                   PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, ps);

            using (var reader = new StreamReader(pipeStream)) {

                while (true)
                {
                    //Wait new client connection to recieve a param to start another cluster
                    //In another process some cluster starter send a command with the client ID
                    pipeStream.WaitForConnection();

                    //Recieve the string from the other process
                    string lReadText = string.Empty;
                     // Reads until the client disconnects. Lines are joined with no separator, so
                     // "a" and "b" arrive as "ab".
                     while (pipeStream.IsConnected)
                     {
                         lReadText += reader.ReadLine();
                     }

                    //Used to start new server cluster
                    OnMessageReceived(lReadText);

                    //Reset pipe for new connections
                    pipeStream.Disconnect();
                }
            }
        }
        #endregion
    }
}
