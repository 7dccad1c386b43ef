/*
 * xUnit tests of Camera, CamSettings, LensParameters and FolderSettings. Two tests run the tether
 * server through Tether, send it requests over the socket, and check the JSON arrays it sends
 * back. The other tests drive the classes directly with settings blocks built by Tether.Block.
 * Messages are read with Tether's Id, Type and Data helpers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Alrinor.S2.TS.BusinessLogic;
using Newtonsoft.Json.Linq;
using WPD;
using WpdApi;
using Xunit;
using static IxteLor.Tests.Tether;

namespace IxteLor.Tests
{
    public class CameraTests
    {
        [Fact]
        public void DoCaptureAnswersOkThenReportsThePictureDownloaded()
        {
            using (Tether tether = new Tether())
            {
                // A nonzero byte at 0x0F makes CameraAccess.Release add a JPG sidecar.
                tether.Attach(S2, Block(0x0F, 1));
                tether.Start();
                // The reply is read and dropped so that the next Request reads its own answer.
                tether.Request(1, "connectDevice", "{\"device_id\": \"" + S2 + "\"}");

                // The test expects the request's own reply first, then the three download messages
                // in the order Camera raises them.
                JArray ok = tether.Request(2, "doCapture");
                JArray added = tether.Next();
                JArray thumbnail = tether.Next();
                JArray complete = tether.Next();

                Assert.Equal(new[] { "ok", "objectWasAdded", "thumbnailWasDownloaded", "fileDownloadComplete" },
                    new[] { Type(ok), Type(added), Type(thumbnail), Type(complete) });
                string filePath = (string)Data(complete)["file_path"];
                Assert.Equal(filePath, (string)Data(added)["file_path"]);
                Assert.Equal(Path.GetFileName(filePath), (string)Data(thumbnail)["file_name"]);
                // has_sidecar is expected on the wire as the number 1.
                Assert.Equal(1, (int)Data(added)["has_sidecar"]);
                Assert.Equal((int)Data(added)["capture_id"], (int)Data(complete)["capture_id"]);
                Assert.Equal(1, (int)Data(thumbnail)["image_orientation"]);
                Assert.NotEmpty(File.ReadAllBytes(filePath));
                Assert.NotEmpty(File.ReadAllBytes((string)Data(thumbnail)["thumbnail_path"]));
                // The test expects the sidecar beside the DNG under the same base name with
                // extension .JPG.
                Assert.NotEmpty(File.ReadAllBytes(Path.ChangeExtension(filePath, ".JPG")));
            }
        }

        [Fact]
        public void ChangedCameraBlockGivesOneSettingsMessageWithTheNewValues()
        {
            using (Tether tether = new Tether())
            {
                // The test expects the byte at 0x42 to come back as batteryLevel and the short at
                // 0x45 as isoSpeed.
                tether.Attach(S2, Block(0x42, 90));
                tether.Start();
                tether.Request(1, "connectDevice", "{\"device_id\": \"" + S2 + "\"}");

                byte[] changed = Block(0x42, 35);
                // BitConverter uses machine byte order; on a little-endian machine 800 (0x0320)
                // puts 0x20 at 0x45 and 0x03 at 0x46.
                BitConverter.GetBytes((short)800).CopyTo(changed, 0x45);
                // Rewriting the file keeps its length at 100, so CameraAccess's 250 ms poll takes
                // it as changed settings and raises SettingsChanged.
                tether.Attach(S2, changed);
                JArray settings = tether.Next();
                // Checks that the pushed message did not consume or shift request ids: the
                // unsolicited settings message has id 0, and the reply keeps id 2.
                JArray next = tether.Request(2, "listDevices");

                Assert.Equal("cameraSettingsChanged", Type(settings));
                Assert.Equal(0, Id(settings));
                Assert.Equal(35, (int)Data(settings)["batteryLevel"]);
                Assert.Equal(800, (int)Data(settings)["isoSpeed"]);
                Assert.Equal(2, Id(next));
            }
        }

        [Fact]
        public void EachPictureGetsANewCaptureIdAndTheNextFileName()
        {
            // As on a thread with no message loop: the camera's events are handled where they arrive.
            SynchronizationContext.SetSynchronizationContext(null);
            // Start is not called: Tether only supplies the device folder and WPD_DEVICES here.
            using (Tether tether = new Tether())
            {
                tether.Attach(S2, Block());
                // CameraAccess reads the block at construction, so Attach must come first.
                Camera camera = new Camera(new CameraAccess(S2), true);
                BlockingCollection<Tuple<EventType, Dictionary<string, object>>> events = new BlockingCollection<Tuple<EventType, Dictionary<string, object>>>();
                camera.NotifyHandler += (sender, eventType, data) => events.Add(Tuple.Create(eventType, (Dictionary<string, object>)data));

                // Release returns before the picture is delivered; Take waits for the events.
                Assert.True(camera.ReleaseCam(0));
                List<Tuple<EventType, Dictionary<string, object>>> first = Take(events, 3);
                Assert.True(camera.ReleaseCam(0));
                List<Tuple<EventType, Dictionary<string, object>>> second = Take(events, 3);

                Assert.Equal(new[] { EventType.ObjectWasAdded, EventType.ThumbnailWasDownloaded, EventType.ObjectDownloadComplete },
                    first.ConvertAll(e => e.Item1).ToArray());
                // The test expects a fresh FolderSettings to number from 1 with no prefix.
                Assert.Equal("00001.DNG", first[0].Item2["file_name"]);
                Assert.Equal("00002.DNG", second[0].Item2["file_name"]);
                Assert.NotEqual(first[0].Item2["capture_id"], second[0].Item2["capture_id"]);
                // Block() leaves 0x0F at 0, so no sidecar.
                Assert.False((bool)second[0].Item2["has_sidecar"]);
                tether.Detach(S2);
                // Detach deleted the device file, and Release checks File.Exists first.
                Assert.False(camera.ReleaseCam(0));
            }
        }

        private static List<Tuple<EventType, Dictionary<string, object>>> Take(BlockingCollection<Tuple<EventType, Dictionary<string, object>>> events, int count)
        {
            List<Tuple<EventType, Dictionary<string, object>>> taken = new List<Tuple<EventType, Dictionary<string, object>>>();
            for (int i = 0; i < count; i++)
            {
                Tuple<EventType, Dictionary<string, object>> item;
                // A 10 s timeout turns a missing event into a failed assertion instead of a hang.
                Assert.True(events.TryTake(out item, 10000));
                taken.Add(item);
            }
            return taken;
        }

        [Fact]
        public void UpdateSettingsRaisesAChangeForEachChangedPropertyOnly()
        {
            CamSettings settings = new CamSettings(Block(0x42, 80));
            List<string> changed = new List<string>();
            settings.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // Changes battery 80 to 60 at 0x42 and 0x1A from Block's 2 to 0, and leaves every
            // other byte the same.
            settings.UpdateSettings(Block(0x42, 60, 0x1A, 0));

            Assert.Contains("BatteryBodyStatus", changed);
            Assert.Contains("StorageType", changed);
            Assert.Contains("IsCamAvailable", changed);
            Assert.DoesNotContain("ExposureMode", changed);
            Assert.DoesNotContain("WhiteBalance", changed);
            Assert.Equal(60, settings.BatteryBodyStatus);
        }

        [Fact]
        public void SettingChangesAreSentAndRawChangesKeepApertureAndShutter()
        {
            // The test expects byte 0x01 as DriveMode 2 and byte 0x47 = 4 as BulbSelftimerMode on.
            // It expects the shorts at 0x48 and 0x4A as Aperture and ShutterTime.
            byte[] block = Block(0x01, 2, 0x47, 4);
            BitConverter.GetBytes((short)1280).CopyTo(block, 0x48);
            BitConverter.GetBytes((short)1792).CopyTo(block, 0x4A);
            int sent = 0;
            // The callback counts sends: one property change is expected to send exactly once.
            CamSettings settings = new CamSettings(block, () => sent++);

            settings.FlashCompensation = 3;
            Assert.Equal(1, sent);
            Assert.Equal(2, settings.DriveMode);
            Assert.True(settings.BulbSelftimerMode);
            // The raw block has zeros at 0x48 and 0x4A, yet the test expects Aperture and
            // ShutterTime to keep 1280 and 1792.
            settings.ChangeRawSettings(Block());

            Assert.Equal(1280, settings.Aperture);
            Assert.Equal(1792, settings.ShutterTime);
            // Has no assertion: it passes as long as ChangeRawSettings on default blocks does not
            // throw.
            new CamSettings(Block()).ChangeRawSettings(Block());
        }

        [Fact]
        public void LensUpdateWithAnUnknownApertureCodeGoesOn()
        {
            byte[] known = new byte[100];
            BitConverter.GetBytes((short)1280).CopyTo(known, 70);
            byte[] unknown = new byte[100];
            BitConverter.GetBytes((short)1).CopyTo(unknown, 70);
            unknown[72] = 9;
            LensParameters lens = new LensParameters(known);

            lens.UpdateSettings(unknown);

            // Aperture code 1 at offset 70 is expected to give 0, while the update still goes on
            // to read steps 9 from offset 72.
            Assert.Equal(0, lens.CloseApertureValue);
            Assert.Equal(9, lens.ApertureSteps);
        }

        [Fact]
        public void FolderSettingsPadsThePictureNumberToFiveDigits()
        {
            FolderSettings folder = new FolderSettings();
            folder.PictureNewFileName = "IMG";

            folder.PictureNumber = 42;
            string padded = folder.PictureExampleFileName;
            // 123456 has six digits and is expected in full, with no truncation to five.
            folder.PictureNumber = 123456;

            Assert.Equal("IMG00042", padded);
            Assert.Equal("IMG123456", folder.PictureExampleFileName);
        }
    }
}
