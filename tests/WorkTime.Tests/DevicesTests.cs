using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace WorkTime.Tests
{
	public class DevicesTests : DeviceTest
	{
		// Settings (key, value pairs) set before the main screen's first start is done, then Ann Lee (code 1) and Bob (code 0A1B2C) on it.
		void Start(params object[] prefs)
		{
			Boot();
			// prefs must alternate key and value; an odd count throws on prefs[i + 1].
			for (int i = 0; i < prefs.Length; i += 2)
				SetPref((string)prefs[i], prefs[i + 1]);
			Sql("INSERT INTO Users (UserName, Value1, Value2) VALUES ('Ann Lee', '1', ''), ('Bob', '0A1B2C', '')");
			Resume();
		}

		// A 640x480 camera frame, red with a blue top-left quarter.
		string Frame()
		{
			string file = Path.Combine(Folder, "frame.jpg");
			using (var b = new Bitmap(640, 480))
			{
				using (var g = Graphics.FromImage(b))
				{
					g.Clear(Color.Red);
					// The blue part is the 320x240 top-left quarter.
					g.FillRectangle(Brushes.Blue, 0, 0, 320, 240);
				}
				b.Save(file, ImageFormat.Jpeg);
			}
			return file;
		}

		// The stored photo's size and whether the point (x, y) of it is blue.
		(int, int, bool) Photo(string column, int x, int y)
		{
			byte[] jpeg = (byte[])Query("SELECT " + column + " FROM TimeSheet").Single()[0];
			using (var b = new Bitmap(new MemoryStream(jpeg)))
				return (b.Width, b.Height, b.GetPixel(x, y).B > 200 && b.GetPixel(x, y).R < 80);
		}

		string S(int id) => App.MainActivity.GetString(id);

		[Fact]
		public void AScanWithAFrameRegistersInWithThePhotoShownAndALaterScanOut()
		{
			Start("CameraEnable", true, "GetPhoto", true);
			Run("frame " + Frame(), "scan 1", "wait 1000");
			// The 640x480 frame comes back 240x320, turned a quarter and halved. The point (20,
			// 300) lies where the blue corner ends up.
			Assert.Equal((240, 320, true), Photo("PhotoStart", 20, 300));
			Assert.Contains("0: image | ", Run("screen"));
			Run("wait 5000", "scan 1", "wait 1000");
			Assert.NotEqual(DBNull.Value, Query("SELECT WorkEnd FROM TimeSheet").Single()[0]);
			Assert.Equal((240, 320, true), Photo("PhotoEnd", 20, 300));
		}

		[Fact]
		public void InTakesTheFrameScaledByPhotoSizeAndTurnedForTheSwitchedCamera()
		{
			Start("GetPhoto", true, "CameraSwitching", true, "PhotoSize", "3", "DegreeOfRotationBack", "90");
			Run("tap imageChangeCam", "wait 1100");
			Assert.True(App.UseBackCamera);
			// PhotoSize "3" gives 1280x720; 0.5625 = 720 / 1280.
			Assert.Equal((1280, 720, 0.5625), (App.CamWidth, App.CamHeight, App.CamScale));
			Run("frame " + Frame(), "item listViewWorkers 0", "tap buttonIN", "wait 1000");
			// The size is kept, and blue at (620, 460), the bottom-right corner, shows a half
			// turn.
			Assert.Equal((640, 480, true), Photo("PhotoStart", 620, 460));
		}

		[Fact]
		public void WithoutAFrameIn5SecondsInRegistersWithoutAPhotoOrIsRefusedUntilAFrameComes()
		{
			Start("GetPhoto", true);
			// Waiting 5300 ms covers the 5 s wait for a frame plus 300 ms.
			Assert.Contains("toast: " + S(Resource.String.Messages_20), Run("item listViewWorkers 0", "tap buttonIN", "wait 5300"));
			Assert.Equal(DBNull.Value, Query("SELECT PhotoStart FROM TimeSheet").Single()[0]);
			SetPref("DenyRegisterWithoutPhoto", true);
			Resume();
			Assert.Contains("toast: " + S(Resource.String.Messages_21), Run("item listViewWorkers 1", "tap buttonIN", "wait 5300"));
			// The refused registration adds no row; the only row is Ann's from before.
			Assert.Single(Query("SELECT * FROM TimeSheet"));
			Run("frame " + Frame(), "item listViewWorkers 1", "tap buttonIN", "wait 1000");
			Assert.Equal("Bob", Query("SELECT UserName FROM TimeSheet WHERE PhotoStart IS NOT NULL").Single()[0]);
		}

		[Fact]
		public void TheGpsPositionIsStoredAndWithoutOneTheRegistrationIsRefused()
		{
			Start("GPSEnable", true, "DenyRegisterWithoutGPS", true, "SoundEnable", true);
			string refused = Run("item listViewWorkers 0", "tap buttonIN");
			Assert.Contains("toast: " + S(Resource.String.Messages_17), refused);
			Assert.Contains("speaker: error.mp3", refused);
			Assert.Empty(Query("SELECT * FROM TimeSheet"));
			// The 300 ms wait lets the position arrive before the taps. Ann is still selected, so
			// both the IN and the OUT are hers.
			Run("gps 1.5 -2.25", "wait 300", "tap buttonIN", "tap buttonOUT");
			// Value2 and Value3 hold the IN and OUT positions as "latitude,longitude".
			Assert.Equal(new object[] { "1.5,-2.25", "1.5,-2.25" }, Query("SELECT Value2, Value3 FROM TimeSheet").Single());
		}

		[Fact]
		public void AnNfcCardWithAnEmployeesCodeRegistersWithoutTheScreenStartingOverAndNotInTheBackground()
		{
			Start("NFCEnable", true);
			// The tag is given in lower case and still matches Bob's code 0A1B2C.
			Run("nfc 0a1b2c");
			Assert.Equal("Bob", Query("SELECT UserName FROM TimeSheet").Single()[0]);
			Assert.Equal("Bob", App.CurrentUser[0]);
			Assert.False(App.isNFC);
			// After back the app is in the background, so nothing takes the tag and no row is
			// added.
			Assert.Contains("nfc: no app took the tag", Run("back", "nfc 0a1b2c"));
		}

		[Fact]
		public void TheVoiceTextSpeaksTheNamesAndWithoutOneABeepPlays()
		{
			Start("SoundEnable", true, "INVoice", "Hi @Name2 @Name1 (@Name)");
			// @Name2 and @Name1 give the second and first word of the name, and @Name the whole:
			// "Ann Lee" gives "Lee Ann".
			Assert.Contains("speech: Hi Lee Ann (Ann Lee)", Run("item listViewWorkers 0", "tap buttonIN"));
			// No voice text is set for OUT, so the beep plays.
			Assert.Contains("speaker: beep1.mp3", Run("tap buttonOUT"));
		}

		[Fact]
		public void KioskModeBringsTheMainScreenBack()
		{
			Start("KioskMode", true);
			Assert.Contains("activity: MainActivity", Run("back", "wait 2000"));
			// KioskMode is static and is reset so it does not carry into later tests.
			App.KioskMode = false;
		}
	}
}
