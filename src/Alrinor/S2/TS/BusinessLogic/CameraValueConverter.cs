/*
 * Holds three fixed lookup tables that turn user-facing camera settings into short codes: one
 * keyed by aperture number and two keyed by shutter-time label, one for automatic and one for
 * manual control. The constructor fills all three before returning, and the read-only properties
 * hand the tables out directly. Conversion is plain key lookup with no rounding or interpolation,
 * so a caller must pass a key exactly as it is stored here, and an absent key is not found.
 */
using System.Collections.Generic;

//Goal: get a value that camera driver can understand

namespace Alrinor.S2.TS.BusinessLogic
{
    /// <summary>
    /// Declared without an access modifier, so it is internal to its assembly; every instance
    /// builds its own tables.
    /// </summary>
    class CameraValueConverter
    {

        #region convert aperture seconds
        /// <summary>
        /// Keys run from 0.9 to 8 in steps of 0.1, then at uneven values up to 64; each code is
        /// larger than the code for the key before it.
        /// </summary>
        private Dictionary<double, short> apertureConverter;

        /// <summary>
        /// Returns the live dictionary, not a copy, so an entry a caller adds or removes is seen by
        /// every other user of this instance. Double keys match only by exact equality, so a value
        /// produced by arithmetic can differ from the stored literal in its last bits and miss its
        /// entry.
        /// </summary>
        public Dictionary<double, short> ApertureConverter
        {
            get
            {
                return this.apertureConverter;
            }
        }
        #endregion

        #region convert shutter time
        /// <summary>
        /// Holds the same labels as the manual table, each shifted by a fixed amount.
        /// </summary>
        Dictionary<string, short> shutterTimeAutoControlConverter;

        /// <summary>
        /// String keys use the default comparer, which is ordinal and case-sensitive, so "1S" or "1
        /// s" does not find the "1s" entry.
        /// </summary>
        public Dictionary<string, short> ShutterTimeAutoControlConverter
        {
            get { return shutterTimeAutoControlConverter; }
        }
        /// <summary>
        /// Codes rise by 128 from one label to the next in the order they are added.
        /// </summary>
        Dictionary<string, short> shutterTimeManualControlConverter;

        public Dictionary<string, short> ShutterTimeManualControlConverter
        {
            get { return shutterTimeManualControlConverter; }
        }
        #endregion


		/// <summary>
		/// Fills every table before returning, so none of the properties returns null on a
		/// constructed instance.
		/// </summary>
		public CameraValueConverter()
		{
            FillDictionaries();
		}

        /// <summary>
        /// Creates a new dictionary rather than clearing the old one; Add throws ArgumentException
        /// on a repeated key, so listing a key twice makes construction fail.
        /// </summary>
        private void FillApertureConverter()
        {
            apertureConverter = new Dictionary<double, short>();
			
			// The first entry, 0.9, is the only key below 1 and the only one with a negative code.
			apertureConverter.Add(0.9, -77);
			// Integer keys such as 1 are stored as doubles, so looking up 1.0 returns 0 and 4.0
			// returns 1024.
			apertureConverter.Add(1, 0);
			apertureConverter.Add(1.1, 72);
			apertureConverter.Add(1.2, 128);
			apertureConverter.Add(1.3, 195);
			apertureConverter.Add(1.4, 256);
			apertureConverter.Add(1.5, 300);
			apertureConverter.Add(1.6, 348);
			apertureConverter.Add(1.7, 384);
			apertureConverter.Add(1.8, 435);
			apertureConverter.Add(1.9, 474);
			apertureConverter.Add(2, 512);
			apertureConverter.Add(2.1, 548);
			apertureConverter.Add(2.2, 584);
			apertureConverter.Add(2.3, 614);
			apertureConverter.Add(2.4, 640);
			apertureConverter.Add(2.5, 676);
			apertureConverter.Add(2.6, 707);
			apertureConverter.Add(2.7, 735);
			apertureConverter.Add(2.8, 768);
			apertureConverter.Add(2.9, 786);
			apertureConverter.Add(3, 812);
			apertureConverter.Add(3.1, 835);
			apertureConverter.Add(3.2, 860);
			apertureConverter.Add(3.3, 881);
			apertureConverter.Add(3.4, 896);
			apertureConverter.Add(3.5, 924);
			apertureConverter.Add(3.6, 947);
			apertureConverter.Add(3.7, 968);
			apertureConverter.Add(3.8, 986);
			apertureConverter.Add(3.9, 1006);
			apertureConverter.Add(4, 1024);
			apertureConverter.Add(4.1, 1042);
			apertureConverter.Add(4.2, 1060);
			apertureConverter.Add(4.3, 1078);
			apertureConverter.Add(4.4, 1096);
            apertureConverter.Add(4.5, 1111);
            apertureConverter.Add(4.6, 1126);
			apertureConverter.Add(4.7, 1144);
            apertureConverter.Add(4.8, 1152);
            apertureConverter.Add(4.9, 1175);
			apertureConverter.Add(5, 1188);
			apertureConverter.Add(5.1, 1203);
			apertureConverter.Add(5.2, 1219);
			apertureConverter.Add(5.3, 1231);
			apertureConverter.Add(5.4, 1247);
			apertureConverter.Add(5.5, 1260);
			apertureConverter.Add(5.6, 1280);
			apertureConverter.Add(5.7, 1285);
			apertureConverter.Add(5.8, 1298);
			apertureConverter.Add(5.9, 1311);
			apertureConverter.Add(6, 1324);
			apertureConverter.Add(6.1, 1336);
			apertureConverter.Add(6.2, 1347);
			apertureConverter.Add(6.3, 1359);
			apertureConverter.Add(6.4, 1372);
			apertureConverter.Add(6.5, 1382);
			apertureConverter.Add(6.6, 1393);
			apertureConverter.Add(6.7, 1405);
			apertureConverter.Add(6.8, 1408);
			apertureConverter.Add(6.9, 1426);
			apertureConverter.Add(7, 1436);
			apertureConverter.Add(7.1, 1449);
			apertureConverter.Add(7.2, 1459);
			apertureConverter.Add(7.3, 1469);
			apertureConverter.Add(7.4, 1480);
			apertureConverter.Add(7.5, 1487);
			apertureConverter.Add(7.6, 1498);
			apertureConverter.Add(7.7, 1508);
			apertureConverter.Add(7.8, 1518);
			apertureConverter.Add(7.9, 1526);
			apertureConverter.Add(8, 1536);
            // From here the keys are spaced unevenly, so a value such as 8.5 or 14 has no entry:
            // the indexer throws KeyNotFoundException and TryGetValue returns false.
            apertureConverter.Add(9, 1623);
            apertureConverter.Add(9.5, 1664);
            apertureConverter.Add(10, 1700);
			apertureConverter.Add(11, 1792);
			apertureConverter.Add(12, 1836);
            apertureConverter.Add(13, 1920);
			apertureConverter.Add(15, 1999);
			apertureConverter.Add(16, 2048);
			apertureConverter.Add(18, 2135);
            apertureConverter.Add(19, 2176);
            apertureConverter.Add(20, 2212);
			apertureConverter.Add(22, 2304);
            apertureConverter.Add(25, 2378);
			apertureConverter.Add(27, 2432);
			apertureConverter.Add(29, 2488);
			apertureConverter.Add(32, 2560);
			apertureConverter.Add(36, 2647);
            apertureConverter.Add(38, 2688);
            apertureConverter.Add(41, 2744);
			apertureConverter.Add(45, 2816);
			apertureConverter.Add(51, 2903);
			apertureConverter.Add(54, 2944);
			apertureConverter.Add(58, 3000);
			// 64 is the largest key; no aperture above it has a code.
			apertureConverter.Add(64, 3072);
        }

        /// <summary>
        /// Each fill method writes only its own field, so the order of these three calls does not
        /// change the result.
        /// </summary>
        private void FillDictionaries()
        {
            FillShutterTimeManualControlConverter();
            FillShutterTimeAutoControlConverter();
            FillApertureConverter();
        }

        private void FillShutterTimeAutoControlConverter()
        {
            // Every code here is the manual code for the same label plus 64: "1s" gets 0 + 64 = 64
            // and "4000" gets 3072 + 64 = 3136.
            shutterTimeAutoControlConverter = new Dictionary<string, short>();

            // Labels down to "2s", plus "1s", carry an s suffix and the others do not, so "2s" and
            // "2" are separate keys with codes -192 and 320.
            shutterTimeAutoControlConverter.Add("32s", -1216);
            shutterTimeAutoControlConverter.Add("24s", -1088);
            shutterTimeAutoControlConverter.Add("16s", -960);
            shutterTimeAutoControlConverter.Add("12s", -832);
            shutterTimeAutoControlConverter.Add("8s", -704);
            shutterTimeAutoControlConverter.Add("6s", -576);
            shutterTimeAutoControlConverter.Add("4s", -448);
            shutterTimeAutoControlConverter.Add("3s", -320);
            shutterTimeAutoControlConverter.Add("2s", -192);
            shutterTimeAutoControlConverter.Add("1.5", -64);
            shutterTimeAutoControlConverter.Add("1s", 64);
            shutterTimeAutoControlConverter.Add("0.7", 192);
            shutterTimeAutoControlConverter.Add("2", 320);
            shutterTimeAutoControlConverter.Add("3", 448);
            shutterTimeAutoControlConverter.Add("4", 576);
            shutterTimeAutoControlConverter.Add("6", 704);
            shutterTimeAutoControlConverter.Add("8", 832);
            shutterTimeAutoControlConverter.Add("12", 960);
            shutterTimeAutoControlConverter.Add("15", 1088);
            shutterTimeAutoControlConverter.Add("24", 1216);
            shutterTimeAutoControlConverter.Add("30", 1344);
            shutterTimeAutoControlConverter.Add("45", 1472);
            shutterTimeAutoControlConverter.Add("60", 1600);
            shutterTimeAutoControlConverter.Add("90", 1728);
            shutterTimeAutoControlConverter.Add("125", 1856);
            shutterTimeAutoControlConverter.Add("180", 1984);
            shutterTimeAutoControlConverter.Add("250", 2112);
            shutterTimeAutoControlConverter.Add("360", 2240);
            shutterTimeAutoControlConverter.Add("500", 2368);
            shutterTimeAutoControlConverter.Add("750", 2496);
            shutterTimeAutoControlConverter.Add("1000", 2624);
            shutterTimeAutoControlConverter.Add("1500", 2752);
            shutterTimeAutoControlConverter.Add("2000", 2880);
            shutterTimeAutoControlConverter.Add("3000", 3008);
            shutterTimeAutoControlConverter.Add("4000", 3136);
        }

        private void FillShutterTimeManualControlConverter()
        {
            // Starting from "32s" at -1280, the eleventh entry "1s" lands on -1280 + 10 × 128 = 0
            // and the thirty-fifth, "4000", on -1280 + 34 × 128 = 3072.
            shutterTimeManualControlConverter = new Dictionary<string, short>();

            shutterTimeManualControlConverter.Add("32s", -1280);
            shutterTimeManualControlConverter.Add("24s", -1152);
            shutterTimeManualControlConverter.Add("16s", -1024);
            shutterTimeManualControlConverter.Add("12s", -896);
            shutterTimeManualControlConverter.Add("8s", -768);
            shutterTimeManualControlConverter.Add("6s", -640);
            shutterTimeManualControlConverter.Add("4s", -512);
            shutterTimeManualControlConverter.Add("3s", -384);
            shutterTimeManualControlConverter.Add("2s", -256);
            shutterTimeManualControlConverter.Add("1.5", -128);
            shutterTimeManualControlConverter.Add("1s", 0);
            shutterTimeManualControlConverter.Add("0.7", 128);
            shutterTimeManualControlConverter.Add("2", 256);
            shutterTimeManualControlConverter.Add("3", 384);
            shutterTimeManualControlConverter.Add("4", 512);
            shutterTimeManualControlConverter.Add("6", 640);
            shutterTimeManualControlConverter.Add("8", 768);
            shutterTimeManualControlConverter.Add("12", 896);
            shutterTimeManualControlConverter.Add("15", 1024);
            shutterTimeManualControlConverter.Add("24", 1152);
            shutterTimeManualControlConverter.Add("30", 1280);
            shutterTimeManualControlConverter.Add("45", 1408);
            shutterTimeManualControlConverter.Add("60", 1536);
            shutterTimeManualControlConverter.Add("90", 1664);
            shutterTimeManualControlConverter.Add("125", 1792);
            shutterTimeManualControlConverter.Add("180", 1920);
            shutterTimeManualControlConverter.Add("250", 2048);
            shutterTimeManualControlConverter.Add("360", 2176);
            shutterTimeManualControlConverter.Add("500", 2304);
            shutterTimeManualControlConverter.Add("750", 2432);
            shutterTimeManualControlConverter.Add("1000", 2560);
            shutterTimeManualControlConverter.Add("1500", 2688);
            shutterTimeManualControlConverter.Add("2000", 2816);
            shutterTimeManualControlConverter.Add("3000", 2944);
            shutterTimeManualControlConverter.Add("4000", 3072);
        }
	}
}
