/*
 * Drives a serial-connected HDBaseT device from a WPF window: it opens the chosen COM port through
 * an RS232 controller, identifies the device with a TYPE query, and then runs one of three modes
 * (performance test, firmware update, manual debug). Each mode starts when its bool property is
 * set, and the setter sends AT commands. Replies arrive through OnReceiveMessage into
 * AnalyzeMessage, which parses the lines by regex according to m_eCurCommand, updates the bound
 * properties and signals the AutoResetEvents that SetCommand and Initialize wait on. A firmware
 * update moves the device from COM port mode to USB disk mode and back. RefreshDevice follows
 * those moves from device-change notifications, and a BackgroundWorker copies the file to the
 * drive. A value named after the port under HKCU\Software\HDBTAnalyzer marks the port as in use,
 * and connecting to a port that already carries that mark is refused.
 */
using ConnLib;
using ConnLib.Param;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Utility;

namespace HDBaseTApp
{
    /// <summary>
    /// Holds all state shown in the window and raises change notifications through the inherited
    /// OnPropertyChanged. Several string properties are text views of raw fields, so setters notify
    /// the view's name rather than their own.
    /// </summary>
    public class MainViewModel : ViewModel
    { 
        #region Const
        /// <summary>
        /// Chart series for the live monitor. SetMonitorValue fills them and EnableMonitor toggles
        /// their visibility.
        /// </summary>
        private MonitorViewModel m_vmMonitor = new MonitorViewModel();
        public MonitorViewModel vmMonitor
        {
            get
            {
                return m_vmMonitor;
            }
        }

        private string m_strAppName = string.Empty;
        private string m_strAppVersion = string.Empty;
        /// <summary>
        /// The device model name comes first, followed by the app name and file version; with no
        /// model only the app name and version are shown.
        /// </summary>
        public string Title
        {
            get
            {
                if (string.IsNullOrEmpty(m_strTitle))
                {
                    return string.Format("{0} {1}", m_strAppName, m_strAppVersion);
                }

                return string.Format("{0} {1} {2}", m_strTitle, m_strAppName, m_strAppVersion);
            }
            set
            {
                if (m_strTitle == value)
                    return;

                m_strTitle = value;
                // A model missing from the supported list is replaced by an empty title, and
                // NO_SUPPORT is left in m_eConnectError, which the bStartConnect setter checks and
                // reports once Connect returns.
                if (!m_listSupportedDevice.Contains(m_strTitle))
                {
                    m_strTitle = string.Empty;
                    m_eConnectError = ErrorMsg.NO_SUPPORT;
                }

                OnPropertyChanged("Title");
            }
        }
        private string m_strTitle = string.Empty;
        /// <summary>
        /// Filled once in the constructor from the SupportedDevice_N resource strings.
        /// </summary>
        private System.Collections.Generic.List<string> m_listSupportedDevice = new System.Collections.Generic.List<string>();

        /// <summary>
        /// The greedy name group runs up to the last space followed by two capitals, so "Model:Box
        /// 1 TX" gives name "Box 1" and type "TX"; the type must then parse as an HDBaseTType.
        /// </summary>
        public static string HDBTModelPattern = "Model:(?<name>.*) (?<type>[A-Z]{2})";
        /// <summary>
        /// Everything after "VerMCU:V" on the line becomes the version string.
        /// </summary>
        public static string HDBTMcuPattern = "VerMCU:V(?<version>.*)";
        /// <summary>
        /// The key is expected to be "local" or "remote"; AnalyzeMessage maps it to the Tx or Rx
        /// field depending on HDBTType.
        /// </summary>
        public static string HDBTValensPattern = "Valens (?<key>.*) Ver (?<version>.*)";

        /// <summary>
        /// After the two-letter side and colon come 54 hex digits in fixed widths: chip 2, status
        /// 2, cr 8, four MSE values of 8, four MEC values of 2, then len 2.
        /// </summary>
        public static string HDBTPerfPattern = @"(?<type>[A-Z]{2}):(?<chip>[0-9A-Fa-f]{2})(?<status>[0-9A-Fa-f]{2})(?<cr>[0-9A-Fa-f]{8})(?<mse_a>[0-9A-Fa-f]{8})(?<mse_b>[0-9A-Fa-f]{8})(?<mse_c>[0-9A-Fa-f]{8})(?<mse_d>[0-9A-Fa-f]{8})(?<mec_a>[0-9A-Fa-f]{2})(?<mec_b>[0-9A-Fa-f]{2})(?<mec_c>[0-9A-Fa-f]{2})(?<mec_d>[0-9A-Fa-f]{2})(?<len>[0-9A-Fa-f]{2})";
        #endregion

        #region HDBaseT Information
        /// <summary>
        /// Set from the TYPE reply; it decides which side's version fields are filled and which
        /// performance line supplies the MSE values.
        /// </summary>
        private HDBaseTType m_eHDBTType = HDBaseTType.Unknown;
        public HDBaseTType HDBTType
        {
            get { return m_eHDBTType; }
            set
            {
                if (m_eHDBTType == value)
                    return;

                m_eHDBTType = value;
                OnPropertyChanged("HDBTType");
            }
        }

        private string m_strTxMCUVersion = "-";
        public string TxMCUVersion
        {
            get
            {
                // The version properties show "-" whenever no test is running or the value is
                // empty; AnalyzeMessage empties the other side's version so that it shows "-".
                if (!bStartTest || string.IsNullOrEmpty(m_strTxMCUVersion))
                {
                    return "-";
                }

                return m_strTxMCUVersion;
            }
            set
            {
                if (m_strTxMCUVersion == value)
                    return;

                m_strTxMCUVersion = value;
                OnPropertyChanged("TxMCUVersion");
            }
        }
        private string m_strRxMCUVersion = string.Empty;
        public string RxMCUVersion
        {
            get
            {
                if (!bStartTest || string.IsNullOrEmpty(m_strRxMCUVersion))
                {
                    return "-";
                }

                return m_strRxMCUVersion;
            }
            set
            {
                if (m_strRxMCUVersion == value)
                    return;

                m_strRxMCUVersion = value;
                OnPropertyChanged("RxMCUVersion");
            }
        }
        private string m_strTxValensVersion = "-";
        public string TxValensVersion
        {
            get
            {
                if (!bStartTest || string.IsNullOrEmpty(m_strTxValensVersion))
                {
                    return "-";
                }

                return m_strTxValensVersion;
            }
            set
            {
                if (m_strTxValensVersion == value)
                    return;

                m_strTxValensVersion = value;
                OnPropertyChanged("TxValensVersion");
            }
        }
        private string m_strRxValensVersion = "-";
        public string RxValensVersion
        {
            get
            {
                if (!bStartTest || string.IsNullOrEmpty(m_strRxValensVersion))
                {
                    return "-";
                }

                return m_strRxValensVersion;
            }
            set
            {
                if (m_strRxValensVersion == value)
                    return;

                m_strRxValensVersion = value;
                OnPropertyChanged("RxValensVersion");
            }
        }

        private bool m_bIsHDMI5VOn = false;
        /// <summary>
        /// Raw flag parsed from the TX status byte; the setter notifies IsHDMI5VOn, the text form
        /// that the view binds.
        /// </summary>
        public bool bIsHDMI5VOn
        {
            get
            {
                return m_bIsHDMI5VOn;
            }
            set
            {
                if(m_bIsHDMI5VOn == value)
                    return;

                m_bIsHDMI5VOn = value;
                OnPropertyChanged("IsHDMI5VOn");
            }
        }
        /// <summary>
        /// Reads "-" until a test runs, then "On" or "Off".
        /// </summary>
        public string IsHDMI5VOn
        {
            get
            {
                if (!bStartTest)
                    return "-";

                return BoolToSwitchString(bIsHDMI5VOn);
            }
        }

        private bool m_bIsHDBTLinkOn = false;
        /// <summary>
        /// The setter notifies IsHDBTLinkOn, the text form, rather than its own name.
        /// </summary>
        public bool bIsHDBTLinkOn
        {
            get
            {
                return m_bIsHDBTLinkOn;
            }
            set
            {
                if (m_bIsHDBTLinkOn == value)
                    return;

                m_bIsHDBTLinkOn = value;
                OnPropertyChanged("IsHDBTLinkOn");
            }
        }
        public string IsHDBTLinkOn
        {
            get
            {
                if (!bStartTest)
                    return "-";

                return BoolToSwitchString(bIsHDBTLinkOn);
            }
        }
        private bool m_bIsHPDOn = false;
        /// <summary>
        /// The setter notifies IsHPDOn, the text form, rather than its own name.
        /// </summary>
        public bool bIsHPDOn
        {
            get
            {
                return m_bIsHPDOn;
            }
            set
            {
                if (m_bIsHPDOn == value)
                    return;

                m_bIsHPDOn = value;
                OnPropertyChanged("IsHPDOn");
            }
        }
        public string IsHPDOn
        {
            get
            {
                if (!bStartTest)
                    return "-";

                return BoolToSwitchString(bIsHPDOn);
            }
        }

        private uint m_nTMDSClock = 0;
        /// <summary>
        /// The raw TMDS clock from the cr field of a TX line; the setter notifies the text form
        /// TMDSClock.
        /// </summary>
        public uint nTMDSClock
        {
            get
            {
                return m_nTMDSClock;
            }
            set
            {
                if (m_nTMDSClock == value)
                    return;

                m_nTMDSClock = value;
                OnPropertyChanged("TMDSClock");
            }
        }
        /// <summary>
        /// A cr field of "00000129" gives 297 and shows "297 Mhz"; any value of 65535 or more shows
        /// "-", as does a stopped test.
        /// </summary>
        public string TMDSClock
        {
            get
            {
                if (!bStartTest || nTMDSClock >= ushort.MaxValue)
                    return "-";

                return string.Format("{0} Mhz", nTMDSClock);
            }        
        }

        private uint m_nCableLength = 0;
        /// <summary>
        /// The raw cable length from the len field of a TX line; the setter notifies the text form
        /// CableLength.
        /// </summary>
        public uint nCableLength
        {
            get
            {
                return m_nCableLength;
            }
            set
            {
                if (m_nCableLength == value)
                    return;

                m_nCableLength = value;
                OnPropertyChanged("CableLength");
            }
        }
        public string CableLength
        {
            get
            {
                // A len field of "64" gives 100 and shows "100 meters"; 255 or more shows "-".
                if (!bStartTest || nCableLength >= byte.MaxValue)
                    return "-";

                return string.Format("{0} meters", nCableLength);
            }        
        }

        private uint m_nMSEPairA = 0;
        /// <summary>
        /// Each MSE setter also notifies HasFailure and the matching Result string, because both
        /// are derived from this value.
        /// </summary>
        public uint MSEPairA
        {
            get
            {
                return m_nMSEPairA;
            }
            set
            {
                if (m_nMSEPairA == value)
                    return;

                m_nMSEPairA = value;
                OnPropertyChanged("HasFailure");
                OnPropertyChanged("MSEPairA");
                OnPropertyChanged("MSEPairAResult");
            }
        }
        /// <summary>
        /// The pass threshold for each MSE pair is the default of 15 in UIntToResultString.
        /// </summary>
        public string MSEPairAResult
        {
            get
            {
                if (!bStartTest)
                    return "-";

                return UIntToResultString(MSEPairA);
            }
        }
        private uint m_nMSEPairB = 0;
        public uint MSEPairB
        {
            get
            {
                return m_nMSEPairB;
            }
            set
            {
                if (m_nMSEPairB == value)
                    return;

                m_nMSEPairB = value;
                OnPropertyChanged("HasFailure");
                OnPropertyChanged("MSEPairB");
                OnPropertyChanged("MSEPairBResult");
            }
        }
        public string MSEPairBResult
        {
            get
            {
                if (!bStartTest)
                    return "-";

                return UIntToResultString(MSEPairB);
            }
        }
        private uint m_nMSEPairC = 0;
        public uint MSEPairC
        {
            get
            {
                return m_nMSEPairC;
            }
            set
            {
                if (m_nMSEPairC == value)
                    return;

                m_nMSEPairC = value;
                OnPropertyChanged("HasFailure");
                OnPropertyChanged("MSEPairC");
                OnPropertyChanged("MSEPairCResult");
            }
        }
        public string MSEPairCResult
        {
            get
            {
                if (!bStartTest)
                    return "-";

                return UIntToResultString(MSEPairC);
            }
        }
        private uint m_nMSEPairD = 0;
        public uint MSEPairD
        {
            get
            {
                return m_nMSEPairD;
            }
            set
            {
                if (m_nMSEPairD == value)
                    return;

                m_nMSEPairD = value;
                OnPropertyChanged("HasFailure");
                OnPropertyChanged("MSEPairD");
                OnPropertyChanged("MSEPairDResult");
            }
        }
        public string MSEPairDResult
        {
            get
            {
                if (!bStartTest)
                    return "-";

                return UIntToResultString(MSEPairD);
            }
        }

        private uint m_nVideoBER = 0;
        /// <summary>
        /// Taken from the cr field of an RX line; its result uses a threshold of 6 instead of 15.
        /// </summary>
        public uint VideoBER
        {
            get
            {
                return m_nVideoBER;
            }
            set
            {
                if (m_nVideoBER == value)
                    return;

                m_nVideoBER = value;
                OnPropertyChanged("HasFailure");
                OnPropertyChanged("VideoBER");
                OnPropertyChanged("VideoBERResult");
            }
        }
        public string VideoBERResult
        {
            get
            {
                if (!bStartTest)
                    return "-";

                return UIntToResultString(VideoBER, 6);
            }
        }
        /// <summary>
        /// True when any of the five result strings is "Failure". When no test runs every result is
        /// "-", so this stays false.
        /// </summary>
        public bool HasFailure
        {
            get
            {
                if (MSEPairAResult.Equals("Failure") ||
                    MSEPairBResult.Equals("Failure") ||
                    MSEPairCResult.Equals("Failure") ||
                    MSEPairDResult.Equals("Failure") ||
                    VideoBERResult.Equals("Failure"))
                {
                    return true;
                }

                return false;
            }
        }

        private bool m_bEnableMonitor = false;
        /// <summary>
        /// Only shows or hides the monitor chart; Uninitialize turns it off on every disconnect.
        /// </summary>
        public bool EnableMonitor
        {
            get 
            { 
                return m_bEnableMonitor; 
            }
            set 
            { 
                if (m_bEnableMonitor == value)
                    return;

                m_bEnableMonitor = value;
                if (m_bEnableMonitor)
                {
                    m_vmMonitor.MonitorVisibility = Visibility.Visible;
                }
                else
                {
                    m_vmMonitor.MonitorVisibility = Visibility.Collapsed;
                }
                OnPropertyChanged("EnableMonitor");
            }
        }

        private bool m_bStartTest = false;
        /// <summary>
        /// The field is set before FireTest so that the "-" checks in the getters already see the
        /// new state while FireTest runs; if FireTest cannot connect the field goes back to false.
        /// RefreshMainPropertys then updates the enable flags.
        /// </summary>
        public bool bStartTest
        {
            get
            {
                return m_bStartTest;
            }
            set
            {
                if (m_bStartTest == value)
                    return;

                m_bStartTest = value;
                if (!FireTest(value))
                {
                    m_bStartTest = false;
                }

                RefreshMainPropertys();
                OnPropertyChanged("bStartTest");
            }
        }
        /// <summary>
        /// Test, update and debug each require the other two to be off, and IsEnableConnect
        /// requires all three off, so the view offers one mode at a time.
        /// </summary>
        public bool IsEnableTest
        {
            get
            {
                return !m_bStartUpdate && !m_bStartDebug;
            }
        }
        /// <summary>
        /// 255 is tested first, so it reads "Error" even though it exceeds the threshold, and
        /// 0xFFFFFFFF reads "-". Otherwise, with the default threshold of 15, a value of 10 gives
        /// "Failure" and 20 gives "Pass"; with a threshold of 6 a value of 5 fails.
        /// </summary>
        private string UIntToResultString(uint value, uint threshold = 15)
        {
            if(byte.MaxValue == value)
            {
                return "Error";
            }
            if(uint.MaxValue == value)
            {
                return "-";
            }
            else if(value < threshold)
            {
                return "Failure";
            }

            return "Pass";
        }

        /// <summary>
        /// Maps a status flag to the "On" or "Off" text shown in the view.
        /// </summary>
        private string BoolToSwitchString(bool value)
        {
            if (!value)
            {
                return "Off";
            }

            return "On";
        }
        #endregion

        #region UpdateFW
        /// <summary>
        /// Only the file part of FWFilePath; the FWFilePath setter raises this change.
        /// </summary>
        public string FWFileName
        {
            get
            {
                return System.IO.Path.GetFileName(FWFilePath);
            }
        }

        private string m_strFWFilePath = string.Empty;
        public string FWFilePath
        {
            get
            {
                return m_strFWFilePath;
            }
            set
            {
                if (m_strFWFilePath == value)
                    return;

                m_strFWFilePath = value;
                // Choosing another file clears any earlier progress and message through the IDLE
                // case of SetUpdateMessage.
                SetUpdateMessage(FWUpdateMsg.IDLE);
                OnPropertyChanged("FWFileName");
            }
        }

        private string m_strUpdateMessage = string.Empty;
        public string UpdateMessage
        {
            get
            {
                return m_strUpdateMessage;
            }
            set
            {
                if (m_strUpdateMessage == value)
                    return;

                m_strUpdateMessage = value;
                OnPropertyChanged("UpdateMessage");
            }
        }
        private int m_nUpdateProgress = 0;
        /// <summary>
        /// A negative value resets progress to 0 and clears the message. Other values are capped at
        /// 100, but the message is formatted with the value as passed, so 120 stores 100 and
        /// formats 120.
        /// </summary>
        public int UpdateProgress
        {
            get
            {
                return m_nUpdateProgress;
            }
            set
            {
                if (m_nUpdateProgress == value)
                    return;

                if(value < 0)
                {
                    m_nUpdateProgress = 0;
                    UpdateMessage = string.Empty;
                }
                else
                {
                    m_nUpdateProgress = value > 100 ? 100 : value;
                    UpdateMessage = string.Format(EnumHelper.GetEnumDescription(FWUpdateMsg.PROGRESS), value); 
                }

                OnPropertyChanged("UpdateProgress");
            }
        }

        private bool m_bStartUpdate = false;
        /// <summary>
        /// Only a change to true contacts the device, through FireUpdate; a change to false just
        /// updates the flags. SetUpdateMessage, FireUpdate failures and the end states set it back
        /// to false.
        /// </summary>
        public bool bStartUpdate
        {
            get
            {
                return m_bStartUpdate;
            }
            set
            {
                if (m_bStartUpdate == value)
                    return;

                m_bStartUpdate = value;
                if (m_bStartUpdate)
                {
                    // Clears the previous run's message and progress before a new attempt.
                    SetUpdateMessage(FWUpdateMsg.IDLE);
                    if (!FireUpdate())
                    {
                        m_bStartUpdate = false;
                    }
                }

                RefreshMainPropertys();
                OnPropertyChanged("bStartUpdate");
            }
        }
        public bool IsEnableUpdate
        {
            get
            {
                return !m_bStartTest && !m_bStartDebug;
            }
        }
        #endregion

        #region Debug
        private string m_strDebugLog = string.Empty;
        public string DebugLog
        {
            get
            {
                return m_strDebugLog;
            }
            set
            {
                if (m_strDebugLog == value)
                    return;

                m_strDebugLog = value;
                OnPropertyChanged("DebugLog");
            }
        }

        private string m_strDebugCommand = string.Empty;
        public string DebugCommand
        {
            get
            {
                return m_strDebugCommand;
            }
            set
            {
                if (m_strDebugCommand == value)
                    return;

                m_strDebugCommand = value;
                OnPropertyChanged("DebugCommand");
            }
        }

        private bool m_bStartDebug = false;
        /// <summary>
        /// Same pattern as bStartTest: the field is set first, FireDebug sends DEBUG_ON or
        /// DEBUG_OFF, and a failed connection reverts the field to false.
        /// </summary>
        public bool bStartDebug
        {
            get
            {
                return m_bStartDebug;
            }
            set
            {
                if (m_bStartDebug == value)
                    return;

                m_bStartDebug = value;
                if (!FireDebug(value))
                {
                    m_bStartDebug = false;
                }

                RefreshMainPropertys();
                OnPropertyChanged("bStartDebug");
            }
        }

        public bool IsEnableDebug
        {
            get
            {
                return !m_bStartTest && !m_bStartUpdate;
            }
        }
        #endregion

        #region Connection
        private ObservableCollection<string> m_obcComPorts = new ObservableCollection<string>();
        /// <summary>
        /// Kept in step with the system's ports by RefreshComPort and by plug events in
        /// RefreshDevice.
        /// </summary>
        public ObservableCollection<string> obcComPorts
        {
            get
            {
                return m_obcComPorts;
            }
            set
            {
                if (m_obcComPorts == value)
                    return;

                m_obcComPorts = value;
                OnPropertyChanged("obcComPorts");
            }
        }

        private string m_strConnectedPort = string.Empty;
        /// <summary>
        /// The port the live controller was opened on, empty while disconnected. Connect compares
        /// it with ComPort to decide whether to reopen, and RefreshDevice compares it to detect
        /// that the live port was unplugged.
        /// </summary>
        private string m_strComPort = string.Empty;
        public string ComPort
        {
            get
            {
                return m_strComPort;
            }
            set
            {
                if (m_strComPort == value)
                    return;

                m_strComPort = value;
                OnPropertyChanged("ComPort");
            }
        }
        /// <summary>
        /// When set, the next opening of the port drop-down rescans the ports once, and the flag is
        /// then cleared.
        /// </summary>
        public bool DoRefreshComPort
        {
            get;
            set;
        }

        private bool m_bIsDropDownOpen = false;
        public bool IsDropDownOpen
        {
            get
            {
                return m_bIsDropDownOpen;
            }
            set
            {
                if (m_bIsDropDownOpen == value)
                    return;

                m_bIsDropDownOpen = value;
                if(m_bIsDropDownOpen && DoRefreshComPort)
                {
                    RefreshComPort();
                    DoRefreshComPort = false;
                }

                OnPropertyChanged("IsDropDownOpen");
            }
        }

        private bool m_bStartConnect = false;
        /// <summary>
        /// false runs Disconnect. true first refuses a port already marked in the registry, then
        /// clears m_eConnectError and connects. A failed Connect, or an error recorded while
        /// connecting such as NO_SUPPORT from the Title setter, is reported, and the property is
        /// reset through its own setter so Disconnect runs.
        /// </summary>
        public bool bStartConnect
        {
            get
            {
                return m_bStartConnect;
            }
            set
            {
                if (m_bStartConnect == value)
                    return;

                m_bStartConnect = value;
                if (!m_bStartConnect)
                {
                    Disconnect();
                }
                else
                {
                    if (CheckRegistryExist(ComPort))
                    {
                        OnErrorOccured(ErrorMsg.OCCUPY_COMPORT);
                        m_bStartConnect = false;
                        // The refusal returns before the change notification, so the field is
                        // simply left false.
                        return;
                    }

                    m_eConnectError = ErrorMsg.NO_ERROR;
                    if(!Connect() || (ErrorMsg.NO_ERROR != m_eConnectError))
                    {
                        OnErrorOccured(m_eConnectError);
                        // The property is used here rather than the field so that the false
                        // branch, and with it Disconnect, runs.
                        bStartConnect = false;
                    }
                }

                OnPropertyChanged("bStartConnect");
            }
        }

        /// <summary>
        /// Connecting is only offered while no test, update or debug mode is active.
        /// </summary>
        public bool IsEnableConnect
        {
            get
            {
                return !m_bStartTest && !m_bStartUpdate && !m_bStartDebug;
            }
        }

        /// <summary>
        /// Rescans the ports without rebuilding the list: entries that are gone are removed,
        /// walking backwards so removals don't shift unvisited items, and new ports are appended.
        /// With no ports at all the list is emptied. A default port is chosen only when nothing is
        /// connected and none is selected.
        /// </summary>
        public void RefreshComPort()
        {
            PrintLog.Log("[RefreshComPort] +");

            string[] ports = ComPortHelper.GetPortNames();
            if (ports.Count() <= 0)
            {
                PrintLog.Log("[RefreshComPort] Cannot find any ComPort");
                this.obcComPorts.Clear();
            }
            else
            {
                for (int i = obcComPorts.Count() - 1; i >= 0; i--)
                {
                    string tmp = obcComPorts[i];
                    if (!ports.Contains(tmp))
                    {
                        obcComPorts.Remove(tmp);
                    }
                }
                for (int i = ports.Count() - 1; i >= 0; i--)
                {
                    string tmp = ports[i];
                    if (!this.obcComPorts.Contains(tmp))
                    {
                        this.obcComPorts.Add(tmp);
                    }
                }
            }

            // set initial comport
            if (!IsConnected && string.IsNullOrEmpty(ComPort))
            {
                if (obcComPorts != null && obcComPorts.Count > 0)
                {
                    ComPort = obcComPorts[0];
                }
            }

            PrintLog.Log("[RefreshComPort] -");
        }

        /// <summary>
        /// Handles device arrival and removal notifications, given as a plug-in flag, a broadcast
        /// device type and a name. During a firmware update, port and volume events advance
        /// m_eUpdateState through COM port out, disk in, disk out and COM port in. Otherwise the
        /// events just keep the port list and the connection in step. An event without a name is
        /// ignored.
        /// </summary>
        public void RefreshDevice(bool plugin, uint type, string devname)
        {
            PrintLog.Log("[RefreshDevice] +");
            PrintLog.Log("[RefreshDevice] plugin = {0}, type = {1}, name = {2}", plugin, type, devname);

            // input device not in port mode
            if (string.IsNullOrEmpty(devname))
                return;

            if ((uint)Win32Constants.BroadcastType.DBT_DEVTYP_PORT == type)
            {
                PrintLog.Log("[RefreshDevice] DBT_DEVTYP_PORT");

                // Treated as an update step only for the selected port, while UPDATE_ALL is
                // current, while m_eCurUpdate lies between IDLE and SUCCEED in enum order, and
                // while the DISK_MODE bit is clear in m_eUpdateState.
                if(devname.Equals(ComPort) && (AT_VS_CMD.UPDATE_ALL == m_eCurCommand) &&
                    (FWUpdateMsg.IDLE < m_eCurUpdate) && (FWUpdateMsg.SUCCEED > m_eCurUpdate) && !Convert.ToBoolean(DeviceUpdateState.DISK_MODE & m_eUpdateState))
                {
                    PrintLog.Log("[RefreshDevice] It's update state");
                    // disk mode -> comport mode
                    if(plugin && DeviceUpdateState.DISK_OUT == m_eUpdateState)
                    {
                        // back in comport mode
                        m_eUpdateState = DeviceUpdateState.COMPORT_IN;
                        // The port is back after the disk phase, so the app reconnects. It then
                        // cancels the copy worker and sets m_evUpdate so the worker's wait ends,
                        // the worker sees the cancellation, and UpdateCompleted runs the
                        // verification.
                        Connect();
                        if (m_bwUpdate != null)
                        {
                            m_bwUpdate.CancelAsync();
                            m_evUpdate.Set();
                        }
                    }
                    // comport mode -> disk mode
                    else if(!plugin && DeviceUpdateState.NONE == m_eUpdateState)
                    {
                        // ready to switch to disk mode
                        m_eUpdateState = DeviceUpdateState.COMPORT_OUT;
                        // The port vanished at the start of an update. Nothing more happens until
                        // the disk volume arrives and matches COMPORT_OUT.
                        PrintLog.Log("[RefreshDevice] Device is changed from comport to disk");
                    }
                }
                else
                {
                    PrintLog.Log("[RefreshDevice] It's device change state");
                    // Outside an update, a plugged port is added to the list if it is new.
                    if(plugin && !obcComPorts.Contains(devname))
                    {
                        obcComPorts.Add(devname);
                    }
                    else if(!plugin && obcComPorts.Contains(devname))
                    {
                        if(bStartConnect)
                        {
                            // The live port was unplugged, so the app drops the connection,
                            // removes the port and reports the loss.
                            if (devname.Equals(m_strConnectedPort))
                            {
                                bStartConnect = false;
                                obcComPorts.Remove(devname);
                                OnErrorOccured(ErrorMsg.LOSS_COMPORT);
                            }
                            else if (!devname.Equals(ComPort))
                            {
                                // A port that is neither live nor selected is simply removed.
                                obcComPorts.Remove(devname);
                            }
                            else
                            {
                                // The selected port differs from the live one here and stays
                                // listed; nothing else changes.
                                PrintLog.Log("[RefreshDevice] It's workround.");
                            }
                        }
                        else
                        {
                            obcComPorts.Remove(devname);
                        }
                    }
                }
            }
            else if ((uint)Win32Constants.BroadcastType.DBT_DEVTYP_VOLUME == type)
            {
                PrintLog.Log("[RefreshDevice] DBT_DEVTYP_VOLUME");

                // Volume events only count as update steps under the same command and progress
                // conditions as port events.
                if (AT_VS_CMD.UPDATE_ALL == m_eCurCommand && ((FWUpdateMsg.IDLE < m_eCurUpdate) && (FWUpdateMsg.SUCCEED > m_eCurUpdate)))
                {
                    PrintLog.Log("[RefreshDevice] It's update state");
                    
                    // comport mode -> disk mode, copy the firmware to the disk
                    if (plugin && DeviceUpdateState.COMPORT_OUT == m_eUpdateState)
                    {
                        // The disk arrived after the port left. The app records the drive and
                        // builds the target path from the drive name and the firmware file name,
                        // so drive "E" and "fw.bin" give "E:\fw.bin". The worker then starts, but
                        // only if it is not already busy.
                        m_eUpdateState = DeviceUpdateState.DISK_IN;
                        m_strUpdateDrive = devname;
                        string destfile = string.Format("{0}:\\{1}", devname, System.IO.Path.GetFileName(this.FWFilePath));
                        if ((this.m_bwUpdate != null) && !this.m_bwUpdate.IsBusy)
                        {
                            this.m_bwUpdate.RunWorkerAsync(destfile);
                        }
                    }
                    // RX disk is back, stop waiting
                    else if (plugin && DeviceUpdateState.DISK_OUT == m_eUpdateState && devname.Equals(m_strUpdateDrive) && HDBaseTType.RX == HDBTType)
                    {
                        // RX only: the same drive came back after leaving, so the app resets the
                        // state and cancels and wakes the worker so the update can complete.
                        m_eUpdateState = DeviceUpdateState.NONE;
                        m_strUpdateDrive = string.Empty;
                        if (m_bwUpdate != null)
                        {
                            m_bwUpdate.CancelAsync();
                            m_evUpdate.Set();
                        }
                    }
                    // disk mode -> comport mode
                    else if (!plugin && DeviceUpdateState.DISK_IN == m_eUpdateState && devname.Equals(m_strUpdateDrive))
                    {
                        // ready to switch to comport mode
                        m_eUpdateState = DeviceUpdateState.DISK_OUT;
                        // For RX the drive name is kept so the branch above can recognise the
                        // drive when it returns; other types forget it.
                        if (HDBaseTType.RX != HDBTType)
                        {
                            m_strUpdateDrive = string.Empty;
                        }
                        PrintLog.Log("[RefreshDevice] Device is changed from disk to comport");
                    }
                }
                // remove disk, confirm remain drive event
                else if (!plugin && devname.Equals(m_strUpdateDrive))
                {
                    // Outside an update, removal of the remembered drive clears it. If a
                    // connection is open, it is dropped, the selected port is removed and the loss
                    // is reported.
                    m_strUpdateDrive = string.Empty;
                    // remove COMPort if workround as DISK
                    if(bStartConnect)
                    {
                        bStartConnect = false;
                        obcComPorts.Remove(ComPort);
                        OnErrorOccured(ErrorMsg.LOSS_COMPORT);
                    }
                }
            }

            PrintLog.Log("[RefreshDevice] -");
        }

        private string m_strUpdateDrive = string.Empty;
        /// <summary>
        /// Set by OnConnectionChanged; Connect waits on it for up to 60 seconds.
        /// </summary>
        private AutoResetEvent m_evConnect = new AutoResetEvent(false);

        /// <summary>
        /// Decides how AnalyzeMessage reads incoming lines. SetCommand sets it, and Uninitialize
        /// and RefreshDevice check it for UPDATE_ALL.
        /// </summary>
        AT_VS_CMD m_eCurCommand = AT_VS_CMD.IDLE;
        /// <summary>
        /// Set by AnalyzeMessage when the expected reply has been parsed; Initialize and SetCommand
        /// wait on it for up to 10 seconds.
        /// </summary>
        private AutoResetEvent m_evCommand = new AutoResetEvent(false);
        /// <summary>
        /// Wakes UpdateDoWork from its 8-second waits when RefreshDevice cancels the copy.
        /// </summary>
        private AutoResetEvent m_evUpdate = new AutoResetEvent(false);
        /// <summary>
        /// Supplies the elapsed milliseconds used as the x value of each monitor point.
        /// </summary>
        private Stopwatch m_swMonitor = new Stopwatch();
        /// <summary>
        /// Step of the COM port and disk switching during an update, advanced only by RefreshDevice
        /// and reset to NONE by AnalyzeMessage and UpdateCompleted.
        /// </summary>
        private DeviceUpdateState m_eUpdateState;
        #endregion

        #region Working
        public MainViewModel()
        {
            // get app name and version
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            m_strAppName = asm.GetName().Name;

            // get file version
            m_strAppVersion = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion;

            // get supproted device
            var resM = new System.Resources.ResourceManager("HDBaseTApp.Properties.Resources", asm);
            // A count of "3" reads SupportedDevice_1 to SupportedDevice_3 and skips empty entries;
            // a missing count converts to 0, which leaves the list empty so every model is
            // rejected by Title.
            int nCnt = Convert.ToInt32(resM.GetString("SupportedDeviceNum"));
            for (int nIdx = 1; nIdx <= nCnt; nIdx++)
            {
                string devname = resM.GetString(string.Format("SupportedDevice_{0}", nIdx));
                if (!string.IsNullOrEmpty(devname))
                {
                    m_listSupportedDevice.Add(devname);
                } 
            }

            // The worker must exist before any update can start, and the first port scan also
            // picks the default port.
            InitBackgroundWorker();
            RefreshComPort();
        }

        /// <summary>
        /// Disconnect runs first, which also removes the port's registry mark, and only then is the
        /// worker torn down.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            UninitBackgroundWorker();
        }


        #region Show on MessageBox
        public event MessageHandler ShowErrorPrompt;
        /// <summary>
        /// Turns the enum into its description text for the prompt; without a subscriber nothing is
        /// shown.
        /// </summary>
        private void OnErrorOccured(ErrorMsg msg)
        {
            if (ShowErrorPrompt != null)
            {
                ShowErrorPrompt(this, EnumHelper.GetEnumDescription(msg));
            }
        }

        private void OnMessageShowing(string msg)
        {
            if (ShowErrorPrompt != null)
            {
                ShowErrorPrompt(this, msg);
            }
        }
        #endregion

        #region Command
        /// <summary>
        /// False while no controller exists; after that it follows the controller's own state.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (m_oController == null)
                    return false;
                return m_oController.IsConnected;
            }
        }

        private Controller m_oController = null;
        private ErrorMsg m_eConnectError = ErrorMsg.NO_ERROR;
        /// <summary>
        /// Fails with NO_COMPORT when no port is chosen. When already connected to the selected
        /// port it returns at once without querying the device again. Otherwise it drops any old
        /// controller, opens a new RS232 link at 115200 baud, waits for a connection event and runs
        /// Initialize, whose result becomes the return value.
        /// </summary>
        public bool Connect()
        {
            if (string.IsNullOrEmpty(ComPort))
            {
                m_eConnectError = ErrorMsg.NO_COMPORT;
                return false;
            }

            // reconnect
            if (!IsConnected || !ComPort.Equals(m_strConnectedPort))
            {
                Disconnect();

                m_oController = new RS232Ctrl();
                // Handlers are attached before Connect so that the first connection event cannot
                // be missed.
                m_oController.ReceiverHandler += OnReceiveMessage;
                m_oController.ConnectionHandler += OnConnectionChanged;
                m_oController.Connect(ComPort, (int)BAUD_RATE.RATE_115200);

                // wait event
                m_evConnect.WaitOne(60000);

                // Any connection event, connected or not, releases the wait, so the outcome is
                // read from IsConnected.
                if (m_oController.IsConnected)
                {
                    return Initialize();
                }
                else
                {
                    m_eConnectError = ErrorMsg.NO_RESPOND;
                }
            }

            return m_oController.IsConnected;
        }

        /// <summary>
        /// First quiets any activity the previous command may have left running on the device
        /// (performance output or debug output). It then records the port and marks it in the
        /// registry, and sends TYPE, waiting up to 10 seconds for AnalyzeMessage to recognise a
        /// model line. IDLE is set at the end so later replies are not parsed as TYPE.
        /// </summary>
        private bool Initialize()
        {
            if (AT_VS_CMD.HDBT_PERF_START == m_eCurCommand)
            {
                SetCommand(AT_VS_CMD.HDBT_PERF_STOP);
            }
            else if (AT_VS_CMD.DEBUG_ON == m_eCurCommand)
            {
                SetCommand(AT_VS_CMD.DEBUG_OFF);
            }
            else if (AT_VS_CMD.UPDATE_ALL == m_eCurCommand)
            {
                SetCommand(AT_VS_CMD.TYPE);
            }

            m_strConnectedPort = ComPort;
            WriteRegistry(m_strConnectedPort, "using");

            SetUpdateMessage(FWUpdateMsg.IDLE);

            // Clears a signal left by an earlier reply, which would otherwise release the wait
            // below at once.
            this.m_evCommand.Reset();
            SetCommand(AT_VS_CMD.TYPE);
            bool bSucc = this.m_evCommand.WaitOne(10000);
            if (!bSucc)
            {
                m_eConnectError = ErrorMsg.NO_RESPOND;
            }

            SetCommand(AT_VS_CMD.IDLE);
            return bSucc;
        }

        /// <summary>
        /// Any change of connection state releases the wait in Connect.
        /// </summary>
        private void OnConnectionChanged(object sender, bool bConnected)
        {
            PrintLog.Log("Connection = {0}", bConnected ? "Connect" : "Disconnect");
            m_evConnect.Set();
        }

        /// <summary>
        /// Every reply is logged and parsed. The raw text is also appended to DebugLog while debug
        /// mode is on or after a command was typed by hand.
        /// </summary>
        private void OnReceiveMessage(object sender, string strMessage)
        {
            PrintLog.Log("{0}", strMessage);
            AnalyzeMessage(strMessage);

            // for manual debug
            if (CanManualDebug || bStartDebug)
            {
                DebugLog += strMessage;
            }
        }

        /// <summary>
        /// Uninitialize runs while the controller still exists, so switching test and debug off can
        /// still send the stop commands through Connect and SetCommand before the link is closed
        /// and the handlers are detached.
        /// </summary>
        public void Disconnect()
        { 
            Uninitialize();

            if(m_oController != null)
            {
                PrintLog.Log("Disconnect +");
                m_oController.Disconnect();
                m_oController.ReceiverHandler -= OnReceiveMessage;
                m_oController.ConnectionHandler -= OnConnectionChanged;
                m_oController = null;
                PrintLog.Log("Disconnect -");
            }
        }
        /// <summary>
        /// Resets the shown state for a disconnect. During UPDATE_ALL the title, device type and
        /// update message are kept, because the update reconnects to the same device and
        /// RefreshDevice and UpdateCompleted still need HDBTType. The registry mark is removed and
        /// the connected port is forgotten.
        /// </summary>
        private void Uninitialize()
        {
            // stop the monitor
            if (m_swMonitor.IsRunning)
            {
                m_swMonitor.Stop();
            }
            EnableMonitor = false;

            bStartTest = false;
            RefreshTestPropertys();

            if (AT_VS_CMD.UPDATE_ALL != m_eCurCommand)
            {
                Title = string.Empty;
                HDBTType = HDBaseTType.Unknown;

                SetUpdateMessage(FWUpdateMsg.IDLE);
            }

            CanManualDebug = false;
            bStartDebug = false;

            WriteRegistry(m_strConnectedPort, null);
            m_strConnectedPort = string.Empty;
        }

        /// <summary>
        /// Mark the port as in use in the registry. If value is null then delete the mark.
        /// </summary>
        private void WriteRegistry(string name, string value = null)
        {
            // Values are stored under HKCU\Software\HDBTAnalyzer and named after the port.
            // Deleting a value that is not there is tolerated, and any other error is only logged.
            try
            {
                using (RegistryKey swkey = Registry.CurrentUser.OpenSubKey("Software", true))
                {
                    using (RegistryKey key = swkey.CreateSubKey(@"HDBTAnalyzer"))
                    {
                        if (String.IsNullOrEmpty(value))
                        {
                            key.DeleteValue(name, false);
                        }
                        else
                        {
                            key.SetValue(name, value);
                        }

                        key.Close();
                    }

                    swkey.Close();
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Port names match case-insensitively. When the key does not exist yet, OpenSubKey yields
        /// null and the resulting exception is caught, so the result is false.
        /// </summary>
        private bool CheckRegistryExist(string name)
        {
            bool bExist = false;

            try
            {
                string sub_path = @"Software\HDBTAnalyzer";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(sub_path, true))
                {
                    if (key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        bExist = true;
                    }

                    key.Close();
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("Exception: {0}", ex.Message);
            }

            return bExist;
        }

        private bool m_bCanManualDebug = false;
        /// <summary>
        /// Set once a command is typed by hand, so that replies keep flowing into DebugLog until
        /// Uninitialize clears it.
        /// </summary>
        public bool CanManualDebug
        {
            get
            {
                return m_bCanManualDebug;
            }
            set
            {
                if (m_bCanManualDebug == value)
                    return;

                m_bCanManualDebug = value;
                OnPropertyChanged("CanManualDebug");
            }
        }
        /// <summary>
        /// Sends the typed text and clears the box; nothing is sent while disconnected, and the
        /// text is then kept.
        /// </summary>
        public void SendCommand()
        {
            if (string.IsNullOrEmpty(DebugCommand))
                return;

            if (IsConnected)
            {
                this.CanManualDebug = true;
                this.m_oController.Send(DebugCommand);
                DebugCommand = string.Empty;
            }
        }

        public void SendCommand(string cmd)
        {
            if (IsConnected)
            {
                this.m_oController.Send(cmd);
            }
        }

        /// <summary>
        /// The enum's description text is the command sent. Extra text is appended after a space,
        /// so HDBT_PERF_START with "out 1 300" sends that description followed by " out 1 300".
        /// </summary>
        public void SendCommand(System.Enum value, string extra = null)
        {
            if (IsConnected)
            {
                string cmd = string.Empty;

                if (!string.IsNullOrEmpty(extra))
                {
                    cmd = string.Format("{0} {1}", value.GetEnumDescription(), extra);
                }
                else
                {
                    cmd = value.GetEnumDescription();
                }

                this.m_oController.Send(cmd);
            }
        }
        /// <summary>
        /// Resets the reply counter and makes cmd the command AnalyzeMessage expects. Version and
        /// verify queries block for up to 10 seconds for their reply and then return to IDLE.
        /// Performance start stays current so the streamed lines keep being parsed. Stop commands
        /// pause briefly and return to IDLE. IDLE only stops parsing, and other commands such as
        /// TYPE, UPDATE_ALL and DEBUG_ON stay current after sending.
        /// </summary>
        private void SetCommand(AT_VS_CMD cmd)
        {
            m_nReceivedCount = 0;
            m_eCurCommand = cmd;

            switch (cmd)
            {
                case AT_VS_CMD.MCU_VERSION:
                case AT_VS_CMD.VALENS_VERSION:
                case AT_VS_CMD.REVER:
                    {
                        SendCommand(cmd);

                        m_evCommand.WaitOne(10000);
                        m_eCurCommand = AT_VS_CMD.IDLE;
                    }
                    break;
                case AT_VS_CMD.HDBT_PERF_START: SendCommand(cmd, "out 1 300"); break;
                case AT_VS_CMD.HDBT_PERF_STOP:
                case AT_VS_CMD.DEBUG_OFF:
                    {
                        SendCommand(cmd);

                        // wait 0.6sec to prevent AT command dropped by MCU
                        System.Threading.Thread.Sleep(600);
                        m_eCurCommand = AT_VS_CMD.IDLE;
                    }
                    break;
                case AT_VS_CMD.IDLE: break;
                default: SendCommand(cmd); break;
            }
        }
        #endregion

        #region Monitoring
        /// <summary>
        /// Connect does nothing when already on the selected port. Starting queries the MCU and
        /// Valens versions, each blocking until answered or timed out, then begins the performance
        /// stream. Stopping sends the stop command. The result is false only if no connection can
        /// be made.
        /// </summary>
        private bool FireTest(bool bFire)
        {
            if (!Connect())
                return false;

            if (bFire)
            {
                SetCommand(AT_VS_CMD.MCU_VERSION);
                SetCommand(AT_VS_CMD.VALENS_VERSION);
                SetCommand(AT_VS_CMD.HDBT_PERF_START);
            }
            else
            {
                SetCommand(AT_VS_CMD.HDBT_PERF_STOP);
            }

            return true;
        }
        #endregion

        #region FW update
        /// <summary>
        /// Text the device prints as it leaves COM port mode for the update; AnalyzeMessage
        /// disconnects when it sees this text.
        /// </summary>
        public static string HDBTUpdatePattern = "USB Device Update";
        /// <summary>
        /// Verification reply; a code of 7 means the update succeeded.
        /// </summary>
        public static string HDBTReverPattern = "Rever:(?<code>.*)";

        /// <summary>
        /// Needs an existing firmware file and a working connection. UPDATE_ALL then stays the
        /// current command for the whole update, which RefreshDevice and Uninitialize rely on.
        /// </summary>
        private bool FireUpdate()
        {
            if (string.IsNullOrEmpty(FWFilePath) || !File.Exists(FWFilePath))
            {
                OnErrorOccured(ErrorMsg.NO_FW_FILE);
                return false;
            }

            if (!Connect())
                return false;

            SetUpdateMessage(FWUpdateMsg.START);
            SetCommand(AT_VS_CMD.UPDATE_ALL);

            return true;
        }
        /// <summary>
        /// The last message passed to SetUpdateMessage. RefreshDevice compares it by enum order to
        /// decide whether an update is in progress, and UpdateCompleted retries while it is
        /// PROGRESS.
        /// </summary>
        FWUpdateMsg m_eCurUpdate = FWUpdateMsg.IDLE;

        /// <summary>
        /// IDLE clears progress and message through a negative progress. SUCCEED, FAILED, FINISHED
        /// and ERROR end the update, and FAILED and FINISHED also drop the connection. The message
        /// is recorded after the switch, so a nested IDLE from the Disconnect path cannot overwrite
        /// it.
        /// </summary>
        private void SetUpdateMessage(FWUpdateMsg msg, int value = 0)
        {
            switch (msg)
            {
                case FWUpdateMsg.IDLE:      UpdateProgress = -1; break;
                case FWUpdateMsg.START:     UpdateMessage = EnumHelper.GetEnumDescription(msg); break;
                case FWUpdateMsg.PROGRESS:  UpdateProgress = value; break;
                case FWUpdateMsg.SUCCEED:
                case FWUpdateMsg.FAILED:
                    {
                        UpdateMessage = EnumHelper.GetEnumDescription(msg);
                        bStartUpdate = false;
                        if (FWUpdateMsg.FAILED == msg)
                        {
                            bStartConnect = false;
                        }
                    }
                    break;
                case FWUpdateMsg.FINISHED:
                    {
                        UpdateMessage = EnumHelper.GetEnumDescription(msg);
                        bStartUpdate = false;
                        // switch to disk state, then need reconnect
                        bStartConnect = false;

                        OnMessageShowing("Please switch to COM port mode, and reconnect.");
                    }
                    break;
                case FWUpdateMsg.ERROR:
                    {
                        // The description is used as a format string, with the code filled in; -1
                        // and -2 come from UpdateCompleted, other codes from the verify reply.
                        UpdateMessage = string.Format(EnumHelper.GetEnumDescription(msg), value);
                        bStartUpdate = false;
                    }
                    break;
            }

            m_eCurUpdate = msg;
        }

        private BackgroundWorker m_bwUpdate = null;
        /// <summary>
        /// Created once, with cancellation and progress reports enabled; UninitBackgroundWorker
        /// reverses this.
        /// </summary>
        private void InitBackgroundWorker()
        {
            if (m_bwUpdate == null)
            {
                m_bwUpdate = new BackgroundWorker();
                m_bwUpdate.WorkerSupportsCancellation = true;
                m_bwUpdate.WorkerReportsProgress = true;
                m_bwUpdate.DoWork += UpdateDoWork;
                m_bwUpdate.ProgressChanged += UpdateProgressChanged;
                m_bwUpdate.RunWorkerCompleted += UpdateCompleted;
            }
        }

        /// <summary>
        /// An exception in the copy ends with ERROR -2. Otherwise, including after a cancellation,
        /// progress is set to 100. RX then finishes and asks for a manual reconnect. For TX the
        /// result is verified while connected, and with no connection the update counts as FAILED.
        /// The update state is reset in every case.
        /// </summary>
        private void UpdateCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                PrintLog.Log("Exception: {0}", e.Error.Message);

                SetCommand(AT_VS_CMD.IDLE);
                SetUpdateMessage(FWUpdateMsg.ERROR, -2);
            }
            else
            {
                SetUpdateMessage(FWUpdateMsg.PROGRESS, 100); 

                // for Tx, verify result
                if (HDBaseTType.RX == HDBTType)
                {
                    SetUpdateMessage(FWUpdateMsg.FINISHED);
                }
                else
                {
                    if (IsConnected)
                    {
                        // The loop sends REVER while the message is still PROGRESS: nRetry goes 3
                        // to 2, 1, 0 and -1, so at most four queries are sent, each waiting up to
                        // 10 seconds, before ERROR -1.
                        int nRetry = 3;
                        do { SetCommand(AT_VS_CMD.REVER); nRetry--; }
                        while (FWUpdateMsg.PROGRESS == m_eCurUpdate && nRetry >= 0);

                        if (FWUpdateMsg.PROGRESS == m_eCurUpdate)
                        {
                            SetUpdateMessage(FWUpdateMsg.ERROR, -1);
                        }
                    }
                    else
                    {
                        SetCommand(AT_VS_CMD.IDLE);
                        SetUpdateMessage(FWUpdateMsg.FAILED);
                    }
                }
            }

            m_eUpdateState = DeviceUpdateState.NONE;
        }

        private void UpdateProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            SetUpdateMessage(FWUpdateMsg.PROGRESS, e.ProgressPercentage); 
        }

        /// <summary>
        /// Copies the firmware to the drive path given as argument, then counts progress up slowly
        /// while the device installs it. The loop ends at 100 percent or on cancellation, and any
        /// exception is logged and rethrown so UpdateCompleted receives it as e.Error.
        /// </summary>
        private void UpdateDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                string strDestFile = (string)e.Argument;

                // instance of the FileInfo for our file
                FileInfo fi = new FileInfo(FWFilePath);
                int nPercent = 0;
                bool bFirst = true;
                while (true)
                {
                    if (m_bwUpdate.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    else
                    {
                        if (bFirst)
                        {
                            // A 3-second pause comes before the first write to the new drive.
                            System.Threading.Thread.Sleep(3 * 1000);

                            int nBuffSize = 2 * 1024;
                            // a binary writer for create destination file
                            using (FileStream destfs = File.Create(strDestFile))
                            {
                                BinaryWriter bw = new BinaryWriter(destfs);

                                using (FileStream sourcefs = File.OpenRead(fi.FullName))
                                {
                                    BinaryReader br = new BinaryReader(sourcefs);

                                    int nReadSize = 0;
                                    while (br.BaseStream.Position < fi.Length)
                                    {
                                        bw.Write(br.ReadBytes(nBuffSize));

                                        nReadSize += nBuffSize;
                                        PrintLog.Log("[Update] BinaryWriter write = {0}", nReadSize);

                                        // Copying covers roughly the first 70 percent. For a
                                        // 140000-byte file the step is 2000 bytes, and each
                                        // 2048-byte buffer exceeds the next step, so all 69
                                        // buffers add one percent and the copy ends at 69. Only
                                        // whole buffers are counted.
                                        if (nReadSize > fi.Length / 70 * nPercent)
                                        {
                                            nPercent++;
                                            m_bwUpdate.ReportProgress(nPercent);
                                        }
                                    }
                                }
                            }

                            bFirst = false;
                        }
                        else
                        {
                            // After the copy, each pass adds one percent and waits up to 8
                            // seconds, so 69 to 100 can take about four minutes unless
                            // RefreshDevice cancels the worker and sets m_evUpdate.
                            if (nPercent >= 100)
                            {
                                break;
                            }

                            nPercent++;
                            m_bwUpdate.ReportProgress(nPercent);

                            this.m_evUpdate.WaitOne(8000);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("Exception: {0}", ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Detaches the handlers before disposing so no further callbacks reach this object.
        /// </summary>
        private void UninitBackgroundWorker()
        {
            if (m_bwUpdate != null)
            {
                m_bwUpdate.DoWork -= UpdateDoWork;
                m_bwUpdate.ProgressChanged -= UpdateProgressChanged;
                m_bwUpdate.RunWorkerCompleted -= UpdateCompleted;
                m_bwUpdate.Dispose();
                m_bwUpdate = null;
            }
        }
        #endregion

        #region Debug
        /// <summary>
        /// Connects if needed, then switches the device's debug output on or off; the result is
        /// false only when no connection can be made.
        /// </summary>
        private bool FireDebug(bool bFire)
        {
            if (!Connect())
                return false;

            if (bFire)
            {
                SetCommand(AT_VS_CMD.DEBUG_ON);
            }
            else
            {
                SetCommand(AT_VS_CMD.DEBUG_OFF);
            }

            return true;
        }
        #endregion

        #region Analysis
        /// <summary>
        /// Compared against whole reply lines, ignoring case.
        /// </summary>
        public static string[] HDBTCmdErrPattern = new string[] { "Command FAILED", "Command Aborted" };
        /// <summary>
        /// Reset by SetCommand. It allows one resend per command and counts matching replies: the
        /// Valens query signals after two lines, and the performance stream uses it to pace
        /// refreshes and chart points.
        /// </summary>
        private long m_nReceivedCount = 0;
        /// <summary>
        /// Splits the reply into non-empty lines on Environment.NewLine. If any line is a command
        /// error, the current command is resent once per SetCommand. The lines are then parsed
        /// according to m_eCurCommand; commands without a case, such as IDLE, are only logged.
        /// </summary>
        private void AnalyzeMessage(string msg)
        {
            PrintLog.Log("[AnalyzeInfo] +");

            string[] parts = msg.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Count() <= 0)
                return;

            // filter error message, resend the command
            bool isCmdError = HDBTCmdErrPattern.Any(err => parts.Contains(err, StringComparer.OrdinalIgnoreCase));
            if (isCmdError && m_nReceivedCount == 0)
            {
                PrintLog.Log("[AnalyzeInfo] retry");
                SendCommand(m_eCurCommand);
                m_nReceivedCount++;
            }

            PrintLog.Log("[AnalyzeInfo] type = {0}", m_eCurCommand.ToString());
            switch (m_eCurCommand)
            {
                case AT_VS_CMD.TYPE:
                    {
                        foreach (string tmp in parts)
                        {
                            PrintLog.Log("[AnalyzeInfo] info = {0}", tmp);

                            var match = Regex.Match(tmp, HDBTModelPattern);
                            if (match.Success)
                            {
                                string hdbt_type = match.Groups["type"].Value;
                                HDBaseTType t = HDBaseTType.Unknown;
                                if(hdbt_type.EnumTryParse<HDBaseTType>(out t))
                                {
                                    // Title may reject the model, but the signal below is still
                                    // raised, because any model line with a valid type ends the
                                    // wait.
                                    Title = match.Groups["name"].Value;
                                    HDBTType = t;
                                    m_evCommand.Set();
                                }
                            }
                        }
                    }
                    break;
                case AT_VS_CMD.MCU_VERSION:
                    {
                        foreach (string tmp in parts)
                        {
                            PrintLog.Log("[AnalyzeInfo] info = {0}", tmp);

                            var match = Regex.Match(tmp, HDBTMcuPattern);
                            if (match.Success)
                            {
                                string version = match.Groups["version"].Value; 
                                // The version goes to this device's own side and the other side is
                                // emptied; with an unknown type neither is set, but the waiting
                                // command is still released.
                                if (HDBaseTType.TX == HDBTType)
                                {
                                    RxMCUVersion = string.Empty;
                                    TxMCUVersion = version;
                                }
                                else if (HDBaseTType.RX == HDBTType)
                                {
                                    TxMCUVersion = string.Empty;
                                    RxMCUVersion = version;
                                }

                                m_evCommand.Set();
                            }
                        }
                    }
                    break;
                case AT_VS_CMD.VALENS_VERSION:
                    {
                        foreach (string tmp in parts)
                        {
                            PrintLog.Log("[AnalyzeInfo] info = {0}", tmp);

                            var match = Regex.Match(tmp, HDBTValensPattern);
                            if (match.Success)
                            {
                                string key = match.Groups["key"].Value;
                                string version = match.Groups["version"].Value;

                                // "local" is the connected device's own chip and "remote" is its
                                // peer, so a TX device files local as Tx and remote as Rx, and an
                                // RX device does the reverse. Lines with another key, or any line
                                // while the type is unknown, are skipped without being counted.
                                if (key.Equals("local", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (HDBaseTType.TX == HDBTType)
                                    {
                                        TxValensVersion = version;
                                    }
                                    else if (HDBaseTType.RX == HDBTType)
                                    {
                                        RxValensVersion = version;
                                    }
                                    else
                                    { continue; }
                                }
                                else if (key.Equals("remote", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (HDBaseTType.TX == HDBTType)
                                    {
                                        RxValensVersion = version;
                                    }
                                    else if (HDBaseTType.RX == HDBTType)
                                    {
                                        TxValensVersion = version;
                                    }
                                    else
                                    { continue; }
                                }
                                else
                                { continue; }

                                m_nReceivedCount++;
                                // Signals only after both the local and the remote line are in,
                                // which ends the wait in SetCommand.
                                if (2 == m_nReceivedCount)
                                {
                                    m_evCommand.Set();
                                }
                            }
                        }
                    }
                    break;
                case AT_VS_CMD.HDBT_PERF_START:
                    {
                        // make sure monitor started
                        if (!m_swMonitor.IsRunning)
                        {
                            SetMonitorValue(true);
                            m_swMonitor.Restart();
                        }

                        foreach (string tmp in parts)
                        {
                            PrintLog.Log("[AnalyzeInfo] info = {0}", tmp);

                            var match = Regex.Match(tmp, HDBTPerfPattern);
                            if (match.Success)
                            {
                                HDBaseTType type = HDBaseTType.Unknown;
                                string typeName = match.Groups["type"].Value;
                                // Only exact "TX" or "RX" set the side; other sides stay Unknown,
                                // update neither the TX fields nor VideoBER, and can still supply
                                // MSE values.
                                if (typeName.Equals("TX"))
                                {
                                    type = HDBaseTType.TX;
                                }
                                else if (typeName.Equals("RX"))
                                {
                                    type = HDBaseTType.RX;
                                }

                                string strChip = match.Groups["chip"].Value;
                                // Each field is hexadecimal; the pattern matches only hex
                                // digits, so a line with other characters is skipped.
                                ChipType chip = (ChipType)Convert.ToUInt32(strChip, 16);
                                string strStatus = match.Groups["status"].Value;
                                string strCr = match.Groups["cr"].Value;
                                string strMSE_A = match.Groups["mse_a"].Value;
                                string strMSE_B = match.Groups["mse_b"].Value;
                                string strMSE_C = match.Groups["mse_c"].Value;
                                string strMSE_D = match.Groups["mse_d"].Value;
                                string strMEC_A = match.Groups["mec_a"].Value;
                                string strMEC_B = match.Groups["mec_b"].Value;
                                string strMEC_C = match.Groups["mec_c"].Value;
                                string strMEC_D = match.Groups["mec_d"].Value;
                                string strLen = match.Groups["len"].Value;

                                if (HDBaseTType.TX == type)
                                {
                                    // Status "15" is binary 10101, so link, 5V and HPD are all on;
                                    // "11" leaves 5V off.
                                    uint status = Convert.ToUInt32(strStatus, 16);

                                    // status bits: link on, HDMI 5V, HPD
                                    bIsHDBTLinkOn = Convert.ToBoolean(status & 16u);
                                    bIsHDMI5VOn = Convert.ToBoolean(status & 4u);
                                    bIsHPDOn = Convert.ToBoolean(status & 1u);

                                    // On a TX line the cr field is the TMDS clock, while on an RX
                                    // line the same field is VideoBER; only TX lines carry a cable
                                    // length.
                                    nTMDSClock = Convert.ToUInt32(strCr, 16);
                                    nCableLength = Convert.ToUInt32(strLen, 16);
                                }
                                else if (HDBaseTType.RX == type)
                                {
                                    VideoBER = Convert.ToUInt32(strCr, 16);
                                }

                                // The MSE values come from the line of the other side: with a TX
                                // device connected, the RX line supplies them.
                                if (type != HDBTType)
                                {
                                    MSEPairA = Convert.ToUInt32(strMSE_A, 16);
                                    MSEPairB = Convert.ToUInt32(strMSE_B, 16);
                                    MSEPairC = Convert.ToUInt32(strMSE_C, 16);
                                    MSEPairD = Convert.ToUInt32(strMSE_D, 16);
                                }

                                PrintLog.Log("[AnalyzeInfo] Original: " +
                                    string.Format("type = {0}, chip = {1}, status = {2}, cr = {3}, len = {4}, ", typeName, strChip, strStatus, strCr, strLen) +
                                    string.Format("mse_a = {0}, mse_b = {1}, mse_c = {2}, mse_d = {3}, ", strMSE_A, strMSE_B, strMSE_C, strMSE_D) +
                                    string.Format("mec_a = {0}, mec_b = {1}, mec_c = {2}, mec_d = {3}", strMEC_A, strMEC_B, strMEC_C, strMEC_D));

                                PrintLog.Log("[AnalyzeInfo] Transform: " +
                                    string.Format("type = {0}, chip = {1}, status = [{2} | {3} | {4}], cr = [{5} | {6}], len = {7}, ", type.ToString(), chip, bIsHDBTLinkOn, bIsHDMI5VOn, bIsHPDOn, nTMDSClock, VideoBER, nCableLength) +
                                    string.Format("mse_a = {0}, mse_b = {1}, mse_c = {2}, mse_d = {3}", MSEPairA, MSEPairB, MSEPairC, MSEPairD));

                                // The second matched line refreshes the result strings. After
                                // that, every second line adds one chart point, so with TX and RX
                                // lines alternating each pair gives one point.
                                m_nReceivedCount++;
                                if (2 == m_nReceivedCount)
                                {
                                    // update test result
                                    RefreshTestPropertys();
                                }

                                if (m_nReceivedCount % 2 == 0)
                                {
                                    SetMonitorValue();
                                }    
                            }
                        }
                    }
                    break;
                case AT_VS_CMD.HDBT_PERF_STOP:
                    {
                        // Only replies arriving within the short pause after the stop command
                        // reach this case, since SetCommand then returns to IDLE.
                        if (m_swMonitor.IsRunning)
                        {
                            m_swMonitor.Stop();
                        }

                        RefreshTestPropertys();
                    }
                    break;
                case AT_VS_CMD.UPDATE_ALL:
                    {
                        foreach (string tmp in parts)
                        {
                            PrintLog.Log("[AnalyzeInfo] info = {0}", tmp);

                            // The device is leaving COM port mode. UPDATE_ALL stays current, so
                            // Uninitialize keeps the device type, and the state set to NONE lets
                            // RefreshDevice turn the coming port removal into COMPORT_OUT.
                            if (tmp.Contains(HDBTUpdatePattern))
                            {
                                m_eUpdateState = DeviceUpdateState.NONE;
                                Disconnect();
                            }
                        }
                    }
                    break;
                case AT_VS_CMD.REVER:
                    {
                        foreach (string tmp in parts)
                        {
                            PrintLog.Log("[AnalyzeInfo] info = {0}", tmp);

                            var match = Regex.Match(tmp, HDBTReverPattern);
                            if (match.Success)
                            {
                                string strcode = match.Groups["code"].Value;
                                int code = 0;
                                // The code must first parse as decimal and is then read as hex:
                                // "07" gives 7 and SUCCEED, "10" gives 16 and ERROR 16, and "0A"
                                // fails the first parse and is ignored, leaving the wait to time
                                // out.
                                if (int.TryParse(strcode, out code))
                                {
                                    code = Convert.ToInt32(strcode, 16);
                                    if (7 == code)
                                    {
                                        SetUpdateMessage(FWUpdateMsg.SUCCEED);
                                    }
                                    else
                                    {
                                        SetUpdateMessage(FWUpdateMsg.ERROR, code);
                                    }
                                    m_evCommand.Set();
                                }
                            }
                        }
                    }
                    break;
            };

            PrintLog.Log("[AnalyzeInfo] -");
        }

        /// <summary>
        /// The text forms depend on bStartTest as well as on the raw values, so all of them are
        /// re-raised when a test starts or stops.
        /// </summary>
        private void RefreshTestPropertys()
        {
            OnPropertyChanged("TxMCUVersion");
            OnPropertyChanged("RxMCUVersion");
            OnPropertyChanged("TxValensVersion");
            OnPropertyChanged("RxValensVersion");

            OnPropertyChanged("IsHDMI5VOn");
            OnPropertyChanged("IsHDBTLinkOn");
            OnPropertyChanged("IsHPDOn");
            OnPropertyChanged("TMDSClock");
            OnPropertyChanged("CableLength");

            OnPropertyChanged("MSEPairA");
            OnPropertyChanged("MSEPairAResult");
            OnPropertyChanged("MSEPairB");
            OnPropertyChanged("MSEPairBResult");
            OnPropertyChanged("MSEPairC");
            OnPropertyChanged("MSEPairCResult");
            OnPropertyChanged("MSEPairD"); 
            OnPropertyChanged("MSEPairDResult");

            OnPropertyChanged("VideoBER");
            OnPropertyChanged("VideoBERResult");
            OnPropertyChanged("HasFailure");
        }

        /// <summary>
        /// The four enable flags depend on the mode fields, so they are re-raised after any mode
        /// change.
        /// </summary>
        private void RefreshMainPropertys()
        {
            OnPropertyChanged("IsEnableConnect");
            OnPropertyChanged("IsEnableTest");
            OnPropertyChanged("IsEnableUpdate");
            OnPropertyChanged("IsEnableDebug");
        }

        /// <summary>
        /// Queued to the UI dispatcher because it changes collections used by the view. The current
        /// values are read when the queued action runs, not when it is queued. With bClear the
        /// series are emptied; otherwise one point is added at the stopwatch's elapsed
        /// milliseconds.
        /// </summary>
        private void SetMonitorValue(bool bClear = false)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (bClear)
                {
                    m_vmMonitor.MSEPairA.Clear();
                    m_vmMonitor.MSEPairB.Clear();
                    m_vmMonitor.MSEPairC.Clear();
                    m_vmMonitor.MSEPairD.Clear();
                    m_vmMonitor.VideoBER.Clear();
                    m_vmMonitor.ViewportX.Clear();
                    return;
                }

                long millseconds = m_swMonitor.ElapsedMilliseconds;
                m_vmMonitor.MSEPairA.Add(new Point(millseconds, MSEPairA));
                m_vmMonitor.MSEPairB.Add(new Point(millseconds, MSEPairB));
                m_vmMonitor.MSEPairC.Add(new Point(millseconds, MSEPairC));
                m_vmMonitor.MSEPairD.Add(new Point(millseconds, MSEPairD));
                m_vmMonitor.VideoBER.Add(new Point(millseconds, VideoBER));
                m_vmMonitor.ViewportX.Add(millseconds);
            }));
        }
        #endregion
        #endregion
    }
}
