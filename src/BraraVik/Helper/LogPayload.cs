using System;
using System.IO;

namespace BraraVik.Helper
{
    public class LogPayload
    {
        /// <summary>
        /// Writes the text to the file, replacing what it held; false when it cannot be written.
        /// </summary>
        public bool WriteLog(string text, string fileName)
        {
            try
            {
                File.WriteAllText(fileName, text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
