/*
 * Settings enums: CTRL_TYPE picks the transport, and each BAUD_RATE member's value is the rate it
 * names, so casting it to int yields the number itself.
 */
namespace ConnLib.Param
{
    public enum CTRL_TYPE
    {
        TELNET,
        RS232,
        BROADCAST
    };

    public enum BAUD_RATE
    {
        RATE_110 = 110,
        RATE_300 = 300,
        RATE_1200 = 1200,
        RATE_2400 = 2400,
        RATE_4800 = 4800,
        RATE_9600 = 9600,
        RATE_19200 = 19200,
        RATE_38400 = 38400,
        RATE_57600 = 57600,
        RATE_115200 = 115200,
        RATE_230400 = 230400,
        RATE_460800 = 460800,
        RATE_921600 = 921600
    };
}
