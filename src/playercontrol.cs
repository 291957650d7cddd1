/*
 * Starts a media player as a child process, either VLC, SMPlayer or any command line given by the
 * caller, and kills it again in closePlayer. Player executables are looked for under Program Files
 * and Program Files (x86) on the drive that holds the Program Files folder. For SMPlayer, the path
 * of its bundled mplayer.exe is remembered, so that closing also kills mplayer processes started
 * from that path.
 */
using System;
using System.IO;

using System.Diagnostics;

namespace ZY_viewer
{
    class playercontrol
    {
        /// <summary>
        /// Empty unless the last player started was SMPlayer with its mplayer found; closePlayer
        /// searches for leftover mplayer processes only when it is set.
        /// </summary>
        private String smplayercoprozessmplayer = "";
        /// <summary>
        /// %% is replaced by the caller's parameter, e.g. "x.ts" gives "x.ts -nocorrect-pts -mc 10
        /// ...".
        /// </summary>
        private const String smplayercmdline  //mplayer wird per commandline parameter übergeben
            = "%% -nocorrect-pts -mc 10 -really-quiet -framedrop -nocache -autosync 30";

        Process playerProcess;

        /// <summary>
        /// Does nothing when no player was started through openVlc, openSMPLAYER or openAnyPlay.
        /// </summary>
        public void closePlayer()
        {
            if (playerProcess != null)
            {

                try
                {
                    // Throws if the user already closed the player; the catch lets cleanup
                    // continue.
                    playerProcess.Kill();
                }
                catch (Exception e)
                {
                    Console.WriteLine("This is not bad. Process does not exist. Window closed?");
                    Console.WriteLine(e.ToString());
                }
                playerProcess.Dispose();
                playerProcess = null;

                // smplayer mplayer weiter laufen
                if (smplayercoprozessmplayer != "")
                {
                    try
                    {
                        Process[] localByName = Process.GetProcessesByName("mplayer");

                        foreach (Process pp in localByName)
                        {
                            try
                            {
                                // Only mplayer processes whose main module path matches the stored
                                // path are killed, so other mplayer instances keep running.
                                // Reading modules can throw for some processes, so each one is
                                // guarded on its own and disposed either way.
                                if (pp.Modules[0].FileName.Equals(smplayercoprozessmplayer))
                                {
                                    pp.Kill();
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.ToString());
                            }
                            pp.Dispose();
                        }

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("This is not bad. Be fearless. Succeed!");
                        Console.WriteLine(e.ToString());
                    }
                }

            }
        }


        private static String ProgramFilesx86()
        {
            // A 64-bit process, or a 32-bit one under WOW64 where PROCESSOR_ARCHITEW6432 is set,
            // reads ProgramFiles(x86); otherwise plain ProgramFiles.
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        private String findpathtoPlayer(String win64pfad, String winX86pfad)
        {
            // A) the fast way: ASSuming the app is on the same harddrive as the system...
            String drive = Path.GetPathRoot(ProgramFilesx86());
            String pFileX64 = drive + win64pfad;
            String pFileX86 = drive + winX86pfad;

            // The 64-bit path is tried first; an empty string means neither file exists.
            if (File.Exists(pFileX64))
            {
                return pFileX64;
            }
            else if (File.Exists(pFileX86))
            {
                return pFileX86;
            }

         return "";
        }

        private void openAnyPlayer(String parameter, String win64pfad, String winX86pfad, String exename)
        {
            String playerPath = findpathtoPlayer(win64pfad + exename, winX86pfad + exename);

            if (String.IsNullOrEmpty(playerPath))
            {
                // Propagates to the caller of openVlc or openSMPLAYER, unlike openAnyPlay, which
                // only logs.
                throw new ApplicationException("Can not find the Player executable!");
            }

            //
            // vlc läuft auch ohne optimierte .ts Dateien    C:\Program Files\VideoLAN\VLC\vlc.exe
            //
            ProcessStartInfo startInfo = new ProcessStartInfo(playerPath,parameter);
            playerProcess = Process.Start(startInfo);
        }


        private String hndlcmdline(String cmdline, String parameter)
        {
            // Replaces every %%, not just the first.
            return cmdline.Replace("%%", parameter);
        }

        public void openVlc(String parameter)
        {
            // Cleared so a later closePlayer does not search for SMPlayer's mplayer.
            smplayercoprozessmplayer = "";
            openAnyPlayer(parameter, @"Program Files\VideoLAN\VLC\", @"Program Files (x86)\VideoLAN\VLC\", "vlc.exe");
        }

        public void openSMPLAYER(String parameter)
        {

            // Looked up before starting SMPlayer; if it is not found the string is empty and
            // closePlayer skips the search.
            smplayercoprozessmplayer = findpathtoPlayer(@"Program Files\SMPlayer\mplayer\mplayer.exe", @"Program Files (x86)\SMPlayer\mplayer\mplayer.exe");
            openAnyPlayer(hndlcmdline(smplayercmdline, parameter),
                @"Program Files\SMPlayer\", @"Program Files (x86)\SMPlayer\", "smplayer.exe");


        }

        public void openAnyPlay(String program, String parameter)
        {
            try
            {
                // The whole substituted string is used as the file name, with no separate
                // arguments. If starting fails, playerProcess keeps its previous value.
                ProcessStartInfo startInfo = new ProcessStartInfo(hndlcmdline(program, parameter));
                playerProcess = Process.Start(startInfo);
            }
            catch (Exception e)
            {
                // So what's a programm that does not run? nothing, that's what :)
                // we'll log it :)   (.. and if in Germany... correct it :)
                Console.WriteLine("This is bad. Can't start executable. Pffff.");
                Console.WriteLine(e.ToString());
            }
        }



    }
}
