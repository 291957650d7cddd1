using System;
using System.Linq;

namespace ZY_viewer
{
    /// <summary>
    /// One programme-guide event together with the header fields of the guide it came from.
    /// </summary>
    public class stboxEPG
    {

 /******************************************************************
  * ID of the programme whose EPG is attained
  *****************************************************************/
        public String progno;

 /******************************************************************
  * Original network ID and transport stream ID
  *****************************************************************/
        public String originalnetid;
        /// <summary>
        /// Together with originalnetid this identifies the transport stream carrying the programme.
        /// </summary>
        public String transportstream;
 /******************************************************************
  * Today's start
  *****************************************************************/
        public int todaydate;
 /******************************************************************
  * Current EPG time
  *****************************************************************/
        public int current_epg_time;
 /******************************************************************
  * Number of effective events in store
  *****************************************************************/
        public int validnum;

 /******************************************************************
  * Event table
  *****************************************************************/
    /******************************************************************
     * Start time
     *****************************************************************/
        public DateTime starttime;
    /******************************************************************
     * Stop time
     *****************************************************************/
        public DateTime endtime;
    /******************************************************************
     * Age rating byte
     *****************************************************************/
        public int agerating;
    /******************************************************************
     * Timer type: none, single, daily, weekly
     *****************************************************************/
        public int timertype;
    /******************************************************************
     * Total number of languages:
     * 1 == only one language in the name field and text field
     * 2 == two languages in the name and text fields, one from the
     * priority list and the other selected in Menu
     *****************************************************************/
        public int totallanguage;
    /******************************************************************
     * LANG_CODE3
     *****************************************************************/
        public int titlelangcode; // 838663 deu; 1052517 nld; 1634027 swe
    /******************************************************************
     * LANG_CODE3
     *****************************************************************/
        public int subtitlelangcode;
    /******************************************************************
     * LANG_CODE3
     *****************************************************************/
        public int desclangcode;
    /******************************************************************
     * Length of event name
     *****************************************************************/
        public int titlelen;
    /******************************************************************
     * Length of event subtitle
     *****************************************************************/
        public int subtitlelen;
    /******************************************************************
     * Length of event text
     *****************************************************************/
        public int desclen;
    /******************************************************************
     * Event name
     *****************************************************************/
        public String title;
    /******************************************************************
     * Event text
     *****************************************************************/
        public String desc;

        /// <summary>
        /// Returns a fixed placeholder, so guide entries cannot be told apart by this key.
        /// </summary>
        public String index()
        {
            return "????";
        }
    }
}
