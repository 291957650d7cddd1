/*
 * Holds what the viewer knows about a satellite receiver and fills it from the receiver's XML
 * answers. HandlebySignatur inspects a fixed slice near the start of each answer and routes it to
 * one build method, which parses program, channel, satellite, parental-lock or EPG data into the
 * public lists and flags. Programs restored from programs.txt are matched by ProgramId and updated
 * in place, while no build method ever clears a list. MakeDisplayList derives the display view
 * from programs, and getRtspUriQuery combines a program with its channel record and satellite into
 * a stream URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ZY_viewer
{
    public class stboxdata
    {
        /// <summary>
        /// Expected first line of programs.txt and epg.txt; the save methods write the literal "0",
        /// so both must change together, and a file with any other first line loads nothing.
        /// </summary>
        private const string fileid = "0";
        /// <summary>
        /// Channel records from buildchanneldata; getRtspUriQuery picks one by TpIndex.
        /// </summary>
        public List<stboxchanneldata> channels;
        /// <summary>
        /// Satellites from buildsatdata, matched against a channel's SatIndex through SatNo.
        /// </summary>
        public List<stboxsatdata> sats;
        public List<stboxprogram> programs;
        public List<stboxEPG> epg;
        /// <summary>
        /// Rebuilt by MakeDisplayList; it holds the same stboxprogram objects as programs, so a
        /// favourite change on one entry shows in both lists.
        /// </summary>
        public List<stboxprogram> display;
        /// <summary>
        /// These five flags are set by buildparentcontrol: true for any non-zero value, false for
        /// 0, an empty value or unparsable text.
        /// </summary>
        public bool PasswordLock;
        public bool InstallationLock;
        public bool EditChannelLock;
        public bool SettingsLock;
        public bool AgeRating;
        public bool ready= false;
        /// <summary>
        /// The lists are created before the load because LoadFromFileProgram appends to programs.
        /// </summary>
        public stboxdata()
        {
            channels = new List<stboxchanneldata>();
            sats = new List<stboxsatdata>();
            programs = new List<stboxprogram>();
            display = new List<stboxprogram>();
            epg = new List<stboxEPG>();
            // Loading here, before any receiver answer, is what lets buildsatprogram find saved
            // entries and keep their favourite flags.
            LoadFromFileProgram();
        }

        /// <summary>
        /// Rebuilds display by style: 0 takes every program, 1 only those with ProgramType 0 (the
        /// value sent as camode), 2 those with isfav1 and 3 those with isfav2; any other style
        /// leaves display empty. Order always follows programs, not fav1idx or fav2idx.
        /// </summary>
        public void MakeDisplayList(int style)
        {
            display.Clear();
            switch (style)
            {
                case 0:
                    // GetRange returns a new list, so display refers to a different object after
                    // this call; anyone still holding the old reference sees the list emptied by
                    // Clear above.
                    display=programs.GetRange(0, programs.Count);
                    break;
                case 1:
                    {
                        for (int i = 0; i < programs.Count; i++)
                        {
                            stboxprogram prog = programs[i];
                            if (prog.ProgramType == 0)
                            {
                                display.Add(prog);
                            }
                        }
                        break;
                    }
                case 2:
                case 3:
                    {
                        for (int i = 0; i < programs.Count; i++)
                        {
                            stboxprogram prog = programs[i];
                            if ((style == 2 && prog.isfav1) || (style == 3 && prog.isfav2))
                            {
                                display.Add(prog);
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Takes the five characters after the first nine of ProgramId, the part sent as
        /// prognumber; for "00000001200345" this is "00345". An id shorter than 14 characters
        /// yields "failed11" instead of an exception.
        /// </summary>
        private string GetProgSubStringByProgramId(stboxprogram prg)
        {
            try
            {
                return prg.ProgramId.Substring(9, 5);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return "failed11";
            }
        }

        /// <summary>
        /// Finds the program's channel through getchanneldata, then the satellite whose SatNo
        /// equals that channel's SatIndex, and returns that SatNo as text; both lookups are
        /// expected to find a match.
        /// </summary>
        private string GetSatSubStringByProgramId(stboxprogram prg)
        {
            stboxchanneldata sit;
            stboxsatdata ssd;
            sit = prg.getchanneldata(channels);
            ssd = sats.Find(x => (x.SatNo == sit.SatIndex));
            return String.Concat(ssd.SatNo);
        }

        /// <summary>
        /// Builds the RTSP URL on port 554 for one program. The first nine characters of ProgramId
        /// select the channel record by TpIndex, which supplies Freq, Pol, SystemRate and Fec; the
        /// other values come from the program. For ProgramId "00000001200345" the channel with
        /// TpIndex 12 is used and prognumber is "00345".
        /// </summary>
        public string getRtspUriQuery(stboxprogram prg, string stboxadresse)
        {
            long tpindex;
            stboxchanneldata sit;

            // Convert.ToInt32 drops the leading zeros ("000000012" -> 12); a non-numeric prefix or
            // an id shorter than 9 characters throws here.
            tpindex = Convert.ToInt32(prg.ProgramId.Substring(0, 9));
            sit = channels.Find(x => (x.TpIndex == tpindex));
            // Receiver codes become words: ModulationSystem 0 -> dvbs else dvbs2, ModulationType 0
            // -> qpsk else 8psk, PilotTones 0 -> off else on. RollOff is held in hundredths, so 35
            // is sent as ro=0.35. An empty SubPid is sent as 0 both alone and in the pids list,
            // which repeats VideoPid, AudioPid, TtxPid, SubPid and PmtPid in that order.
            return "rtsp://" + stboxadresse + ":554/" +
            "?alisatid=" + GetSatSubStringByProgramId(prg) +
                "&freq=" + sit.Freq +
                "&pol=" + sit.Pol +
                "&msys=" + (prg.ModulationSystem == 0 ? "dvbs" : "dvbs2") +
                "&mtype=" + (prg.ModulationType == 0 ? "qpsk" : "8psk") +
                "&ro=" + gstools.FloatToStringPkt(prg.RollOff / 100f) +
                "&plts=" + (prg.PilotTones == 0 ? "off" : "on") +
                "&sr=" + sit.SystemRate +
                "&fec=" + sit.Fec +
                "&camode=" + prg.ProgramType +
                "&vpid=" + prg.VideoPid +
                "&apid=" + prg.AudioPid +
                "&ttxpid=" + prg.TtxPid +
                "&subtpid=" + (prg.SubPid == "" ? "0" : prg.SubPid) +
                "&pmt=" + prg.PmtPid +
                "&prognumber=" + GetProgSubStringByProgramId(prg) +       // prog_index
                "&pids=" + prg.VideoPid + "," + prg.AudioPid + "," + prg.TtxPid + "," + (prg.SubPid == "" ? "0" : prg.SubPid) + "," + prg.PmtPid;
        }

        void testurlcode()
        {
        }

        /* build everything from stbox answer */
        private string fetchstring(XmlTextReader reader)
        {
            // Expects the reader on an element's start tag; it reads the text node and then the
            // end tag, so the caller's next Read moves past the element. If the first node has no
            // value, as when an end tag follows at once, it reads one more node and returns that
            // node's value. Any exception is printed and yields an empty string.
            try
            {
                reader.Read();
                String val = reader.Value;
                if (reader.HasValue)
                    reader.Read();
                else
                {
                    reader.Read();
                    val = reader.Value;
                }

                return val;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return "";
            }
        }
        /// <summary>
        /// Values outside the Int32 range yield 0.
        /// </summary>
        private long fetchint32(XmlTextReader reader)
        {
            try
            {
                // Prefixing "0" turns an empty value into "0" and leaves digits intact ("123" ->
                // "0123" -> 123); negative values skip it because "0-5" would not parse.
                // Non-numeric text lands in the catch and yields 0.
                string s = fetchstring(reader);
                return Convert.ToInt32(s.StartsWith("-") ? s : "0" + s);  // need this because Convert.ToInt32("") fails
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 0;
            }
        }
        /// <summary>
        /// Same as fetchint32 but parsed as Int16, so only -32768..32767 survive; "40000" overflows
        /// and yields 0.
        /// </summary>
        private int fetchint(XmlTextReader reader)
        {
            try
            {
                string s = fetchstring(reader);
                return Convert.ToInt16(s.StartsWith("-") ? s : "0" + s);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 0;
            }
        }
        /// <summary>
        /// Parses a program list answer in which each parm element holds one program. A ProgramId
        /// already in programs, such as one loaded from programs.txt, makes the following fields
        /// overwrite that object in place, so its isfav1, isfav2 and index values are kept. An
        /// unknown id starts a new stboxprogram, appended at the closing parm tag.
        /// </summary>
        public void buildsatprogram(byte[] xml)
        {
            MemoryStream src_is = new MemoryStream(xml);
            XmlTextReader src_parse = new XmlTextReader(src_is);
            src_parse.XmlResolver = null;

            stboxprogram prg = null;

            while (src_parse.Read())
            {
                // Field cases read their value and continue the loop; only parm breaks out to the
                // end-tag check below, so an entry is finished at </parm>. ProgramId must come
                // first within each parm, because prg is only created or looked up there.
                switch (src_parse.Name)
                {
                    case "parm":
                        break;
                    case "ProgramId":
                        string prgid = fetchstring(src_parse);    // prevent dupes
                        prg = programs.Find(x => (x.ProgramId.Equals(prgid)));
                        if (prg != null)
                            continue;
                        prg = new stboxprogram();
                        prg.ProgramId = prgid;
                        continue;
                    case "ProgramName":
                        prg.ProgramName = fetchstring(src_parse);
                        continue;
                    case "ProgramIndex":
                        prg.ProgramIndex = fetchint(src_parse);
                        continue;
                    case "ProgramType":
                        prg.ProgramType = fetchint(src_parse);
                        continue;
                    case "IsProgramHD":
                        prg.IsProgramHD = fetchint(src_parse);
                        continue;
                    case "FavMark":
                        prg.FavMark = fetchint(src_parse);
                        continue;
                    case "LockMark":
                        prg.LockMark = fetchint(src_parse);
                        continue;
                    case "HaveEPG":
                        prg.HaveEPG = fetchint(src_parse);
                        continue;
                    case "IsPlaying":
                        prg.IsPlaying = fetchint(src_parse);
                        continue;
                    case "WillBePlayed":
                        prg.WillBePlayed = fetchint(src_parse);
                        continue;
                    case "ChannelType":
                        prg.ChannelType = fetchint(src_parse);
                        continue;
                    case "ModulationSystem":
                        prg.ModulationSystem = fetchint(src_parse);
                        continue;
                    case "ModulationType":
                        prg.ModulationType = fetchint(src_parse);
                        continue;
                    case "RollOff":
                        prg.RollOff = fetchint(src_parse);
                        continue;
                    case "PilotTones":
                        prg.PilotTones = fetchint(src_parse);
                        continue;
                    case "VideoPid":
                        prg.VideoPid = fetchint(src_parse);
                        continue;
                    case "AudioPid":
                        prg.AudioPid = fetchstring(src_parse);
                        continue;
                    case "TtxPid":
                        prg.TtxPid = fetchint(src_parse);
                        continue;
                    case "SubPid":
                        prg.SubPid = fetchstring(src_parse);
                        continue;
                    case "PmtPid":
                        prg.PmtPid = fetchint(src_parse);
                        continue;
                    case "IsTuner2":
                        prg.IsTuner2 = fetchint(src_parse);
                        continue;
                    default:
                        continue;
                }

                // A program that was already found is in programs, so this Find only lets new
                // objects through; resetting prg ends the entry.
                if (src_parse.NodeType == XmlNodeType.EndElement)
                {
                    var result = programs.Find(x => (x.ProgramId.Equals(prg.ProgramId)));
                    if (result == null)
                        programs.Add(prg);
                    prg = null;
                }
            }
        }
        /// <summary>
        /// Reads the lock and rating flags wherever their elements occur; a flag absent from the
        /// answer keeps its previous value.
        /// </summary>
        public void buildparentcontrol(byte[] xml)
        {
            MemoryStream src_is = new MemoryStream(xml);
            XmlTextReader src_parse = new XmlTextReader(src_is);
            src_parse.XmlResolver = null;

            while (src_parse.Read())
            {
                switch (src_parse.Name)
                {
                    case "PasswordLock":
                        PasswordLock = (fetchint32(src_parse) != 0);
                        break;

                    case "InstallationLock":
                        InstallationLock = (fetchint32(src_parse) != 0);
                        break;

                    case "EditChannelLock":
                        EditChannelLock = (fetchint32(src_parse) != 0);
                        break;

                    case "SettingsLock":
                        SettingsLock = (fetchint32(src_parse) != 0);
                        break;

                    case "AgeRating":
                        AgeRating = (fetchint32(src_parse) != 0);
                        break;
                }
            }
        }
        /// <summary>
        /// Appends one stboxsatdata per parm element, created at the opening tag and added at the
        /// closing one. There is no duplicate check, so a list received twice doubles sats, and
        /// List.Find in GetSatSubStringByProgramId then returns the first match.
        /// </summary>
        public void buildsatdata(byte[] xml)
        {
            MemoryStream src_is = new MemoryStream(xml);
            XmlTextReader src_parse = new XmlTextReader(src_is);
            src_parse.XmlResolver = null;
            stboxsatdata ssd = null;

            while (src_parse.Read())
            {
                switch (src_parse.Name)
                {
                    case "parm":
                        // parm arrives both as a start and an end tag; only the start creates an
                        // object, while the end reaches the add below.
                        if (src_parse.NodeType == XmlNodeType.Element)
                            ssd = new stboxsatdata();
                        break;
                    case "SatName":
                        ssd.SatName = (fetchstring(src_parse));
                        continue;
                    case "SatNo":
                        ssd.SatNo = (fetchint32(src_parse));
                        continue;
                    case "SatAngle":
                        ssd.SatAngle = (fetchint(src_parse));
                        continue;
                    case "SatDir":
                        ssd.SatDir = (fetchint(src_parse));
                        continue;
                    default:
                        continue;
                }
                if (src_parse.NodeType == XmlNodeType.EndElement)
                {
                    sats.Add(ssd);
                    ssd = null;
                }
            }
        }
        /// <summary>
        /// Follows the same parm pattern as buildsatdata for channel records and also appends
        /// duplicates; getRtspUriQuery later finds entries by TpIndex, and their SatIndex leads to
        /// a satellite.
        /// </summary>
        public void buildchanneldata(byte[] xml)
        {
            MemoryStream src_is = new MemoryStream(xml);
            XmlTextReader src_parse = new XmlTextReader(src_is);
            src_parse.XmlResolver = null;
            stboxchanneldata stc = null;

            while (src_parse.Read())
            {
                switch (src_parse.Name)
                {
                    case "parm":
                        if (src_parse.NodeType == XmlNodeType.Element)
                            stc = new stboxchanneldata();
                        break;
                    case "TpIndex":
                        stc.TpIndex = (fetchint32(src_parse));
                        continue;
                    case "SatIndex":
                        stc.SatIndex = (fetchint32(src_parse));
                        continue;
                    case "SystemRate":
                        stc.SystemRate = (fetchint32(src_parse));
                        continue;
                    case "Pol":
                        // Pol 0 becomes "h" and any other value "v"; a missing or unparsable value
                        // reads as 0 and so also becomes "h".
                        stc.Pol = ((fetchint32(src_parse) == 0) ? "h" : "v");
                        continue;
                    case "Fec":
                        stc.Fec = (fetchint32(src_parse));
                        continue;
                    case "Freq":
                        stc.Freq = (fetchint32(src_parse));
                        continue;
                    default:
                        continue;
                }
                if (src_parse.NodeType == XmlNodeType.EndElement)
                {
                    channels.Add(stc);
                    stc = null;
                }
            }
        }
        /// <summary>
        /// Parses an EPG answer token by token. Program values (prog_no, the two ids, today_date,
        /// current_epg_time) and event_valid_num are held in prog and eventvalid and copied into
        /// each event at its /epg_event token, so they must precede the events they belong to.
        /// Every finished event is appended to epg, which is never cleared here.
        /// </summary>
        public void buildepgdata(byte[] xml)
        {
            // xml can contain more than one eobject
            simpleXmlReader c_simpleReader = new simpleXmlReader(xml);
            string token;
            stboxEPG stb_st = null, prog = new stboxEPG(), eventvalid=new stboxEPG();
            int year, month, minutes=0;

            // Events carry only a day number and HHMM times, so year and month come from the local
            // date at parse time.
            year = DateTime.Today.Year;
            month = DateTime.Today.Month;
            do
            {
                token = c_simpleReader.ReadToken();
                // A null token ends parsing at once; the loop condition also stops on an empty
                // token.
                if (token == null)
                    break;
                switch (token)
                {
                    case "prog_epg":
                        continue;                   // can be ignored
                    case "prog_no":
                        prog.progno = c_simpleReader.ReadString();
                        break;
                    case "original_net_id":
                        prog.originalnetid = c_simpleReader.ReadString();
                        break;
                    case "transport_stream_id":
                        prog.transportstream = c_simpleReader.ReadString();
                        break;
                    case "today_date":
                        prog.todaydate = c_simpleReader.ReadInt16();
                        break;
                    case "current_epg_time":
                        prog.current_epg_time = c_simpleReader.ReadInt16();
                        break;
                    case "prog_day_epg":
                        c_simpleReader.ReadString();
                        continue;
                    case "event_valid_num":
                        eventvalid.validnum = c_simpleReader.ReadInt32();
                         break;
                    // An end token seen before any epg_event is ignored. stb_st is not reset after
                    // adding, so each event's fields rely on the epg_event token having created a
                    // fresh object.
                    case "/epg_event":
                        if (stb_st == null)
                            break;
                        stb_st.progno = prog.progno;
                        stb_st.originalnetid = prog.originalnetid;
                        stb_st.transportstream = prog.transportstream;
                        stb_st.todaydate = prog.todaydate;
                        stb_st.current_epg_time = prog.current_epg_time ;
                        stb_st.validnum = eventvalid.validnum;
                        epg.Add(stb_st);
                        break;
                    case "epg_event":
                        stb_st = new stboxEPG();
                        break;
                    case "event_start_time":
                        minutes = c_simpleReader.ReadInt16();
                        // minutes holds HHMM: 2130 gives 21:30 on day todaydate of the current
                        // month. A day missing from this month, an hour above 23 or a minute above
                        // 59 makes the DateTime constructor throw, and nothing here catches it.
                        stb_st.starttime = new DateTime(year, month, prog.todaydate, minutes/100, minutes%100,0);
                        break;
                    case "event_end_time":
                        minutes = c_simpleReader.ReadInt16();
                        stb_st.endtime = new DateTime(year, month, prog.todaydate, minutes / 100, minutes % 100, 0);
                        break;
                    case "event_age_rating":
                        stb_st.agerating = c_simpleReader.ReadInt16();
                        break;
                    case "event_timer_type":
                        stb_st.timertype = c_simpleReader.ReadInt16();
                        break;
                    case "event_total_language":
                        stb_st.totallanguage = c_simpleReader.ReadInt16();
                        break;
                    case "event_titile_lang_code":
                        stb_st.titlelangcode = c_simpleReader.ReadInt16();
                        break;
                    case "event_sub_titile_lang_code":
                        stb_st.subtitlelangcode = c_simpleReader.ReadInt16();
                        break;
                    case "event_desc_lang_code":
                        stb_st.desclangcode = c_simpleReader.ReadInt16();
                        break;
                    case "event_titile_len":
                        stb_st.titlelen = c_simpleReader.ReadInt16();
                        break;
                    case "event_sub_titile_len":
                        stb_st.subtitlelen = c_simpleReader.ReadInt16();
                        break;
                    case "event_desc_len":
                        stb_st.desclen = c_simpleReader.ReadInt16();
                        break;
                    case "event_title":
                        stb_st.title = c_simpleReader.ReadString();
                        break;
                    case "event_desc":
                        stb_st.desc = c_simpleReader.ReadString();
                        break;
                    default:
                        break;
                }
            } while (token != "");
            return;
        }
        /// <summary>
        /// Routes an answer to a build method by the marker tag found in bytes 39 to 108; answers
        /// under 70 bytes return -1. The first match wins in the order ProgramId, TpIndex, SatName,
        /// PasswordLock, prog_epg, and an answer with none of them is dropped but still returns 1.
        /// </summary>
        public int HandlebySignatur(byte[] xml)
        {
            if (xml == null || xml.Length < 70)
                return -1;

            byte[] header = new byte[70];
            // Copies at most 70 bytes from offset 39; for an 80-byte answer only bytes 39..79 land
            // in header[0..40], and header[41..69] stay zero.
            for (int i = 0; i < 70; i++)
            {
                if (i + 39 >= xml.Length)
                    break;
                header[i] = xml[i + 39];
            }

            string s = gstools.GetString(header);
            
            if (s.Contains("<ProgramId>"))
                buildsatprogram(xml);
            else
            if (s.Contains("<TpIndex>"))
                buildchanneldata(xml);
            else
            if (s.Contains("<SatName>"))
                buildsatdata(xml);
            else
            if (s.Contains("<PasswordLock>"))
                buildparentcontrol(xml);
            else
            if (s.Contains("<prog_epg>"))
            {
                buildepgdata(xml);
                // EPG answers go to epg.txt at once; the other kinds stay in memory until a save
                // method is called.
                SaveToFileEPG();
            }
            return 1;
        }
        /// <summary>
        /// Same folder as gstools.datafolder, created when missing, so the load and save methods
        /// below need not create it themselves.
        /// </summary>
        private string datafolder()
        {
            string commonapplicationdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localfolder = Path.Combine(commonapplicationdata, ".zy viewer");
            if (!Directory.Exists(localfolder))
                Directory.CreateDirectory(localfolder);
            return localfolder;
        }

        /// <summary>
        /// Reads programs.txt as SaveToFileProgram writes it: the id line, then six lines per
        /// program (ProgramId, ProgramName, isfav1, fav1idx, isfav2, fav2idx). Only these fields
        /// are restored; the rest are filled when buildsatprogram sees the same ProgramId. Returns
        /// -1 when the file is missing, otherwise 0, even if the id differs or reading stops early.
        /// </summary>
        public int LoadFromFileProgram()
        {
            if (!File.Exists(datafolder() + "\\programs.txt"))
                return -1;
            TextReader In = new StreamReader(datafolder() + "\\programs.txt");

            #region
            try
            {
                string fid = In.ReadLine();
                if (fid == fileid)
                {
                    string ProgId;
                    while ((ProgId = In.ReadLine()) != null)
                    {
                        stboxprogram prog = new stboxprogram();
                        prog.ProgramId = ProgId;
                        prog.ProgramName = In.ReadLine();
                        // WriteLine of a bool writes "True" or "False", so anything but the exact
                        // text "True" reads as false.
                        prog.isfav1 = In.ReadLine() == "True";
                        // At end of file ReadLine gives null, Convert.ToInt16(null) gives 0 and
                        // the "True" test gives false, so a truncated last record is still added
                        // with those values; non-numeric index text throws and keeps only the
                        // entries read before it.
                        prog.fav1idx = Convert.ToInt16(In.ReadLine());
                        prog.isfav2 = In.ReadLine() == "True";
                        prog.fav2idx = Convert.ToInt16(In.ReadLine());
                        programs.Add(prog);
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.ToString());
            }
            In.Close();
            #endregion
            return 0;
        }

        /// <summary>
        /// Writes every program in the layout LoadFromFileProgram reads, replacing the file; with
        /// isbackup it goes to programs.bak, which no load method reads.
        /// </summary>
        public int SaveToFileProgram(bool isbackup=false)
        {
            TextWriter stream = new StreamWriter(datafolder() + "/programs."+ (isbackup?"bak":"txt"));

            // Must equal fileid, or the next load skips the whole file.
            stream.WriteLine("0");                             // write file id

            #region
            for (int i = 0; i < programs.Count; i++)
            {
                stboxprogram prog = programs[i];
                stream.WriteLine(prog.ProgramId);
                stream.WriteLine(prog.ProgramName);
                stream.WriteLine(prog.isfav1);
                stream.WriteLine(prog.fav1idx);
                stream.WriteLine(prog.isfav2);
                stream.WriteLine(prog.fav2idx);
            }
            #endregion

            stream.Close();
            return 0;
        }
        /// <summary>
        /// Reads epg.txt as SaveToFileEPG writes it: the id line, then 19 lines per event in the
        /// same order. It appends to epg without clearing it, so events parsed earlier are kept
        /// alongside. Returns -1 when the file is missing, else 0; a parse error stops reading but
        /// keeps the events already added.
        /// </summary>
        public int LoadFromFileEPG()
        {
            if (!File.Exists(datafolder() + "\\epg.txt"))
                return -1;

            TextReader In = new StreamReader(datafolder() + "\\epg.txt");

            #region
            try
            {
                string fid = In.ReadLine();
                if (fid == fileid)
                {
                    string progno;
                    while ((progno = In.ReadLine()) != null)
                    {
                        stboxEPG prog = new stboxEPG();
                        prog.progno = progno;
                        prog.originalnetid = In.ReadLine();
                        prog.transportstream = In.ReadLine();
                        prog.todaydate = Convert.ToInt16(In.ReadLine());
                        prog.current_epg_time = Convert.ToInt16(In.ReadLine());
                        prog.validnum = Convert.ToInt16(In.ReadLine());

                        // Times are written in the current culture's default DateTime format and
                        // parsed back with it, so the file must be read under the same culture
                        // settings it was written with.
                        prog.starttime = Convert.ToDateTime(In.ReadLine());
                        prog.endtime = Convert.ToDateTime(In.ReadLine());
                        prog.agerating = Convert.ToInt16(In.ReadLine());
                        prog.timertype = Convert.ToInt16(In.ReadLine());
                        prog.totallanguage = Convert.ToInt16(In.ReadLine());
                        prog.titlelangcode = Convert.ToInt16(In.ReadLine());
                        prog.subtitlelangcode = Convert.ToInt16(In.ReadLine());
                        prog.desclangcode = Convert.ToInt16(In.ReadLine());
                        prog.titlelen = Convert.ToInt16(In.ReadLine());
                        prog.subtitlelen = Convert.ToInt16(In.ReadLine());
                        prog.desclen = Convert.ToInt16(In.ReadLine());
                        prog.title = In.ReadLine();
                        // Base64 keeps the description on one line, so line breaks inside it
                        // cannot shift the fixed 19-line record; the ASCII round trip turns
                        // characters outside ASCII into '?'.
                        prog.desc = gstools.GetString(Convert.FromBase64String(In.ReadLine()));

                        epg.Add(prog);
                    }
                }
            }            
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.ToString());
            }
            In.Close();
            #endregion
            return 0;
        }
        /// <summary>
        /// Writes every entry of epg in the 19-line layout LoadFromFileEPG expects, replacing
        /// epg.txt, or epg.bak when isbackup is set. Only the description is Base64-encoded; the
        /// title is written as plain text and must stay on one line.
        /// </summary>
        public int SaveToFileEPG(bool isbackup=false)
        {
            TextWriter stream = new StreamWriter(datafolder() + "/epg."+ (isbackup ? "bak" : "txt"));

            stream.WriteLine("0");                             // write file id

            #region
            for (int i = 0; i < epg.Count; i++)
            {
                stboxEPG prog = epg[i];
                stream.WriteLine(prog.progno);
                stream.WriteLine(prog.originalnetid);
                stream.WriteLine(prog.transportstream);
                stream.WriteLine(prog.todaydate);
                stream.WriteLine(prog.current_epg_time);
                stream.WriteLine(prog.validnum);
               
                stream.WriteLine(prog.starttime);
                stream.WriteLine(prog.endtime);
                stream.WriteLine(prog.agerating);
                stream.WriteLine(prog.timertype);
                stream.WriteLine(prog.totallanguage);
                stream.WriteLine(prog.titlelangcode);
                stream.WriteLine(prog.subtitlelangcode);
                stream.WriteLine(prog.desclangcode);
                stream.WriteLine(prog.titlelen);
                stream.WriteLine(prog.subtitlelen);
                stream.WriteLine(prog.desclen);
                stream.WriteLine(prog.title);
                stream.WriteLine(Convert.ToBase64String(gstools.GetBytes(prog.desc)));
            }
            #endregion

            stream.Close();
            return 0;
        }

        public void EPGChannelSync(stboxprogram basis)
        {
            foreach (stboxprogram prog in programs)
            {
            }
        }
        /// <summary>
        /// Replays an answer stored in a fixed local file through HandlebySignatur, then saves
        /// epg.txt; ReadBytes takes its length from FileInfo, so the whole file counts as one
        /// answer.
        /// </summary>
        public void debugxml()
        {
            FileStream FS = new FileStream("C:\\Users\\someuser\\Desktop\\Cryptobox 650HD\\formatted xml\\epg2.txt", FileMode.Open, FileAccess.Read);
            BinaryReader BR = new BinaryReader(FS);
            FileInfo fi = new FileInfo("C:\\Users\\someuser\\Desktop\\Cryptobox 650HD\\formatted xml\\epg2.txt");
            long filesize = fi.Length;
            byte[] data = BR.ReadBytes((Int32)filesize);
            BR.Close();
            HandlebySignatur(data);
            SaveToFileEPG();
        }
    }
}
