/*
 * Keeps a tray icon that shows the state of a license service and its server. Three UI timers
 * drive it: every 2 s the Windows service is checked and started once if it is stopped, every 15 s
 * the server's sessions_state endpoint is read, and every 200 ms the icon and tooltip are redrawn
 * from the shared _lastStatus field. When the service check marks the state Unavailable, server
 * polling stops until the service runs again. Double-clicking the icon opens the server URL, found
 * by probing a primary address and falling back to an alternative.
 */
namespace DistributedLicense.TrayManager
{
    using System;
    using System.Drawing;
    using System.ServiceProcess;
    using System.Windows.Forms;
    using Configuration;
    using RestSharp;

    /// <summary>
    /// Instead of using Form
    /// </summary>
    internal class ProgramContext : ApplicationContext
    {
        /// <summary>
        /// Both checks write this field and every redraw reads it. It holds the enum's default
        /// value until a check sets it.
        /// </summary>
        private SessionManagerState _lastStatus;
        /// <summary>
        /// Counts redraws; only its remainder modulo 6 matters, for the TooManyDevices animation.
        /// </summary>
        private long _animationStep;
        /// <summary>
        /// Set once this process has started the service, so a later stop is reported as
        /// Unavailable instead of being restarted.
        /// </summary>
        private bool _wasEverRunned;
        private readonly NotifyIcon _trayIcon = new NotifyIcon{Visible = true};

        
        public ProgramContext()
        {
            // Timers start first, then both checks and a redraw run at once, so the icon is right
            // before the first 2 s and 15 s ticks.
            InitTimers();
            CheckIfServiceStarted();
            CheckSessionState();
            SetTrayIcon();

            _trayIcon.MouseDoubleClick += (_, __) => OpenDashboard();
        }


        public void Exit(object e, EventArgs __)
        {
            // Hiding the icon first removes it from the tray at once instead of leaving it there
            // until the user hovers over it.
            _trayIcon.Visible = false;
            Application.Exit();
        }

        #region initiating methods

        private void InitTimers()
        {
            // Windows Forms timers tick on the UI thread, so these handlers never run concurrently
            // and can share fields without locking.
            var trayIconChangeTimer = new Timer {Interval = 200};
            trayIconChangeTimer.Tick += (_, __) => SetTrayIcon();
            trayIconChangeTimer.Start();

            var serviceCheckTimer = new Timer{Interval = 2_000};
            serviceCheckTimer.Tick += (_, __) => CheckIfServiceStarted();
            serviceCheckTimer.Start();

            var stateCheckTimer = new Timer{Interval = 15_000};
            stateCheckTimer.Tick += (_, __) => CheckSessionState();
            stateCheckTimer.Start();
        }

        #endregion
        
        
        #region event methods

        private void OpenDashboard()
        {
            try
            {
                // Passing a URL to Process.Start lets the shell open it; any failure is swallowed
                // so a double click cannot crash the app.
                System.Diagnostics.Process.Start(GetServerUrl());
            }
            catch
            {
                /* empty */
            }
        }

        private void CheckIfServiceStarted()
        {
            try
            {
                using var serviceController = new ServiceController(ApplicationConfiguration.SERVICE_NAME);
                // A stopped service is started only the first time, and that tick leaves the state
                // unchanged; the next tick sees Running or a pending status.
                if (serviceController.Status == ServiceControllerStatus.Stopped && !_wasEverRunned)
                {
                    serviceController.Start();
                    _wasEverRunned = true;
                }
                else if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    // Covers a stop after the first start and any pending status.
                    _lastStatus = SessionManagerState.Unavailable;
                }
                else if (_lastStatus == SessionManagerState.Unavailable)
                {
                    // The service is back, so leave Unavailable and let CheckSessionState poll
                    // again; the server's reply then replaces this placeholder.
                    _lastStatus = SessionManagerState.NoSlotUsed;
                }
            }
            catch
            {
                // For example, the service is not installed, or it cannot be queried or started.
                _lastStatus = SessionManagerState.Unavailable;
            }
        }
        
        private void CheckSessionState()
        {
            // Skips the network call while the service is down, so the Unavailable icon is not
            // overwritten.
            if (_lastStatus == SessionManagerState.Unavailable) return;
            try
            {
                var client = new RestClient(GetServerUrl());
                var request = new RestRequest("sessions_state");
                var response = client.Get(request);
                if (response.IsSuccessful)
                {
                    // The body must name an enum member, or Enum.Parse throws and the previous
                    // state is kept; an unsuccessful response also keeps it.
                    _lastStatus = (SessionManagerState) Enum.Parse(typeof(SessionManagerState), response.Content);
                }
            }
            catch
            {
                /* empty */
            }
        }
       
        #endregion

        #region private methods
        
        private string GetServerUrl()
        {
            // Each call probes the primary URL's status endpoint, so every state check makes two
            // requests; a failed probe or an exception selects AlternativeUrl.
            var config = ServerConfiguration.Generate();
            try
            {
                var client = new RestClient(config.Url);
                var request = new RestRequest("status");
                return client.Get(request).IsSuccessful
                    ? config.Url
                    : config.AlternativeUrl;
            }
            catch
            {
                return config.AlternativeUrl;
            }
        }
        
        private void SetTrayIcon()
        {
            _animationStep++;
            _trayIcon.Icon = GetStatusIcon();
            _trayIcon.Text = ApplicationConfiguration.TITLE + " – " + GetStatusDescription();
        }
        
        /// <summary>
        /// Returns short description used in tray tooltip
        /// </summary>
        private string GetStatusDescription()
        {
            switch (_lastStatus)
            {
                case SessionManagerState.Unavailable: return "service stopped";
                case SessionManagerState.NoSession: return "no license";
                case SessionManagerState.NoSlotUsed: return "no slot is used";
                case SessionManagerState.AnySlotUsed: return "some slots are used";
                case SessionManagerState.AllSlotsUsed: return "all slots are used";
                case SessionManagerState.TooManyDevices: return "not enough slots";
            }
            throw new ArgumentOutOfRangeException(nameof(_lastStatus));
        }
        
        private Icon GetStatusIcon()
        {
            switch (_lastStatus)
            {
                case SessionManagerState.Unavailable: 
                    return Properties.Resources.FaviconInactive;
                
                // A missing license and an idle one both show the plain icon; only the tooltip
                // tells them apart.
                case SessionManagerState.NoSession: 
                case SessionManagerState.NoSlotUsed:
                    return Properties.Resources.Favicon;
                
                case SessionManagerState.AnySlotUsed: 
                    return Properties.Resources.FaviiconDevices;
                
                case SessionManagerState.AllSlotsUsed: 
                    return Properties.Resources.FaviiconNoFreeSlots_1;
                
                // The six-step cycle over four frames lasts 1.2 s at the 200 ms redraw rate; for
                // example, step 9 gives 9 % 6 = 3, which is frame 4.
                case SessionManagerState.TooManyDevices:
                {
                    // 1 2 3 4 3 2 1 2 ...
                    if (_animationStep % 6 == 0) return Properties.Resources.FaviiconNoFreeSlots_1;
                    else if (_animationStep % 6 == 1 || _animationStep % 6 == 5) return Properties.Resources.FaviiconNoFreeSlots_2;
                    else if (_animationStep % 6 == 2 || _animationStep % 6 == 4) return Properties.Resources.FaviiconNoFreeSlots_3;
                    else return Properties.Resources.FaviiconNoFreeSlots_4;
                }
            }
            throw new ArgumentOutOfRangeException(nameof(_lastStatus));
        }
        #endregion
    }
}
