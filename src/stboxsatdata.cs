using System;


namespace ZY_viewer
{
    // stbox program definition
    public class stboxsatdata
    {
        public String SatName;
        public long SatNo; // Satellitennummer als ID. Passt ggf. nicht zur aktuellen DVB-S2 Tabelle
        public int SatAngle;  // Drehwinkel Satelliten-Schüssel  (old)
        public int SatDir;  // Orbital position in BCD *10, 16 bits		(new)

        /// <summary>
        /// Key for lookups, the satellite number as text.
        /// </summary>
        public string index()
        {
            return SatNo.ToString();
        }

    }
}
