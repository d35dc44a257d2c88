/*
 * Holds the fixed code sets the tool works with: command strings, the TX or RX role, chip models,
 * error texts, firmware-update messages and device update-state bits. Where a value carries a
 * Description attribute, that string is the text tied to the code, so the wording of each command
 * and message sits beside the number it belongs to.
 */
using System.ComponentModel;

namespace HDBaseTApp
{    
    # region [AT VS CMD]
    /// <summary>
    /// AT VS CMD
    /// </summary>
    public enum AT_VS_CMD
    {
        /// <summary>
        /// IDLE is the only command value with no Description, so it has no command text of its
        /// own.
        /// </summary>
        IDLE = 0x00,
        
        [Description("VerMCU")] 
        MCU_VERSION = 0x01,

        [Description("VerVS")] 
        VALENS_VERSION = 0x02,

        [Description("Model")] 
        TYPE = 0x03,

        [Description("hdbtperf start")]
        HDBT_PERF_START = 0x04,

        [Description("hdbtperf stop")]
        HDBT_PERF_STOP = 0x05,

        [Description("debug on")]
        DEBUG_ON = 0x06,

        [Description("debug off")]
        DEBUG_OFF = 0x07,

        [Description("Update all")]
        UPDATE_ALL = 0x08,
       
        [Description("Rever")]
        REVER = 0x09,

        [Description("?")]
        HELP = 0x0A
    };
    # endregion

    #region [HDBase-T TX or RX]
    /// <summary>
    /// 上傳目標特定義
    /// </summary>
    public enum HDBaseTType
    {
        Unknown = 0x00,
        TX = 0x01,
        RX = 0x02,
    }
    # endregion

    #region [Chip Model]
    /// <summary>
    /// 晶片方案
    /// </summary>
    public enum ChipType
    {      
        Unknown       = 0x00,

        /// <summary>
        /// Each TX model is its RX counterpart with bit 0x80 set: 0x01 and 0x81, 0x02 and 0x82,
        /// 0x03 and 0x83, 0x11 and 0x91, 0x13 and 0x93.
        /// </summary>
        VS_010RX      = 0x01,

        VS_100RX      = 0x02,

        VS_020RX      = 0x03,

        VS_2000RX     = 0x11,
        
        VS_2310RX     = 0x13,

        VS_010TX      = 0x81,

        VX_100TX      = 0x82,

        VS_020TX      = 0x83,

        VS_2000TX     = 0x91,

        VS_2310TX     = 0x93,
    }
    #endregion

    #region [Error Message]
    /// <summary>
    /// 錯誤訊息
    /// </summary>
    public enum ErrorMsg
    {
        [Description("No error.")]
        NO_ERROR = 0,

        [Description("No active COM port detected.")]
        NO_COMPORT = 1,

        [Description("COM port occupied.")]
        OCCUPY_COMPORT = 2,

        [Description("Loss of COM port connection.")]
        LOSS_COMPORT = 3,

        [Description("No firmware file selected.")]
        NO_FW_FILE = 4,

        [Description("Device not support.")]
        NO_SUPPORT = 5,

        [Description("COM port no response.")]
        NO_RESPOND = 6
    }
    # endregion

    /// <summary>
    /// [更新韌體] 訊息
    /// </summary>
    public enum FWUpdateMsg
    {
        IDLE = 0,

        [Description("Upgrade start...")]
        START = 1,

        /// <summary>
        /// The PROGRESS and ERROR texts hold a {0} placeholder that has to be filled with
        /// string.Format before display; for example, 42 gives "Programming 42%...".
        /// </summary>
        [Description("Programming {0}%...")]
        PROGRESS = 2,

        [Description("Upgrade succeed!")]
        SUCCEED = 3,

        [Description("Upgrade finished!")]
        FINISHED = 4,

        [Description("Boot connect failed!")]
        FAILED = 5,

        [Description("Upgrage error: {0}")]
        ERROR = 6
    }

    #region [裝置更新狀態]
    /// <summary>
    /// 裝置更新狀態
    /// </summary>
    public enum DeviceUpdateState
    {
        NONE = 0x00,
        COMPORT_OUT = 0x01,
        DISK_IN = 0x02,
        DISK_OUT = 0x04,
        /// <summary>
        /// The single states are distinct bits, so these sums equal bitwise ORs: DISK_MODE is 0x02
        /// + 0x01 = 0x03 and COMPORT_MODE is 0x08 + 0x04 = 0x0C.
        /// </summary>
        DISK_MODE = DISK_IN + COMPORT_OUT,
        COMPORT_IN = 0x08,
        COMPORT_MODE = COMPORT_IN + DISK_OUT
    }
    #endregion
}
