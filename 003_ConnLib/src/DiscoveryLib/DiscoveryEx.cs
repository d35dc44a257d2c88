using System;
using System.Linq;
using ConnLib;

namespace DiscoveryLib
{
    /// <summary>
    /// This class is to simplify discovery class
    /// It must have all instances as member variables
    /// </summary>
    public class DiscoveryEx
    {
        /// <summary>
        /// Discovery using broadcast, used to find devices
        /// </summary>
        private Discovery m_oMain;

        /// <summary>
        /// Discovery for legacy device
        /// </summary>
        private Discovery_U330 m_oU330;

        /// <summary>
        /// Discovery using multicast, used to change and reboot device
        /// </summary>
        private Discovery_Multicast m_oMulticast;

        /// <summary>
        /// Flag of initialization
        /// </summary>
        private bool m_bInitialized = false;

        /// <summary>
        /// Each discovery has different port/address,
        /// so we need to connect each discovery.
        /// </summary>
        public void Initialize()
        {
            // A second call does nothing until Dispose clears the flag, so sockets are not opened
            // twice on the same ports.
            if (m_bInitialized)
            {
                return;
            }

            // The broadcast, legacy and multicast instances each use their own ports and address,
            // so each one is connected separately.
            m_oMain = new Discovery();
            m_oMain.DiscoveryChanged += OnDiscoveryChanged;
            m_oMain.ErrorOccurred += OnErrorOccurred;
            m_oMain.Connect();

            m_oU330 = new Discovery_U330();
            m_oU330.DiscoveryChanged += OnDiscoveryChanged;
            m_oU330.ErrorOccurred += OnErrorOccurred;
            m_oU330.Connect();

            // DiscoveryChanged is not subscribed here because the multicast instance never raises
            // it; it is used only to send save and reboot requests.
            m_oMulticast = new Discovery_Multicast();
            m_oMulticast.ErrorOccurred += OnErrorOccurred;
            m_oMulticast.Connect();

            // The flag is set only after all three have been created. If a constructor throws
            // partway, a later call builds them all again.
            m_bInitialized = true;
        }

        /// <summary>
        /// Dispose all instances
        /// </summary>
        public void Dispose()
        {
            // Handlers are removed before Dispose so that no late callback reaches this object's
            // events.
            if (m_oMain != null)
            {
                m_oMain.DiscoveryChanged -= OnDiscoveryChanged;
                m_oMain.ErrorOccurred -= OnErrorOccurred;
                m_oMain.Dispose();
                m_oMain = null;
            }

            if (m_oU330 != null)
            {
                m_oU330.DiscoveryChanged -= OnDiscoveryChanged;
                m_oU330.ErrorOccurred -= OnErrorOccurred;
                m_oU330.Dispose();
                m_oU330 = null;
            }

            if (m_oMulticast != null)
            {
                m_oMulticast.ErrorOccurred -= OnErrorOccurred;
                m_oMulticast.Dispose();
                m_oMulticast = null;
            }

            m_bInitialized = false;
        }

        /// <summary>
        /// Event when receive discovery response
        /// sender is the Discovery object which received the response
        /// </summary>
        public event DiscoveryHandler DiscoveryChanged;

        /// <summary>
        /// A callback to invoke DiscoveryChanged
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="info">The information of discovery response</param>
        private void OnDiscoveryChanged(object sender, DiscoveryInfo info)
        {
            if (DiscoveryChanged != null)
            {
                // The original Discovery instance is passed on as sender, so subscribers can tell
                // whether a reply came from the broadcast or the legacy path.
                DiscoveryChanged(sender, info);
            }
        }

        /// <summary>
        /// Event when error occurs
        /// </summary>
        public event MessageHandler ErrorOccurred;

        /// <summary>
        /// A callback to invoke ErrorOccurred
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="strMessage">Error message</param>
        private void OnErrorOccurred(object sender, string strMessage)
        {
            if (ErrorOccurred != null)
            {
                // The failing Discovery instance is passed through as sender, not this object.
                ErrorOccurred(sender, strMessage);
            }
        }

        /// <summary>
        /// Sending discovery/save/reboot request
        /// </summary>
        /// <param name="request">DISCOVERY_REQUEST/SAVE_REQUEST/REBOOT_REQUEST</param>
        /// <param name="args"></param>
        public void SendRequest(byte request, params object[] args)
        {
            // A discovery request goes out on both the broadcast and the legacy path, each in its
            // own packet format. Any request code not matched below is ignored.
            if (request.Equals(DiscoveryCtrl.DISCOVERY_REQUEST))
            {
                if (m_oMain != null)
                {
                    byte[] buf = DiscoveryCtrl.DiscoveryRequest();
                    m_oMain.SendRequest(buf);
                }

                if (m_oU330 != null)
                {
                    byte[] buf = DiscoveryCtrl.DiscoveryRequest_U330();
                    m_oU330.SendRequest(buf);
                }
            }
            else if (request.Equals(DiscoveryCtrl.SAVE_REQUEST))
            {
                // Save needs args[0] as a byte array and args[1] as a DiscoveryInfo. With fewer
                // arguments nothing is sent; with the wrong types the casts throw
                // InvalidCastException.
                if (args.Count() < 2)
                {
                    return;
                }

                if (m_oMulticast != null)
                {
                    byte[] buf = DiscoveryCtrl.SaveRequest((byte[])args[0], (DiscoveryInfo)args[1]);
                    m_oMulticast.SendRequest(buf);
                }
            }
            else if (request.Equals(DiscoveryCtrl.REBOOT_REQUEST))
            {
                // Reboot needs args[0] as a byte array. With no arguments nothing is sent.
                if (args.Count() < 1)
                {
                    return;
                }

                if (m_oMulticast != null)
                {
                    // Save and reboot go only through the multicast instance; they are never sent
                    // on the broadcast or legacy path.
                    byte[] buf = DiscoveryCtrl.RebootRequest((byte[])args[0]);
                    m_oMulticast.SendRequest(buf);
                }
            }
        }
    }
}
