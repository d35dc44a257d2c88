/*
 * Debug-only logging: the Conditional attributes drop every call unless the calling code defines
 * TRACE or DEBUG, and any failure while building the stack trace is swallowed.
 */
using System.Diagnostics;
using System;

namespace ConnLib.Log
{
    public class PrintLog
    {
        [Conditional("TRACE")]
        [Conditional("DEBUG")]
        public static void Log(string strMsg, params object[] args)
        {
            try
            {
                StackTrace t = new StackTrace(true);
            }
            catch (Exception)
            {
                ;// ignore.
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
