using System.IO;
using System.Text;
using System;

namespace RennoTra
{
    /// <summary>
    /// Every message is kept in memory as well as on disk, so GetLogText and SaveAs still work when
    /// Open failed or was never called.
    /// </summary>
    public class LogWriter
    {
        private string logfile;
        private StreamWriter sw;
        private StringBuilder logtext = new StringBuilder();

        /// <summary>
        /// A very simple implementation of a log writer 
        /// </summary>
        public LogWriter()
        {
            logfile = "";
        }

        /// <summary>
        /// Open the log file
        /// </summary>
        /// <param name="lf">Full pathname to log file</param>
        /// <returns>true: success, false: failure</returns>
        public bool Open(string lf)
        {
            try
            {
                string folder = Path.GetDirectoryName(lf);
                // GetDirectoryName gives "" for a bare file name, which means the current folder
                // and needs no creating.
                if(folder != "" && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(lf));
                }
                sw = new StreamWriter(lf);
                sw.AutoFlush = true; // instead of Flush(), use this so if we crash, the contents are still written
                logfile = lf;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Write a message to the log file
        /// </summary>
        /// <param name="msg">Message to write</param>
        public void Write(StringBuilder msg)
        {
            Write(msg.ToString());
        }

        public void Write(string msg)
        {
            // The message is appended before the try, so the in-memory copy keeps it even when the
            // file write throws.
            logtext.AppendLine(msg);
            try
            {
                string datetime = DateTime.Now.ToString();
                if (sw != null)
                {
                    // The lock keeps each timestamp on the line directly above its message when
                    // several threads write.
                    lock (sw)
                    {
                        sw.WriteLine(datetime);
                        sw.WriteLine(msg);
                    }
                }
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Close the log file.
        /// </summary>
        public void Close()
        {
            if (sw != null)
            {
                sw.Close();
            }
        }

        public bool Rename(string newname)
        {
            try
            {
                sw.Close();
                if (File.Exists(newname))
                {
                    // rename newname_01 => +1 every time
                    string dirname = Path.Combine(Path.GetDirectoryName(newname), Path.GetFileNameWithoutExtension(newname));
                    string ext = Path.GetExtension(newname);
                    int inc = 0;
                    int errorlimit = 99;    // exit the infinite loop if we can't move this file
                    // Tries name_01, name_02 and so on, e.g. "run.log" becomes "run_01.log". Once
                    // the counter passes 99 it stops at "_100" whether or not that file exists,
                    // and the copy is appended to it.
                    while (File.Exists(newname))
                    {
                        inc++;
                        newname = dirname + "_" + inc.ToString("D2") + ext;
                        if (inc > errorlimit)
                        {
                            break;
                        }
                    }
                }

                sw = new StreamWriter(newname, true);
                sw.AutoFlush = true;

                // The old file was closed above, so it can be read back and copied across.
                using (StreamReader sr = new StreamReader(logfile))
                {
                    sw.Write(sr.ReadToEnd());
                    sr.Close();
                }
            }
            catch
            {
                return false;
            }

            // clean up the old, non-perfect file
            try
            {
                File.Delete(logfile);
            }
            catch
            {
                // do nothing.
            }

            // so we know where to read the logfile from later, even when the delete failed.
            logfile = newname;

            return true;
        }

        public string GetLogfile()
        {
            return logfile;
        }

        public string GetLogText()
        {
            return logtext.ToString();
        }

        public bool SaveAs(string filepath)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(filepath))
                {
                    // This writes the in-memory text, which includes messages that never reached
                    // the file.
                    writer.Write(logtext);

                    writer.Flush();
                    writer.Close();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
