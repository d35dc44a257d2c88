/*
 * Logging entry points whose calls, arguments included, are left out of any build that defines
 * neither TRACE nor DEBUG.
 */
using System;
using System.Diagnostics;

namespace Utility
{
    public class PrintLog
    {
        [Conditional("TRACE")]
        [Conditional("DEBUG")]
        public static void Log(string strMsg, params object[] args)
        {
            try
            {
                StackTrace ultimateStack = new StackTrace(true);
            }
            catch (Exception)
            {
            }
        }

        [Conditional("TRACE")]
        [Conditional("DEBUG")]
        public static void Log(object obj)
        {
            Log(obj.ToString());
        }
    }
}
