using System;
using System.Threading;
using ConnLib;

namespace ConnLibConsole
{
    /// <summary>
    /// Opens a serial or telnet link, sends each line of standard input as a command, prints what
    /// comes back, and disconnects at the end of input.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            int nParam;
            if (args.Length != 3 || !int.TryParse(args[2], out nParam) || (args[0] != "serial" && args[0] != "telnet"))
            {
                Console.Error.WriteLine("usage: ConnLibConsole serial PORT BAUD | telnet HOST PORT");
                return 2;
            }

            Controller ctrl = (args[0] == "serial") ? (Controller)new RS232Ctrl() : new TelnetCtrl();
            AutoResetEvent evReply = new AutoResetEvent(false);
            ctrl.ReceiverHandler += (sender, msg) => { Console.Write(msg); evReply.Set(); };
            ctrl.ErrorHandler += (sender, err) => Console.Error.WriteLine("Error: {0}", err);

            ctrl.Connect(args[1], nParam);
            if (!ctrl.IsConnected)
            {
                return 1;
            }

            string strLine;
            while ((strLine = Console.ReadLine()) != null)
            {
                evReply.Reset();
                ctrl.Send(strLine);
                // Wait for the reply, so that no command is still queued when the input ends.
                evReply.WaitOne(ctrl.WaitTimeout);
            }

            ctrl.Disconnect();
            return 0;
        }
    }
}
