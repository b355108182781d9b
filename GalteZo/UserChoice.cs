/*
 * Holds the player's menu picks, volumes and best times, and reads and writes them in the
 * "mxhd.sav" file of the "MXHD" storage container. Load starts the device selector, whose
 * callbacks chain GetStorageDevice and then GetStorageContainer, which opens the container and
 * reads the file. Save writes through that same container, so it does nothing until that chain has
 * opened one. In trial mode the track is forced to 0 and the bike and biker are derived from the
 * player's name.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using System.IO;

namespace GalteZo {
    enum Activity
    {
        Race,
        PRACTICE,
        ViewInputs,
        SaveTrainingSet,
        GenerateAiFromTrainingSet,
        OptimizeAI
    };

    class UserChoice {

        internal Activity selectedActivity = Activity.Race;
        internal int selectedTrack = 0;
        internal int selectedMusic = 2;
        internal int selectedBike = 0;
        internal int selectedBiker = 0;
        internal int selectedNumLaps = 3;

        /// <summary>
        /// In trial mode track 0 runs 2 laps. Otherwise the table applies, so track 2 gives 4.
        /// track must be 0 to 4.
        /// </summary>
        internal int DefaultNumberOfLaps(int track) { if (TF.GuideIsTrialMode && track == 0) { return 2; } return defaultNumberOfLaps[track]; }
        internal int volumeInterface = 10;
        /// <summary>
        /// Volume steps are scaled differently per channel. The default 10 gives 0.3 for interface
        /// and voice, 0.1 for music and 1.0 for engines.
        /// </summary>
        internal float VolumeInterface { get { return volumeInterface * 0.030f; } }
        internal int volumeVoice = 10;
        internal float VolumeVoice { get { return volumeVoice * 0.030f; } }
        internal int volumeMusic = 10;
        internal float VolumeMusic { get { return volumeMusic * 0.010f; } }
        internal int volumeBikeEngines = 10;
        internal float VolumeBikeEngines { get { return volumeBikeEngines * 0.100f; } }

        /// <summary>
        /// One best lap per track, and one best total per track and lap count. The column is laps
        /// minus 2, matching the 2-to-8 lap choices.
        /// </summary>
        TrackRecord[] bestLaps = new TrackRecord[5];
        TrackRecord[,] bestTotals = new TrackRecord[5, 7];

        int[] defaultNumberOfLaps = new int[] { 4, 2, 4, 4, 2 };

        /// <summary>
        /// First four bytes of the save file; a file that starts otherwise is ignored.
        /// </summary>
        byte[] FILETYPE = new byte[] { (byte)'M', (byte)'X', (byte)'H', (byte)'D' }; 

        internal bool loaded = false;
        internal bool Loaded { get { return loaded; } }

        private StorageDevice device;
        private StorageContainer container;

        /// <summary>
        /// Every record exists up front, so loading and saving can assign and read name and time
        /// directly.
        /// </summary>
        internal UserChoice() {
            for (int i = 0; i < 5; i++) {
                bestLaps[i] = new TrackRecord();
                for (int j = 0; j < 7; j++) {
                    bestTotals[i, j] = new TrackRecord();
                }
            }
        }
        internal void Load(string playerName) {
            // The selector opens only while nothing is loaded and the guide is hidden. If the
            // guide is visible, loaded stays false and the next call tries again.
            if (!loaded && !TF.GuideIsVisible) {
                StorageDevice.BeginShowSelector(GetStorageDevice, null);
            }
            if (TF.GuideIsTrialMode) {
                selectedTrack = 0;
                long seed = 0;
                for (int i = 0; i < playerName.Length; i++) {
                    // Sum of character codes, each shifted left by its position. "AB" gives 65 +
                    // 132 = 197, and 197 % 25 = 22, so bike 22 % 5 = 2 and biker 22 / 5 = 4. Both
                    // fall in 0 to 4.
                    seed += ((long)playerName[i] << i);
                }
                seed = seed % 25;
                selectedBike = (int)seed % 5;
                selectedBiker = (int)seed / 5;
            }
            if (!TF.GuideIsVisible) {
                loaded = true;
            }
        }

        void GetStorageDevice(IAsyncResult result) {
            // If no device comes back, no container is opened and Save later returns at once.
            device = StorageDevice.EndShowSelector(result);
            if (device != null) {
                device.BeginOpenContainer("MXHD", GetStorageContainer, null);
            }
        }

        /// <summary>
        /// Layout: header, version, four picks, four volumes, then best laps from version 2 and
        /// best totals from version 4. A version 3 file therefore yields laps only. Trial mode
        /// reads past the saved track, bike and biker so the name-derived ones stay. Any exception
        /// is swallowed, leaving the fields read so far.
        /// </summary>
        void GetStorageContainer(IAsyncResult result) {
            if (device.IsConnected) {
                try {
                    container = device.EndOpenContainer(result);
                    string filename = "mxhd.sav";
                    if (!container.FileExists(filename)) {
                        return;
                    }
                    using Stream stream = container.OpenFile(filename, FileMode.Open);
                    if (stream == null) {
                        return;
                    }
                    BinaryReader reader = new BinaryReader(stream);
                    if (reader == null) {
                        return;
                    }
                    byte[] data = reader.ReadBytes(4);
                    if (data[0] != FILETYPE[0] ||
                        data[1] != FILETYPE[1] ||
                        data[2] != FILETYPE[2] ||
                        data[3] != FILETYPE[3]) {
                        reader.Close();
                        return;
                    }
                    int version = reader.ReadInt32();
                    if (TF.GuideIsTrialMode) {
                        reader.ReadInt32();
                        selectedMusic = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadInt32();
                    }
                    else {
                        selectedTrack = reader.ReadInt32();
                        selectedMusic = reader.ReadInt32();
                        selectedBike = reader.ReadInt32();
                        selectedBiker = reader.ReadInt32();
                    }
                    volumeInterface = reader.ReadInt32();
                    volumeVoice = reader.ReadInt32();
                    volumeMusic = reader.ReadInt32();
                    volumeBikeEngines = reader.ReadInt32();
                    if (version >= 2) {
                        for (int i = 0; i < 5; i++) {
                            bestLaps[i].name = new StringBuilder(reader.ReadString());
                            bestLaps[i].time = reader.ReadSingle();
                        }
                    }
                    if (version >= 4) {
                        for (int i = 0; i < 5; i++) {
                            for (int j = 0; j < 7; j++) {
                                bestTotals[i, j].name = new StringBuilder(reader.ReadString());
                                bestTotals[i, j].time = reader.ReadSingle();
                            }
                        }
                    }
                    reader.Close();
                }
                catch {
                }
            }
        }
        /// <summary>
        /// Always writes the version 4 layout, the same one GetStorageContainer reads back in full.
        /// Failures are swallowed.
        /// </summary>
        internal void Save() {
            if (container == null) {
                return;
            }
            if (device.IsConnected) {
                try {
                    using Stream stream = container.OpenFile("mxhd.sav", FileMode.Create);
                    if (stream == null) {
                        return;
                    }
                    BinaryWriter writer = new BinaryWriter(stream);
                    if (writer == null) {
                        return;
                    }
                    writer.Write(FILETYPE);
                    writer.Write(4);
                    writer.Write(selectedTrack);
                    writer.Write(selectedMusic);
                    writer.Write(selectedBike);
                    writer.Write(selectedBiker);
                    writer.Write(volumeInterface);
                    writer.Write(volumeVoice);
                    writer.Write(volumeMusic);
                    writer.Write(volumeBikeEngines);
                    for (int i = 0; i < 5; i++) {
                        writer.Write(bestLaps[i].name.ToString());
                        writer.Write(bestLaps[i].time);
                    }
                    for (int i = 0; i < 5; i++) {
                        for (int j = 0; j < 7; j++) {
                            writer.Write(bestTotals[i, j].name.ToString());
                            writer.Write(bestTotals[i, j].time);
                        }
                    }
                    writer.Close();
                }
                catch {
                }
            }
        }

        internal TrackRecord BestLap => bestLaps[selectedTrack];

        /// <summary>
        /// Best total for the selected track and lap count; selectedNumLaps must be 2 to 8.
        /// </summary>
        internal TrackRecord BestTotal => bestTotals[selectedTrack, selectedNumLaps - 2];
    }
}
