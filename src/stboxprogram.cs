using System;
using System.Collections.Generic;

namespace ZY_viewer
{
    // stbox program definition
    public class stboxprogram
    {
        public String ProgramId;
        public String ProgramName;
        public int ProgramIndex;              // Index of the program relative to the current group. Index number used in the channel list selection.
        public int ProgramType;         // Index of program  type     Radio/TV
        public int IsProgramHD;         // 1 if this is a HD channel
        public int FavMark;             // 1 if this is in the favourite list #1  (and fav2 = 1 if in favlist2?
        public int LockMark;            //locked / kindersicherung?
        public int HaveEPG;             // verfügbar

        public int IsPlaying;             // help for ui
        public int WillBePlayed;          //    "      "

        public int ChannelType;           // Channel type. 1 for satellite, 2 for terrestrial, 3 for cable.

        // Modulation
        public int ModulationSystem;      // 1 for DVB-S2
        public int ModulationType;        // 3 Adaptive, 4 QPSK, 5 8 PSK
        public int RollOff;               // Roll-off ratio  5 “25%”   6 “35%”    8=0,20
        public int PilotTones;            // 0 Off, 1 On
        // Video - Video-related information
        public int VideoPid;            // Video Packet ID

        // Audio-1 - Audio-related information
        public String AudioPid;  // Audio Packet ID


        // Teletext-1
        public int TtxPid;     // Teletext Packet ID
        // Subtitle-1

        public String SubPid;    // Subtitle Packet ID
        public int PmtPid;               // PMT PID
        
        // Relay information    and is not valid in Teletext-mode
        public int IsTuner2;  //  Dual Tuner on the channel.1:Tuner1;  2:Tuner2   

        // displayname
        public string DisplayName
        { get { return ProgramName; } }

        public Boolean isfav1;
        public int fav1idx;
        public Boolean isfav2;
        public int fav2idx;

        /// <summary>
        /// The first 9 characters of ProgramId hold the transponder index; returns null when no
        /// channel matches. Throws if ProgramId is shorter than 9 characters or that part is not a
        /// number.
        /// </summary>
        public stboxchanneldata getchanneldata(List<stboxchanneldata> channels)
        {
            // Nine digits always fit in an Int32, the largest being 999999999.
            long tpindex = Convert.ToInt32(ProgramId.Substring(0, 9));
           // Convert.ToInt32() ist nur Quick & Dirty, deshalb ja auch (0,9)

            return channels.Find(x => x.TpIndex == tpindex);
        }

        /// <summary>
        /// ProgramId serves as the unique key of a programme.
        /// </summary>
        public string index()
        {
            return ProgramId;
        }
    }
}
