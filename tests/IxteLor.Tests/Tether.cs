using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using IxteLor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxteLor.Tests
{
    /// <summary>
    /// A folder of stand-in cameras, and MainWindow on the tests' UI thread with a client
    /// connected to it on 127.0.0.1:60000. Dispose closes the port again.
    /// </summary>
    public sealed class Tether : IDisposable
    {
        /// <summary>
        /// PnP ids are used as file names in the device folder.
        /// </summary>
        public const string S2 = "usb#vid_1a98&pid_2009#1";
        public const string S006 = "usb#vid_1a98&pid_2011#2";
        public const string M240 = "usb#vid_1a98&pid_2021#3";
        public const string Other = "usb#vid_04a9&pid_3218#4";

        /// <summary>
        /// A new Guid per instance keeps each test's devices apart.
        /// </summary>
        public readonly string Devices = Path.Combine(Path.GetTempPath(), "wpd-" + Guid.NewGuid().ToString("N"));
        public MainWindow Window;
        private TcpClient client;
        private JsonTextReader reader;

        public Tether()
        {
            Directory.CreateDirectory(Devices);
            // Process-wide: CameraAccess reads it at construction, and GetPnpDeviceIds reads it on
            // each call.
            Environment.SetEnvironmentVariable("WPD_DEVICES", Devices);
        }

        /// <summary>
        /// A settings block with an SD card in, changed at the given offsets: offset, value, ...
        /// </summary>
        public static byte[] Block(params int[] offsetsAndValues)
        {
            byte[] block = new byte[100];
            // Set before the pairs are applied, so a pair can override it, as Block(0x1A, 0) does.
            // Block(0x42, 35) gives 35 at 0x42 and 2 at 0x1A; values are cast to byte, so 256
            // becomes 0.
            block[0x1A] = 2;
            for (int i = 0; i < offsetsAndValues.Length; i += 2)
                block[offsetsAndValues[i]] = (byte)offsetsAndValues[i + 1];
            return block;
        }

        public void Attach(string pnpId, byte[] block)
        {
            // Overwriting an open camera's file is how a settings change is reported; its length
            // must stay 100.
            File.WriteAllBytes(Path.Combine(Devices, pnpId), block);
        }

        public void Detach(string pnpId)
        {
            // After this, Release on that camera returns false.
            File.Delete(Path.Combine(Devices, pnpId));
        }

        /// <summary>
        /// Under Mono every window's synchronization context posts to the thread that made the
        /// first one, so all windows of the tests live on this one thread.
        /// </summary>
        private static readonly Control uiThread = StartUiThread();

        /// <summary>
        /// The Control's handle is made on the new thread so that Invoke marshals to it. ready
        /// blocks the caller until the handle exists, and Application.Run keeps the message loop
        /// going. As a background thread it does not keep the process alive.
        /// </summary>
        private static Control StartUiThread()
        {
            Control marshal = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return marshal;
        }

        public Tether Start()
        {
            // Invoke is synchronous, so Window exists and has a UI synchronization context before
            // Connect runs.
            uiThread.Invoke((MethodInvoker)(() =>
            {
                Window = new MainWindow();
                Window.Show();
            }));
            Connect();
            return this;
        }

        /// <summary>
        /// Connects a new client, closing the one before it.
        /// </summary>
        public void Connect()
        {
            if (client != null)
                client.Close();
            // ReceiveTimeout bounds each blocking read to 6 s.
            client = new TcpClient("127.0.0.1", 60000);
            client.ReceiveTimeout = 6000;
            // Polls up to 100 × 50 ms = 5 s for the server to accept the client; if it never does,
            // the loop ends silently.
            for (int i = 0; i < 100 && !SocketServer().hasClients(); i++)
                Thread.Sleep(50);
            reader = new JsonTextReader(new StreamReader(client.GetStream(), Encoding.UTF8));
            // Lets one reader take successive top-level arrays from the same stream.
            reader.SupportMultipleContent = true;
        }

        public void Send(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            client.GetStream().Write(bytes, 0, bytes.Length);
        }

        public JArray Request(int messageId, string messageType, string messageDataJson = "null")
        {
            // messageDataJson is inserted as raw JSON; the default "null" sends a null
            // messageData.
            Send("{\"messageId\": " + messageId + ", \"messageType\": \"" + messageType + "\", \"messageData\": " + messageDataJson + "}");
            return Next();
        }

        /// <summary>
        /// The next message from the server, heartbeats passed over unless asked for.
        /// </summary>
        public JArray Next(bool heartbeats = false)
        {
            // The deadline is checked only between messages; one blocking read is bounded by
            // ReceiveTimeout instead.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (true)
            {
                Assert.True(DateTime.Now < deadline, "no message in time");
                // Moves to the array's start token so that ReadFrom reads the whole array.
                reader.Read();
                JArray message = (JArray)JToken.ReadFrom(reader);
                if (heartbeats || Type(message) != "heartbeat")
                    return message;
            }
        }

        public static int Id(JArray message)
        {
            // Element 0 holds the id, 1 the type and 2 the data, each in its own object.
            return (int)message[0]["messageId"];
        }

        public static string Type(JArray message)
        {
            return (string)message[1]["messageType"];
        }

        public static JToken Data(JArray message)
        {
            return message[2]["messageData"];
        }

        /// <summary>
        /// Delivers WM_DEVICECHANGE to MainWindow.WndProc on its own thread, as Windows would.
        /// </summary>
        public void DeviceChange()
        {
            MethodInfo wndProc = typeof(MainWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            Window.Invoke((MethodInvoker)(() =>
                wndProc.Invoke(Window, new object[] { Message.Create(Window.Handle, 0x0219, IntPtr.Zero, IntPtr.Zero) })));
        }

        private AgCLRSocketServer SocketServer()
        {
            // Reads a private field by name, so renaming the field breaks every test that uses it.
            return (AgCLRSocketServer)typeof(AlrinorTetherServer.CAlrinorTetherServer)
                .GetField("SocketServer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window.TetherServer);
        }

        public void Dispose()
        {
            if (Window != null)
            {
                // The timer, the socket server and the window are all stopped on the UI thread
                // that owns them, before the client side is closed.
                uiThread.Invoke((MethodInvoker)(() =>
                {
                    ((System.Windows.Forms.Timer)typeof(AlrinorTetherServer.CAlrinorTetherServer)
                        .GetField("MessageTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window.TetherServer)).Stop();
                    SocketServer().Close();
                    Window.Close();
                }));
                client.Close();
            }
            // Clears the variable and deletes the folder with any device files still in it.
            Environment.SetEnvironmentVariable("WPD_DEVICES", null);
            Directory.Delete(Devices, true);
        }
    }
}
