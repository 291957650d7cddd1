using System;

namespace ZY_viewer
{
    // stbox program definition
    public class stboxchanneldata
    {
        // Transponder Index
        public long TpIndex;
        /// <summary>
        /// Matches SatNo of stboxsatdata, whose index() returns it.
        /// </summary>
        public long SatIndex;
        public long SystemRate; //SACZY-DVB-S2 Nummer
        // ^   "V"          "D"   "H"  "L"
        public string Pol;    // polaration

        //Display-(Center-)-Frequency is calculated; different for C- and Ku- Band
        public long Fec;    // wahrscheinlich interne Fehlerkorektur
        public long Freq;       // Download-Frequenz

        /// <summary>
        /// Key used for lookups; stboxprogram.getchanneldata matches on TpIndex.
        /// </summary>
        public string index()
        {
            return TpIndex.ToString();
        }

    }
}
