/*
 * Tests a socket server for simulated Alrinor cameras, using the Tether helper. A test attaches
 * devices with data blocks and starts the server, or calls Start straight away. It then sends JSON
 * messages and reads each reply as a JArray, checking it through the static Type, Id and Data
 * helpers. Most tests depend on the order of replies: an assertion that the next reply carries a
 * given id also shows that no other message came before it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using static IxteLor.Tests.Tether;

namespace IxteLor.Tests
{
    public class TetherServerTests
    {
        [Fact]
        public void ConnectedClientGetsHeartbeatEveryTwoSeconds()
        {
            using (Tether tether = new Tether().Start())
            {
                JArray first = tether.Next(heartbeats: true);
                // The stopwatch starts only after the first heartbeat arrives, so it times the gap
                // between two heartbeats and not the time since connecting; 1500–2500 ms allows
                // 500 ms either way of two seconds.
                Stopwatch interval = Stopwatch.StartNew();
                JArray second = tether.Next(heartbeats: true);

                Assert.Equal("heartbeat", Type(first));
                Assert.Equal("heartbeat", Type(second));
                Assert.Equal(0, Id(second));
                Assert.Equal(JTokenType.Null, Data(second).Type);
                Assert.InRange(interval.ElapsedMilliseconds, 1500, 2500);
            }
        }

        [Fact]
        public void DeviceChangeAnnouncesAddedAndRemovedAlrinorCamerasOnce()
        {
            using (Tether tether = new Tether())
            {
                // S2 is attached before Start, while M240 and Other are attached after it and S2
                // is then detached, so only the device change calls can report them.
                tether.Attach(S2, Block());
                tether.Start();
                tether.Attach(M240, Block());
                tether.Attach(Other, Block());
                tether.Detach(S2);

                tether.DeviceChange();
                // The second DeviceChange follows no new change; the test expects one announcement
                // per camera and the listDevices reply with id 5 right after them, so any repeated
                // announcement would make these assertions fail.
                tether.DeviceChange();
                JArray added = tether.Next();
                JArray removed = tether.Next();
                JArray list = tether.Request(5, "listDevices");

                Assert.Equal(new object[] { "deviceAdded", 0, M240, "ALRINOR M (Typ 240)" },
                    new object[] { Type(added), Id(added), (string)Data(added)["device_id"], (string)Data(added)["name"] });
                Assert.Equal(new object[] { "deviceRemoved", 0, S2, "Alrinor S2" },
                    new object[] { Type(removed), Id(removed), (string)Data(removed)["device_id"], (string)Data(removed)["name"] });
                Assert.Equal(5, Id(list));
            }
        }

        [Fact]
        public void NextClientIsAnsweredAfterTheFirstHasLeft()
        {
            using (Tether tether = new Tether().Start())
            {
                JArray first = tether.Request(1, "listDevices");
                // The second request goes over the connection opened by Connect and must still get
                // its own reply with id 2.
                tether.Connect();
                JArray second = tether.Request(2, "listDevices");

                Assert.Equal(new object[] { 1, "ok" }, new object[] { Id(first), Type(first) });
                Assert.Equal(new object[] { 2, "ok" }, new object[] { Id(second), Type(second) });
            }
        }

        [Fact]
        public void ListDevicesNumbersTheAlrinorCamerasWithTheirNames()
        {
            using (Tether tether = new Tether())
            {
                tether.Attach(S2, Block());
                tether.Attach(S006, Block());
                tether.Attach(Other, Block());
                tether.Start();

                JArray reply = tether.Request(7, "listDevices");

                Assert.Equal(7, Id(reply));
                Assert.Equal("ok", Type(reply));
                JObject devices = (JObject)Data(reply);
                // Other is attached too, but only two entries are numbered, so only the two
                // Alrinor cameras are listed; the pairs are sorted so the check does not depend on
                // which camera is 0 and which is 1.
                Assert.Equal(new[] { "0", "1" }, devices.Properties().Select(p => p.Name));
                Assert.Equal(new[] { S2 + "=Alrinor S2", S006 + "=ALRINOR S (Typ 006)" },
                    devices.Properties().Select(p => p.Value["device_id"] + "=" + p.Value["name"]).OrderBy(s => s));
            }
        }

        [Fact]
        public void ConnectDeviceAnswersOkOrTheReasonItFailed()
        {
            using (Tether tether = new Tether())
            {
                tether.Attach(S2, Block());
                // M240 gets a changed block, and connecting to it is expected to fail with
                // usbSpeedTooLow instead of succeeding.
                tether.Attach(M240, Block(0x0b, 1));
                tether.Start();

                JArray unknown = tether.Request(1, "connectDevice", "{\"device_id\": \"" + S006 + "\"}");
                JArray slow = tether.Request(2, "connectDevice", "{\"device_id\": \"" + M240 + "\"}");
                // Messages 3 and 4 carry messageData without a device_id string; the test expects
                // the reply read next to be the one for id 5, so neither of them may be answered.
                tether.Send("{\"messageId\": 3, \"messageType\": \"connectDevice\", \"messageData\": {\"name\": \"x\"}}");
                tether.Send("{\"messageId\": 4, \"messageType\": \"connectDevice\", \"messageData\": \"" + S2 + "\"}");
                JArray connected = tether.Request(5, "connectDevice", "{\"device_id\": \"" + S2 + "\"}");

                Assert.Equal("error", Type(unknown));
                Assert.Equal((int)AlrinorTetherError.cameraIdNotFound, (int)Data(unknown)["error_code"]);
                Assert.Equal("error", Type(slow));
                Assert.Equal((int)AlrinorTetherError.usbSpeedTooLow, (int)Data(slow)["error_code"]);
                // Two different causes must not come back with the same error code.
                Assert.NotEqual((int)Data(unknown)["error_code"], (int)Data(slow)["error_code"]);
                Assert.Equal(5, Id(connected));
                Assert.Equal("ok", Type(connected));
                Assert.Equal(JTokenType.Null, Data(connected).Type);
            }
        }

        [Fact]
        public void DisconnectDeviceLetsTheCameraGoWithoutReply()
        {
            using (Tether tether = new Tether())
            {
                tether.Attach(S2, Block());
                tether.Start();
                tether.Request(1, "connectDevice", "{\"device_id\": \"" + S2 + "\"}");

                // disconnectDevice is sent without reading a reply; the capture that follows then
                // fails with -1, the same code getCameraSettings gets before any connect.
                tether.Send("{\"messageId\": 2, \"messageType\": \"disconnectDevice\"}");
                JArray capture = tether.Request(3, "doCapture");

                Assert.Equal(3, Id(capture));
                Assert.Equal("error", Type(capture));
                Assert.Equal(-1, (int)Data(capture)["error_code"]);
            }
        }

        [Fact]
        public void GetCameraSettingsReadsTheConnectedCamerasBlock()
        {
            using (Tether tether = new Tether())
            {
                byte[] block = Block(0x42, 77, 0x47, 2, 0x0F, 1, 0x12, 3, 0x05, 3, 0x06, 10);
                // Each short takes two bytes: 0x45–0x46, 0x48–0x49 and 0x4A–0x4B. They sit next to
                // the single byte at 0x47 and do not overlap each other or it, and they are read
                // back below as isoSpeed 400, aperture 1280 and shutter 1792.
                BitConverter.GetBytes((short)400).CopyTo(block, 0x45);
                BitConverter.GetBytes((short)1280).CopyTo(block, 0x48);
                BitConverter.GetBytes((short)1792).CopyTo(block, 0x4A);
                tether.Attach(S2, block);
                tether.Start();
                // Asked before connectDevice, so no camera is connected yet and the reply is error
                // -1.
                JArray noCamera = tether.Request(3, "getCameraSettings");
                tether.Request(1, "connectDevice", "{\"device_id\": \"" + S2 + "\"}");

                JArray reply = tether.Request(2, "getCameraSettings");

                Assert.Equal(new object[] { 3, "error", -1 }, new object[] { Id(noCamera), Type(noCamera), (int)Data(noCamera)["error_code"] });
                JToken settings = Data(reply);
                Assert.Equal("ok", Type(reply));
                // The reply must hold exactly fourteen settings, although only nine of them are
                // checked by value.
                Assert.Equal(14, ((JObject)settings).Count);
                Assert.Equal(77, (int)settings["batteryLevel"]);
                Assert.Equal(2, (int)settings["exposureMode"]);
                Assert.Equal(1280, (int)settings["aperture"]);
                Assert.Equal(400, (int)settings["isoSpeed"]);
                Assert.Equal(3, (int)settings["bracketingImageNumbers"]);
                Assert.Equal(10, (int)settings["bracketingDeltaEV"]);
                Assert.Equal(3, (int)settings["whiteBalance"]);
                Assert.Equal(1, (int)settings["fileFormat"]);
                Assert.Equal(1792, (int)settings["shutter"]);
            }
        }

        [Theory]
        [InlineData("shutdown")]
        [InlineData("doTheShutdown")]
        public void ShutdownEndsTheProgram(string messageType)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxteLor.exe");
            using (Tether tether = new Tether())
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
            {
                TcpClient client = null;
                // Retries up to 100 times with 200 ms sleeps, about 20 seconds, while the program
                // starts listening; if no attempt succeeds, client stays null and the Write below
                // throws.
                for (int i = 0; client == null && i < 100; i++)
                {
                    try { client = new TcpClient("127.0.0.1", 60000); }
                    catch (SocketException) { Thread.Sleep(200); }
                }
                byte[] request = System.Text.Encoding.UTF8.GetBytes("{\"messageId\": 1, \"messageType\": \"" + messageType + "\"}");
                client.GetStream().Write(request, 0, request.Length);
                // Waits ten seconds and kills a process that is still running, so it does not
                // outlive the test, before asserting.
                bool exited = process.WaitForExit(10000);
                if (!exited)
                    process.Kill();

                Assert.True(exited);
                Assert.Equal(0, process.ExitCode);
                client.Close();
            }
        }

        [Fact]
        public void UnansweredTypesAndMalformedInputAreDroppedAndServingGoesOn()
        {
            using (Tether tether = new Tether().Start())
            {
                // One write mixes types that get no reply, an unknown type, text that is not JSON,
                // an object without a type, one without an id, an array, an unquoted value and an
                // object with no closing brace.
                tether.Send("{\"messageId\": 1, \"messageType\": \"getDeviceInfo\"}{\"messageId\": 2, \"messageType\": \"downloadThumbnail\"}"
                    + "{\"messageId\": 3, \"messageType\": \"getCaptureInfo\"}{\"messageId\": 4, \"messageType\": \"startDownload\"}"
                    + "{\"messageId\": 5, \"messageType\": \"noSuchType\"}not json{\"messageId\": 6}{\"messageType\": \"listDevices\"}"
                    + "[7, \"listDevices\"]{\"messageId\": 8, \"messageType\": listDevices}{\"messageId\": 9, \"messageType\": \"listDevices\"");

                // The next reply must be the one for id 10 and ok, so nothing before it was
                // answered and the server kept serving.
                JArray reply = tether.Request(10, "listDevices");

                Assert.Equal(10, Id(reply));
                Assert.Equal("ok", Type(reply));
            }
        }

        [Fact]
        public void MessageSpreadOverSeveralWritesIsReadWhole()
        {
            using (Tether tether = new Tether().Start())
            {
                // Message 3 is cut in the middle of its type string, and the rest follows 300 ms
                // later as a separate write.
                tether.Send("{\"messageId\": 3, \"messageType\": \"list");
                Thread.Sleep(300);
                // This write finishes message 3, which has a closing brace inside a string value,
                // and then carries all of message 4; both must be read whole and answered in
                // order.
                tether.Send("Devices\", \"messageData\": {\"note\": \"a } in a string\"}}{\"messageId\": 4, \"messageType\": \"listDevices\"}");

                Assert.Equal(3, Id(tether.Next()));
                Assert.Equal(4, Id(tether.Next()));
            }
        }
    }
}
