using System;
using System.IO;
using System.Windows.Forms;

namespace TalvaVel.Vita
{
    class GlobalTools
    {
        // file to save stack trace
        private const string ERROR_OUT_FILE_PATH = "error_log_gui.txt";
        /// <summary>
        /// Saves an exception stack trace
        /// </summary>
        /// <param name="ex">the exception</param>
        /// <returns>true if stack trace was saved, false if an exception was thrown</returns>
        public static bool SaveException(Exception ex)
        {
            try
            {
                string m = ex.Message + "\r\n" + ex.StackTrace;

                using (StreamWriter writer = new StreamWriter(ERROR_OUT_FILE_PATH))
                    writer.Write(m);

                return true;
            }
            catch (Exception damn)
            {
                MessageBox.Show("Could not save stack trace to file!\n\n" + damn.Message + "\n" + damn.StackTrace,
                    @"Exception caught – VitaCOMgui", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
        }
    }
}
