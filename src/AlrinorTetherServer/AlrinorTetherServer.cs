using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IxteLor;

namespace AlrinorTetherServer
{
    /// <summary>
    /// A return of 0 makes the server stop polling, close the socket and end the whole process; any
    /// other value keeps the server running.
    /// </summary>
    public delegate int HandleTetherMessageDelegate(int messageId, string messageType, AgCLRTE messageData);

    /// <summary>
    /// Serves one client over a loopback socket. A Windows Forms timer polls it, so reads and
    /// MessageHandler run on the thread that owns the form's message loop.
    /// </summary>
    public class CAlrinorTetherServer
    {
        private const int SOCK_CONNECTION_BACKLOG = 5;
        protected int CurrentMessageId = 1;
        protected AgCLRSocketServer SocketServer;
        protected Boolean IsSocketInvalid;
        protected Boolean ServeMultipleClients;
        protected int MessageCheckFrequency;
        protected HandleTetherMessageDelegate MessageHandler;
        protected Timer MessageTimer;
        protected readonly object SendLock = new object();


        /// <summary>
        /// If the socket cannot be created, the error is shown and aForm is closed. The timer is
        /// then never created, so no polling takes place.
        /// </summary>
        public CAlrinorTetherServer(HandleTetherMessageDelegate aMessageHandler, Form aForm)
        {
            MessageHandler = aMessageHandler;

            try
            {
                // Binds to loopback only, so only processes on this machine can connect, and the
                // client must use port 60000.
                SocketServer = new AgCLRSocketServer("127.0.0.1", 60000, SOCK_CONNECTION_BACKLOG, 1);

                ServeMultipleClients = false;
                IsSocketInvalid = false;
                // Poll period in milliseconds; it is also used as the timer interval.
                MessageCheckFrequency = 100;

                MessageTimer = new Timer();
                MessageTimer.Enabled = false;
                MessageTimer.Tick += new EventHandler(MessageTimerEvent);
                MessageTimer.Interval = MessageCheckFrequency;
                MessageTimer.Enabled = true;
                MessageTimer.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("caught manually: " + e.Message);
                MessageBox.Show(e.Message, "Tether Connector Loader:");
                if (aForm != null) aForm.Close();
            }
        }

        private void HandleMessage(int messageId, string messageType, AgCLRTE messageData)
        {
            // A result of 0 never returns here, because Environment.Exit ends the process.
            int retValue = MessageHandler(messageId, messageType, messageData);
            // error checking etc should be done from inside HandleMessage
            if (retValue == 0)
            {
                // shut down the timer and the socket
                MessageTimer.Enabled = false;
                // The timer is stopped before the socket closes so that no further tick polls the
                // closed socket.
                MessageTimer.Stop();
                SocketServer.Close();
                Environment.Exit(0);
            }
        }

        public int GetCurrentMessageId()
        {
            return CurrentMessageId;
        }

        /// <summary>
        /// Wraps from int.MaxValue to 1, so ids stay positive; for example, 2147483647 is followed
        /// by 1. Unsolicited events use id 0, so they never collide with these ids.
        /// </summary>
        public int GetNextMessageId()
        {
            if (CurrentMessageId == int.MaxValue)
                CurrentMessageId = 1;
            else
                CurrentMessageId++;
            return CurrentMessageId;
        }

        /// <summary>
        /// Also called from System.Timers pool threads (heartbeat, settings), so the check and the
        /// write are made under SendLock, one message at a time. With no client, or once a write
        /// or read has failed for the current client, the message is dropped silently until the
        /// next client is accepted.
        /// </summary>
        public void SendMessageToClient(int messageId, String messageType, AgCLRTE messageData)
        {
            AgCLRTE elem1 = new AgCLRTE("messageId");
            elem1.setValueForKey("messageId", new AgCLRTE((double)messageId));

            AgCLRTE elem2 = new AgCLRTE("messageType");
            elem2.setValueForKey("messageType", new AgCLRTE(messageType));

            AgCLRTE elem3 = new AgCLRTE("messageData");
            elem3.setValueForKey("messageData", messageData);

            // message structure is:
            // messageId(double), 
            // messageType(ustring),
            // messageData(any)
            AgCLRTE messageDataTable = new AgCLRTE();
            // The array order is fixed as id, type, data.
            messageDataTable.setAsArray(new AgCLRTEEnumerable(elem1, elem2, elem3));

            lock (SendLock)
            {
                // make sure that a connected client exists and that the communications socket is valid
                if (SocketServer.hasClients() && (IsSocketInvalid == false))
                {
                    // send the JSON message to the connected client
                    String jsonData = messageDataTable.toJSON();
                    Byte[] bytes = Encoding.UTF8.GetBytes(jsonData);
                    // writeData returns an int, which is read as a AlrinorTetherError code.
                    IxteLor.AlrinorTetherError resp = (IxteLor.AlrinorTetherError) SocketServer.writeData(bytes, bytes.Length);
                    if (resp != IxteLor.AlrinorTetherError.SUCCESS)
                    {
                        // not handling errors yet...
                        IsSocketInvalid = true;
                    }
                }
            }
        }

        /// <summary>
        /// On each tick with a client, pending connection work is handled first, then at most one
        /// incoming message is read.
        /// </summary>
        private void MessageTimerEvent(object source, EventArgs e)
        {
            try
            {
                if (SocketServer.hasClients())
                {
                    // handle connection for the next client...
                    SocketServer.handleConnection(10);

                    // check to see whether another client was already attempting to connect
                    if (ServeMultipleClients && SocketServer.hasPendingConnectionSocket())
                    {
                        // pause this client's communications
                        SendMessageToClient(GetNextMessageId(), "configure", new AgCLRTE("{ \"suspend\": true }"));

                        // close connection to current client
                        SocketServer.closeConnection();

                        // reopen the socket
                        SocketServer.listenWithBacklog(SOCK_CONNECTION_BACKLOG);

                        // wait for next connection
                        SocketServer.waitForConnection(5000);  // wait 5 seconds
                    }
                    else
                    {
                        // handle messages from the client
                        String jsonData = null;
                        // A result above 0 means a message was read, 0 means nothing was
                        // available, and below 0 marks the socket invalid, which stops sends until
                        // the next client is accepted.
                        int result = SocketServer.readJSONData(out jsonData);
                        if (result > 0)
                        {
                            // parse JSON data into AgCLRTE message data structure
                            AgCLRTEContext context = new AgCLRTEContext(0);
                            AgCLRTE messageData = context.elementFromJSON(jsonData);
                            // Input that is not a table, or that lacks messageId or messageType,
                            // is dropped without any reply.
                            if (messageData != null)
                            {
                                // extract message parameters
                                AgCLRElementType elementType = messageData.getElementType();
                                if (elementType == AgCLRElementType.TABLE)
                                { // should be a dictionary type
                                    AgCLRTE elem = messageData.elementForKey("messageId");
                                    if (elem != null)
                                    {
                                        // JSON numbers arrive as doubles, and the cast truncates:
                                        // 3.0 becomes 3.
                                        int messageId = (int)elem.getAsDouble();
                                        elem = messageData.elementForKey("messageType");
                                        if (elem != null)
                                        {
                                            String messageType = messageData.elementForKey("messageType").getAsString();
                                            // This is null when the key is absent, so handlers
                                            // must allow for missing data.
                                            AgCLRTE messageDataTE = messageData.elementForKey("messageData");
                                            // send data to the main thread for handling
                                            HandleMessage(messageId, messageType, messageDataTE);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (result < 0)
                            {
                                IsSocketInvalid = true;
                            }
                        }
                    }
                }
                else
                {
                    // wait for next connection
                    SocketServer.waitForIndefiniteConnection();
                    IsSocketInvalid = false;
                }
            }
            catch (Exception ex)
            {
                // Every exception is swallowed here, so one bad message or socket error does not
                // stop the polling timer.
                Console.Error.WriteLine("caught manually: " + ex.Message);
            }
        }
    }
}
