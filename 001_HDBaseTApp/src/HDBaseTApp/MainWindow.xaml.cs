/*
 * Runs the main window: it binds to a MainViewModel, forwards button and keyboard actions to it,
 * and turns Windows device-change messages into RefreshDevice calls. Once the Win32 window exists,
 * OnSourceInitialized hooks WndProc into its message loop, registers for USB device notifications
 * and builds the owned monitor window; OnClosing undoes each of these and disposes the view model.
 * WndProc passes arrival and removal events to OnDeviceChanged, which decodes the broadcast as a
 * COM port, a disk volume or a device interface. The custom title bar and edge thumbs move and
 * resize the window through DragMove and WM_SYSCOMMAND.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Windows.Interop;

using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using Utility;

namespace HDBaseTApp
{   
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        # region [私有變數]
        /// <summary>
        /// Created once in OnSourceInitialized from the view model's monitor model and owned by
        /// this window; OnClosing closes it and sets it back to null.
        /// </summary>
        private MonitorWindow m_winMonitor = null;
        private MainViewModel m_vmMain = new MainViewModel();
        /// <summary>
        /// Handles returned by USB notification registration; OnClosing unregisters each one and
        /// then empties the list.
        /// </summary>
        private List<IntPtr> m_listNotification = new List<IntPtr>();
        # endregion
        
        # region [建構子]
        /// <summary>
        /// 建構子
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Subscribed before the DataContext is set and removed again in OnClosing before the
            // view model is disposed, so errors raised by the view model appear as message boxes
            // owned by this window.
            m_vmMain.ShowErrorPrompt += OnErrorOccurred;
            this.DataContext = m_vmMain;            
        }        
        # endregion

        # region [視窗選單按鈕]
        /// <summary>
        /// 視窗載入事件
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // 註冊 USB 裝置通知事件
            HwndSource source = GetHwndSource();
            // The hook needs the window's HwndSource, which exists only once the Win32 window has
            // been created; from here on every window message passes through WndProc.
            source.AddHook(WndProc);

            // Registers this window handle for USB device-interface notifications; the returned
            // handle is kept so it can be released on closing.
            IntPtr pNotification = DeviceNotification.RegisterUsbDeviceNotification(
                source.Handle, DeviceNotification.GUID_DEVINTERFACE_USB_DEVICE);
            m_listNotification.Add(pNotification);
            
            // Guarded so the monitor window is built only once, even if this runs again.
            if (m_winMonitor == null)
            {
                m_winMonitor = new MonitorWindow(m_vmMain.vmMonitor);
                m_winMonitor.Owner = this;
            }
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            if (m_winMonitor != null)
            {
                // The owned monitor window is closed first, before the notifications, the hook and
                // the view model are torn down.
                m_winMonitor.Close();
                m_winMonitor = null;
            }    

            IEnumerator<IntPtr> Iterator = m_listNotification.GetEnumerator();
            while (Iterator.MoveNext())
            {
                // Every handle registered in OnSourceInitialized is released here.
                DeviceNotification.UnregisterUsbDeviceNotification(Iterator.Current);
            } 
            m_listNotification.Clear();

            HwndSource source = GetHwndSource();
            // Removing the hook stops WndProc from receiving messages once the view model it calls
            // into has been disposed below.
            source.RemoveHook(WndProc);

            m_vmMain.ShowErrorPrompt -= OnErrorOccurred;
            m_vmMain.Dispose();
            base.OnClosing(e);
        }
        /// <summary>
        /// 取得視窗的 HwndSource
        /// </summary>
        private HwndSource GetHwndSource()
        {
            return HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        }
        # endregion

        # region [積體電路事件]
        /// <summary>
        /// USB 裝置出現或移除事件
        /// </summary>
        /// <param name="hwnd">控制代碼</param>
        /// <param name="msg">訊息</param>
        /// <param name="wParam">第三個訊息參數 (32-bits)</param>
        /// <param name="lParam">第四個訊息參數 (32-bits)</param>
        /// <param name="handled">是否繼續處理</param>
        /// <returns>0 : 繼續處理訊息 ; !0 : 停止訊息處理</returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any exception from marshaling the broadcast or from the view model is logged and
            // swallowed, so it never propagates out of the window's message handling.
            try
            {
                // 偵測到裝置出現或移除時 --
                if (Win32Constants.WM_DEVICECHANGE == msg)
                {
                    // lParam is a pointer, so it is logged as 64 bits; wParam holds only the
                    // event code.
                    PrintLog.Log("[WM_DEVICECHANGE] wParam={0},lParam={1}", wParam.ToInt32(), lParam.ToInt64());

                    // Only arrival and removal-complete reach OnDeviceChanged;
                    // DBT_DEVNODES_CHANGED is only logged, and any other event code is ignored.
                    switch (wParam.ToInt32())
                    {
                        case Win32Constants.DBT_DEVICEARRIVAL:     // 裝置出現事件
                        {
                            PrintLog.Log("[WM_DEVICECHANGE] DBT_DEVICEARRIVAL");
                            OnDeviceChanged(true, lParam);
                            break;
                        }

                        case Win32Constants.DBT_DEVICEREMOVECOMPLETE:  // 裝置移除事件
                        {
                            PrintLog.Log("[WM_DEVICECHANGE] DBT_DEVICEREMOVECOMPLETE");
                            OnDeviceChanged(false, lParam);
                            break;
                        }

                        case Win32Constants.DBT_DEVNODES_CHANGED:      // 裝置列舉有異動
                        {
                            PrintLog.Log("[WM_DEVICECHANGE] DBT_DEVNODES_CHANGED");
                            break;
                        }
                    } 
                }
            }
            catch (Exception ex)
            {
                PrintLog.Log("Exception: {0}", ex.Message);
            }

            // Returns zero and never sets handled, so every message, device changes included,
            // still goes on to default processing.
            return IntPtr.Zero;
        }
        private void OnDeviceChanged(bool bPlugin, IntPtr lParam)
        {
            // The common header is read first, only to learn the broadcast type; the same pointer
            // is then read again as the matching full structure.
            Win32Constants.DEV_BROADCAST_HDR anyDeviceBroadcast = (Win32Constants.DEV_BROADCAST_HDR)
                Marshal.PtrToStructure(lParam, typeof(Win32Constants.DEV_BROADCAST_HDR));

            // COM Port --
            if ((uint)Win32Constants.BroadcastType.DBT_DEVTYP_PORT == anyDeviceBroadcast.DeviceType)
            {
                Win32Constants.DEV_BROADCAST_PORT portBroadcast = (Win32Constants.DEV_BROADCAST_PORT)
                    Marshal.PtrToStructure(lParam, typeof(Win32Constants.DEV_BROADCAST_PORT));

                // Port broadcasts carry the port name directly; DoRefreshComPort is set after
                // RefreshDevice for both arrival and removal.
                m_vmMain.RefreshDevice(bPlugin, portBroadcast.DeviceType, portBroadcast.Name);
                m_vmMain.DoRefreshComPort = true;

                PrintLog.Log("[WM_DEVICECHANGE] type = {0}, name = {1}", portBroadcast.DeviceType, portBroadcast.Name);
            }
            // Disk --
            else if ((uint)Win32Constants.BroadcastType.DBT_DEVTYP_VOLUME == anyDeviceBroadcast.DeviceType)
            {
                Win32Constants.DEV_BROADCAST_VOLUME volumeBroadcast = (Win32Constants.DEV_BROADCAST_VOLUME)
                    Marshal.PtrToStructure(lParam, typeof(Win32Constants.DEV_BROADCAST_VOLUME));

                // The unit mask has one bit per drive letter, with bit 0 standing for A, and the
                // binary string length minus one is the index of the highest set bit. For a mask
                // of 0x10, "10000" has length 5, giving 4 + 65 = 69, the letter E. With several
                // bits set, only the highest letter is reported.
                byte letter = (byte)((Convert.ToString(volumeBroadcast.Unitmask, 2).Length - 1) + 65);
                byte[] bytes = new byte[] { letter };

                m_vmMain.RefreshDevice(bPlugin, volumeBroadcast.DeviceType, System.Text.Encoding.ASCII.GetString(bytes));
                PrintLog.Log("[WM_DEVICECHANGE] type = {0}, mask = {1}, flags = {2}", volumeBroadcast.DeviceType, volumeBroadcast.Unitmask, volumeBroadcast.Flags);
            }
            // Device Interface (COM Port) --
            else
            {
                // Any type other than port or volume is read as a device-interface broadcast, such
                // as those produced by the USB interface registration.
                Win32Constants.DEV_BROADCAST_DEVICEINTERFACE deviceInterface = (Win32Constants.DEV_BROADCAST_DEVICEINTERFACE)
                    Marshal.PtrToStructure(lParam, typeof(Win32Constants.DEV_BROADCAST_DEVICEINTERFACE));

                string portId = ComPortHelper.GetPortNameByExtractID(deviceInterface.Name);
                // RefreshDevice runs only when a port name could be taken from the interface path,
                // and it then receives the port type so it handles this like a port broadcast; the
                // COM port refresh flag is set either way.
                if (!String.IsNullOrEmpty(portId))
                {
                    m_vmMain.RefreshDevice(bPlugin, (uint)Win32Constants.BroadcastType.DBT_DEVTYP_PORT, portId);
                }
                m_vmMain.DoRefreshComPort = true;
                PrintLog.Log("[WM_DEVICECHANGE] type = {0}, name = {1}", deviceInterface.DeviceType, deviceInterface.Name);
            }
        }
        #endregion
        
        # region [視窗標題按鈕]
        /// <summary>
        /// 錯誤發生事件
        /// </summary>
        private void OnErrorOccurred(object sender, string error)
        {
            // Owned by this window, so the message box stays in front of it.
            MessageBox.Show(this, error);
        }
        /// <summary>
        /// 命令送出按鈕事件
        /// </summary>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            m_vmMain.SendCommand();
        }
        /// <summary>
        /// 清除記錄按鈕事件
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            m_vmMain.DebugLog = string.Empty;
        }
        /// <summary>
        /// 選擇檔案瀏覽事件
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Bin File | *.bin";

            Nullable<bool> result = dialog.ShowDialog();
            // ShowDialog returns true only when a file was chosen; cancelling leaves FWFilePath
            // unchanged.
            if (result == true)
            {
                m_vmMain.FWFilePath = dialog.FileName;
            }
        }
        /// <summary>
        /// 儲存記錄按鈕事件
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Text File | *.txt";

            Nullable<bool> result = dialog.ShowDialog();
            if (result == true)
            {
                // File.CreateText replaces any existing file, and WriteLine adds a line break
                // after the whole log.
                using (StreamWriter sw = File.CreateText(dialog.FileName))
                {
                    sw.WriteLine(m_vmMain.DebugLog);
                }
            }            
        }
        /// <summary>
        /// 開始更新韌體檔按鈕事件
        /// </summary>
        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            // Starting the update is left to the view model; this handler only sets bStartUpdate.
            m_vmMain.bStartUpdate = true;  
        }
        #endregion
        
        # region [視窗選單按鈕]    
        /// <summary>
        /// 移動視窗事件
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        /// <summary>
        /// 關閉視窗按鈕
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// 最小化視窗按鈕
        /// </summary>
        private void MinimumButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// 最大化視窗按鈕
        /// </summary>
        private void MaximumButton_Click(object sender, RoutedEventArgs e)
        {
            // XOR toggles between Normal and Maximized: Normal (0) ^ Maximized (2) gives
            // Maximized, and Maximized ^ Maximized gives Normal.
            WindowState ^= WindowState.Maximized;
        }
        /// <summary>
        /// [命令視窗]按下鍵盤事件
        /// </summary>
        private void CommandTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (Key.Return == e.Key)
            {
                // Enter sends the command along the same path as the Send button, whose handler
                // ignores its arguments, so null is passed.
                SendButton_Click(null, null);                
            }
        }
        /// <summary>
        /// 撥放視窗尺寸改變效果
        /// </summary>
        /// <param name="direction">視窗尺寸改變的方向枚舉</param>
        private void ResizeWindow(ResizeDirection direction)
        {
            // The system command value is 61440 plus the ResizeDirection value, so each direction
            // yields its own WM_SYSCOMMAND and SendMessage hands the resize to Windows.
            Win32Functions.SendMessage(GetHwndSource().Handle, Win32Constants.WM_SYSCOMMAND,
                (IntPtr)(61440 + (int)direction), IntPtr.Zero);
        }
        /// <summary>
        /// 滑鼠按下[拖曳方塊尺寸改變事件]
        /// </summary>
        private void Thumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Thumb thumb = sender as Thumb;
            if (thumb == null) return;
            // Thumb names must begin with the five letters of "thumb", and the rest picks the
            // direction, for example "TopLeft" from "thumbTopLeft". A shorter name makes Substring
            // throw, and an unknown suffix does nothing.
            string name = thumb.Name.Substring("thumb".Length);
            
            switch (name)
            {
                case "Top": { ResizeWindow(ResizeDirection.Top); break; }
                case "Bottom": { ResizeWindow(ResizeDirection.Bottom); break; }
                case "Left": { ResizeWindow(ResizeDirection.Left); break; }
                case "Right": { ResizeWindow(ResizeDirection.Right); break; }
                case "TopLeft": { ResizeWindow(ResizeDirection.TopLeft); break; }
                case "TopRight": { ResizeWindow(ResizeDirection.TopRight); break; }
                case "BottomLeft": { ResizeWindow(ResizeDirection.BottomLeft); break; }
                case "BottomRight": { ResizeWindow(ResizeDirection.BottomRight); break; }
            }
        }
        #endregion    
        
        # region [選項卡事件]    
        /// <summary>
        /// 選項卡選取改變事件
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire with no added item, and that case is ignored.
            if (e.AddedItems == null || e.AddedItems.Count == 0) return;
             
            TabItem tiCurSelected = (TabItem)e.AddedItems[0];
            if ((tiCurSelected == null) || (tiCurSelected.Header == null)) return;

            // Moving to any tab other than Quality switches the monitor off, but selecting Quality
            // does not switch it on. Headers are compared as strings, so a non-string header
            // matches neither tab.
            if (!tiCurSelected.Header.Equals("Quality"))
            {
                m_vmMain.EnableMonitor = false;
            }
            // Manual debug is allowed only while the Debug tab is selected.
            if (!tiCurSelected.Header.Equals("Debug"))
            {
                m_vmMain.CanManualDebug = false;
            }
            else
            {
                m_vmMain.CanManualDebug = true;
            }
            // Marking the event handled stops it from bubbling further up the element tree.
            e.Handled = true;
        }
        /// <summary>
        /// [記錄]區塊文字改變事件
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textbox = (TextBox)sender;
            if (textbox == null) return;

            // Scrolls to the end after every change so the newest log text stays in view.
            textbox.ScrollToEnd();   
        }
        # endregion
    }
}
