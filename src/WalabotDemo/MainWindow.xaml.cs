/*
 * Drives a Walabot radar device from a WPF window through a guided first-run tutorial and four
 * demo tabs. On start-up and on USB arrival it connects through walabotAPI, and a registry flag
 * decides whether the tutorial locks the demo tabs. Each tab's Apply_* method reconnects if
 * isConnected is false and calls Stop to end any running acquisition task. It then pushes a
 * profile and settings to the device and calls a matching Start_* method. Start_* runs a
 * background Task that loops while the shared started flag is true: it calls Trigger, fetches
 * data, and posts drawing work to the Dispatcher. UpdateStatusTab reads device status on every
 * pass to show calibration progress or a disconnect notice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WalabotAPI_NET;
using System.Threading;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace WalabotDemo
{
    public partial class MainWindow
    {





        #region Auxilary Functions

        /// <summary>
        /// Paints the connection indicator from isConnected alone: green when true, red when false.
        /// It sets a UI element directly, so it must run on the UI thread; its callers here,
        /// HwndHandler and Window_Initialized, both do.
        /// </summary>
        private void ChangeConnectionLightColor()
        {

            if (isConnected)
            {
                connectionLight.Fill = new SolidColorBrush(Colors.Green);

            }
            else
            {
                connectionLight.Fill = new SolidColorBrush(Colors.Red);
            }
        }

        #endregion

        /// <summary>
        /// Name passed to walabotAPI.Initialize in every connect path (start-up, USB arrival and
        /// each Apply_* method), so all of them load the same configuration.
        /// </summary>
        private const string CONFIG_FILE_NAME = ".config";
        /// <summary>
        /// Set only by GetVersions, from whether the device version string contains "EU". Apply_Raw
        /// reads it to start the Imaging profile at 6.3 instead of 5.0, and it stays false until
        /// GetVersions runs.
        /// </summary>
        bool isBoardEU = false;
        /// <summary>
        /// True until the tutorial is finished, read from the registry in the constructor. While
        /// true, the demo tabs stay disabled, the video slider is hidden and the Continue button
        /// waits for each step's video to end. It is cleared when the last step is reached.
        /// </summary>
        bool firstAppUsage = false;
        /// <summary>
        /// The one device handle used by the UI thread and by every acquisition task. Reconnecting
        /// always follows the same order: Clean, Initialize with CONFIG_FILE_NAME, then ConnectAny.
        /// </summary>
        public WalabotAPI walabotAPI = new WalabotAPI();
        /// <summary>
        /// Pixels per centimetre on the targets canvas, recomputed on every drawn frame in
        /// Start_SensorTargets from the canvas size and the arena limits stored by Apply_Sensor.
        /// </summary>
        double canvasRatioX = 1, canvasRatioY = 1;
        /// <summary>
        /// Debounce flags for USB notifications. Usb_DeviceAdded sets connect true and remove
        /// false, and Usb_DeviceRemoved does the reverse. So a repeated arrival message is ignored
        /// until a removal comes in between, and the same holds the other way round.
        /// </summary>
        bool removeUSBevent = false, connectUSBevent = false;
        /// <summary>
        /// Device type value in the broadcast header that marks a device-interface notification;
        /// only messages of this type are read as the larger DEV_BROADCAST_DEVICEINTERFACE struct.
        /// </summary>
        const uint DBT_DEVTYP_DEVICEINTERFACE = 5;

        /// <summary>
        /// Managed mirror of the Win32 device-interface broadcast. Sequential layout lets
        /// Marshal.PtrToStructure map the fields in order, and the ByValTStr attribute reads
        /// dbcc_name as a fixed 255-character buffer holding the device path that HwndHandler
        /// searches.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }
        /// <summary>
        /// Header shared by all device broadcasts. HwndHandler reads it first, because lparam
        /// points to a different struct for each device type and only the interface type may be
        /// read as DEV_BROADCAST_DEVICEINTERFACE.
        /// </summary>
        struct DEV_BROADCAST_HDR
        {
            public UInt32 dbch_Size;
            public UInt32 dbch_DeviceType;
            public UInt32 dbch_Reserved;
        }

        /// <summary>
        /// Result of the last call wrapped by ExToRVal. Many calls on both threads overwrite it, so
        /// a check only means something right after the assignment it follows.
        /// </summary>
        WALABOT_RESULT lastError = WALABOT_RESULT.WALABOT_SUCCESS;
        /// <summary>
        /// Filled by UpdateStatusTab from GetStatus. While the status is calibrating,
        /// lastStatusParam is shown as the calibration progress value.
        /// </summary>
        WalabotAPI_NET.APP_STATUS lastStatus;
        double lastStatusParam;
        /// <summary>
        /// Set while UpdateStatusTab sees the calibrating status. The first update after
        /// calibration uses it to run the post-calibration wait once, then clears it.
        /// </summary>
        bool afterCal = false;

        /// <summary>
        /// Sliding window of the closest target from the last winSize frames, newest at index 0.
        /// Start_SensorTargets copies its coordinates into xVec, yVec and zVec to take a per-axis
        /// median.
        /// </summary>
        TrackerTarget[] targetWindow = new TrackerTarget[winSize];
        double[] xVec = new double[winSize];
        double[] yVec = new double[winSize];
        double[] zVec = new double[winSize];

        /// <summary>
        /// The acquisition task started by the last Start_* call. Stop waits on it and then sets it
        /// to null, so a second task only runs alongside it if a Start_* call is made without Stop
        /// first.
        /// </summary>
        Task mainLoopTask;
        /// <summary>
        /// started is the loop's run flag: each task sets it true when it begins, and Stop clears
        /// it so the while loop exits at its next check.
        /// </summary>
        bool started = false, disconnected = false;

        /// <summary>
        /// Last raw image built on the UI thread from buf with the img_colors palette, then
        /// assigned to the raw image control of the active tab.
        /// </summary>
        BitmapSource bitmapSource;


        /// <summary>
        /// Arena limits in centimetres and degrees that Apply_Sensor stores for the drawing code in
        /// Start_SensorTargets. sensorYMax, sensorRMin, sensorRMax and sensorPMax set the canvas
        /// scale, the range rings and the shadow triangles.
        /// </summary>
        double sensorXMin;
        double sensorXMax;
        double sensorYMin;
        double sensorYMax;
        double sensorRMin;
        double sensorRMax;
        double sensorPMax;
        double sensorPMin;
        /// <summary>
        /// Indexed8 pixel buffer, one byte per cell, stored row by row with width sizeX. The loop
        /// task rebuilds it each frame and BitmapSource.Create reads it on the UI thread.
        /// </summary>
        byte[] buf;

        /// <summary>
        /// Length of the target smoothing window (a median over 10 frames). Start_Raw also uses it
        /// as the largest number of signal graphs it will draw.
        /// </summary>
        const int winSize = 10;

        /// <summary>
        /// Started in Apply_Sensor and Apply_Inwall just before the profile is set. UpdateStatusTab
        /// uses its elapsed time to hold off after calibration until 7 seconds have passed since
        /// that start.
        /// </summary>
        Stopwatch sw;

        //breathing profile
        double[] powerValues = new double[200];
        /// <summary>
        /// Polyline points for the breathing chart, one per entry of the 200-sample powerValues
        /// ring above. Start_Breathing rebuilds it and each drawn frame moves the points.
        /// </summary>
        PointCollection points = null;
        /// <summary>
        /// Write position in powerValues and the x position of the red cursor. Start_Breathing
        /// resets it to 0, and it wraps back to 0 after the last point.
        /// </summary>
        int pointIndex = 0;
        /// <summary>
        /// Frequency range Apply_Raw assigns for the chosen profile, for example 3.3 to 10 for
        /// "Wide Band".
        /// </summary>
        double startFreq;
        double endFreq;

        /// <summary>
        /// Whether the device is taken to be connected. It is set true after ConnectAny succeeds,
        /// and set false on USB removal or when Trigger fails in a loop. Every Apply_* method
        /// reconnects first when it is false.
        /// </summary>
        bool isConnected = false;

        /// <summary>
        /// 256-entry palette built in the constructor from colorMapJet. It is used for every raw
        /// image, so each byte in buf selects one colour.
        /// </summary>
        BitmapPalette img_colors;


        /// <summary>
        /// Antenna pairs of the current profile, replaced by a new collection in Apply_Raw and
        /// Start_Breathing. Start_Raw reads the isSelected flag of each entry on every frame, and
        /// lstPairs_SelectionChanged sets that flag.
        /// </summary>
        ObservableCollection<AntennaPairInfo> antennaPairInfos = new ObservableCollection<AntennaPairInfo>();



        /// <summary>
        /// Zero-based index of the current tutorial step, used as the key into stepsStatus and
        /// stepsVideos. The header shows it plus one.
        /// </summary>
        uint stepNum = 0;
        /// <summary>
        /// Per-step flag that becomes true once that step's video has ended; all entries start true
        /// when it isn't the first usage. It decides whether the Continue button is shown.
        /// </summary>
        Dictionary<uint, bool> stepsStatus;
        /// <summary>
        /// Step index to video path. The last entry is a text placeholder: reaching that index
        /// shows LastStepGrid instead of playing a video.
        /// </summary>
        Dictionary<uint, string> stepsVideos;

        WebBrowser youTubePlayer;

        /// <summary>
        /// Set in Window_Initialized to "WalabotVex" or "WalabotSDK" from the running assembly's
        /// path, and used as a folder name in every video path.
        /// </summary>
        string deviceType = "";

        /// <summary>
        /// Packed RGB integers: red in bits 16-23, green in bits 8-15, blue in bits 0-7. The
        /// constructor unpacks the first 256 of them into img_colors.
        /// </summary>
        int[] colorMapJet = new int[] { 131, 135, 139, 143, 147, 151, 155, 159, 163, 167, 171, 175, 179, 183, 187, 191, 195, 199, 203, 207, 211, 215, 219, 223, 227, 231, 235, 239, 243, 247, 251, 255, 1023, 2047, 3071, 4095, 5119, 6143, 7167, 8191, 9215, 10239, 11263, 12287, 13311, 14335, 15359, 16383, 17407, 18431, 19455, 20479, 21503, 22527, 23551, 24575, 25599, 26623, 27647, 28671, 29695, 30719, 31743, 32767, 33791, 34815, 35839, 36863, 37887, 38911, 39935, 40959, 41983, 43007, 44031, 45055, 46079, 47103, 48127, 49151, 50175, 51199, 52223, 53247, 54271, 55295, 56319, 57343, 58367, 59391, 60415, 61439, 62463, 63487, 64511, 65535, 262139, 524279, 786419, 1048559, 1310699, 1572839, 1834979, 2097119, 2359259, 2621399, 2883539, 3145679, 3407819, 3669959, 3932099, 4194239, 4456379, 4718519, 4980659, 5242799, 5504939, 5767079, 6029219, 6291359, 6553499, 6815639, 7077779, 7339919, 7602059, 7864199, 8126339, 8388479, 8650619, 8912759, 9174899, 9437039, 9699179, 9961319, 10223459, 10485599, 10747739, 11009879, 11272019, 11534159, 11796299, 12058439, 12320579, 12582719, 12844859, 13106999, 13369139, 13631279, 13893419, 14155559, 14417699, 14679839, 14941979, 15204119, 15466259, 15728399, 15990539, 16252679, 16514819, 16776960, 16775936, 16774912, 16773888, 16772864, 16771840, 16770816, 16769792, 16768768, 16767744, 16766720, 16765696, 16764672, 16763648, 16762624, 16761600, 16760576, 16759552, 16758528, 16757504, 16756480, 16755456, 16754432, 16753408, 16752384, 16751360, 16750336, 16749312, 16748288, 16747264, 16746240, 16745216, 16744192, 16743168, 16742144, 16741120, 16740096, 16739072, 16738048, 16737024, 16736000, 16734976, 16733952, 16732928, 16731904, 16730880, 16729856, 16728832, 16727808, 16726784, 16725760, 16724736, 16723712, 16722688, 16721664, 16720640, 16719616, 16718592, 16717568, 16716544, 16715520, 16714496, 16713472, 16712448, 16711680, 16449536, 16187392, 15925248, 15663104, 15400960, 15138816, 14876672, 14614528, 14352384, 14090240, 13828096, 13565952, 13303808, 13041664, 12779520, 12517376, 12255232, 11993088, 11730944, 11468800, 11206656, 10944512, 10682368, 10420224, 10158080, 9895936, 9633792, 9371648, 9109504, 8847360, 8585216, 8323072 };

        /// <summary>
        /// Packed RGB table in the same layout as colorMapJet.
        /// </summary>
        int[] colorMapBone = new int[] { 0, 1, 65794, 131587, 197381, 263174, 328967, 394760, 460553, 460555, 526348, 592141, 657934, 723728, 789521, 855314, 921107, 921108, 986902, 1052695, 1118488, 1184281, 1250074, 1315868, 1381661, 1381662, 1447455, 1513248, 1579042, 1644835, 1710628, 1776421, 1842214, 1842216, 1908009, 1973802, 2039595, 2105388, 2171182, 2236975, 2302768, 2302769, 2368563, 2434356, 2500149, 2565942, 2631735, 2697529, 2763322, 2763323, 2829116, 2894909, 2960703, 3026496, 3092289, 3158082, 3158083, 3223877, 3289670, 3355463, 3421256, 3487049, 3552843, 3618636, 3684429, 3684430, 3750223, 3816017, 3881810, 3947603, 4013396, 4079190, 4144983, 4144984, 4210777, 4276570, 4342364, 4408157, 4473950, 4539743, 4605536, 4605538, 4671331, 4737124, 4802917, 4868710, 4934504, 5000297, 5066090, 5066091, 5131884, 5197678, 5263471, 5329264, 5395057, 5460851, 5526643, 5526900, 5592693, 5658486, 5724535, 5790328, 5856121, 5921914, 5987706, 5988219, 6054012, 6119805, 6185598, 6251647, 6317440, 6383233, 6383489, 6449282, 6515331, 6581124, 6646917, 6712710, 6778503, 6844552, 6910344, 6910601, 6976394, 7042187, 7108236, 7174029, 7239822, 7305615, 7371407, 7371920, 7437713, 7503506, 7569299, 7635092, 7701141, 7766934, 7832726, 7832983, 7899032, 7964825, 8030618, 8096411, 8162204, 8228253, 8294045, 8294302, 8360095, 8425888, 8491937, 8557730, 8623523, 8689316, 8755108, 8755621, 8821414, 8887207, 8953000, 9018793, 9084842, 9150635, 9216427, 9216684, 9282477, 9348526, 9414319, 9480112, 9545905, 9611954, 9677746, 9678003, 9743796, 9809589, 9875638, 9941431, 10007224, 10073017, 10138809, 10139322, 10205115, 10270908, 10336701, 10402494, 10468543, 10534336, 10600128, 10600385, 10666178, 10732227, 10798020, 10863813, 10929606, 10995655, 11061191, 11126984, 11258313, 11324106, 11389899, 11521228, 11587021, 11718350, 11783886, 11849679, 11981008, 12046801, 12112594, 12243923, 12309716, 12441045, 12506581, 12572374, 12703703, 12769496, 12835289, 12966618, 13032411, 13163740, 13229276, 13295069, 13426398, 13492191, 13557984, 13689313, 13755106, 13886435, 13951971, 14017764, 14149093, 14214886, 14280679, 14412008, 14477801, 14609130, 14674666, 14740459, 14871788, 14937581, 15003374, 15134703, 15200496, 15331825, 15397361, 15463154, 15594483, 15660276, 15726069, 15857398, 15923191, 16054520, 16120056, 16185849, 16317178, 16382971, 16448764, 16580093, 16645886, 16777215 };


        /// <summary>
        /// Reads the first-usage flag and exits if another instance is already running. It then
        /// builds the raw image palette and hooks the end of the tutorial video.
        /// </summary>
        public MainWindow()
        {
            firstAppUsage = FirstAppUsage();

            // Counts running processes whose name equals the entry assembly's file name without
            // extension. That count includes this process, so more than one means a second copy
            // has been started.
            if (Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count() > 1)
            {
                MessageBox.Show("This app is already running!");
                this.Close();
                // Environment.Exit ends the process at once, so neither InitializeComponent nor
                // the rest of the constructor runs for the duplicate copy.
                Environment.Exit(0);
            }

            InitializeComponent();

            // build the palette of the raw image from the jet color map
            List<Color> colors = new List<Color>();
            // Unpacks each packed value with shifts and modulo 256. For example, 197121 (3*65536 +
            // 2*256 + 1) gives red 3, green 2, blue 1.
            for (int i = 0; i < 256; i++)
            {
                int rgb = colorMapJet[i];
                colors.Add(Color.FromRgb((byte)((rgb >> 16) % 256), (byte)((rgb >> 8) % 256), (byte)(rgb % 256)));
            }
            img_colors = new BitmapPalette(colors);

            // Needs DemoVideo from InitializeComponent; ending a tutorial video marks the step
            // done through Video_MediaEnded.
            DemoVideo.Video.MediaEnded += new RoutedEventHandler(Video_MediaEnded);
        }


        /// <summary>
        /// Makes sure the window has a native handle, adds HwndHandler as a message hook on it and
        /// registers that handle for USB device notifications, so device-change messages reach the
        /// hook. Window_Initialized also calls it directly.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
            if (source != null)
            {
                IntPtr windowHandle = source.Handle;
                source.AddHook(HwndHandler);
                UsbNotification.RegisterUsbDeviceNotification(windowHandle);
            }
        }


        /// <summary>
        /// Handles device-change messages for arrival and removal of device interfaces whose path
        /// contains one of two hard-coded device ID substrings. Arrival reconnects through
        /// Usb_DeviceAdded and removal marks the device gone; both then repaint the indicator.
        /// Every path returns IntPtr.Zero with handled false, so WPF and any other hook still see
        /// each message.
        /// </summary>
        private IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            // WM_DEVICECHANGE
            if (msg == 0x0219)
            {
                // DBT_DEVICEREMOVECOMPLETE, DBT_DEVICEARRIVAL
                if (wparam.ToInt32() == 0x8004 || wparam.ToInt32() == 0x8000 || wparam.ToInt32() == 0x0219)
                {
                    // Reads only the common header first, and reads the full interface struct from
                    // the same pointer only when the type matches.
                    if (Marshal.PtrToStructure<DEV_BROADCAST_HDR>(lparam).dbch_DeviceType == DBT_DEVTYP_DEVICEINTERFACE)
                    {
                        DEV_BROADCAST_DEVICEINTERFACE deviceInterface = Marshal.PtrToStructure<DEV_BROADCAST_DEVICEINTERFACE>(lparam);

                        // react only to the Walabot devices
                        if (!deviceInterface.dbcc_name.Contains("VID_2C9C&PID_1000") && !deviceInterface.dbcc_name.Contains("VID_16E9&PID_0701"))
                        {
                            // Devices whose path matches neither substring are passed on
                            // untouched.
                            handled = false;
                            return IntPtr.Zero;
                        }

                        switch (wparam.ToInt32())
                        {
                            // Arrival is acted on only once until a removal is seen, because
                            // Usb_DeviceAdded sets connectUSBevent.
                            case 0x8000:
                                if (!connectUSBevent)
                                {
                                    Usb_DeviceAdded();
                                    ChangeConnectionLightColor();
                                }
                                break;
                            // Removal is acted on only once until the next arrival, because
                            // Usb_DeviceRemoved sets removeUSBevent.
                            case 0x8004:
                                if (!removeUSBevent)
                                {
                                    Usb_DeviceRemoved();
                                    ChangeConnectionLightColor();
                                }
                                break;
                        }
                    }
                }
            }

            handled = false;
            return IntPtr.Zero;
        }


        /// <summary>
        /// Only flips flags and clears isConnected; it doesn't stop a running loop. The loop finds
        /// the loss itself when Trigger fails, then calls Stop(false) and marks the device
        /// disconnected.
        /// </summary>
        private void Usb_DeviceRemoved()
        {
            connectUSBevent = false;
            removeUSBevent = true;
            isConnected = false;
        }


        /// <summary>
        /// Reconnects only when isConnected is false. On the help tab it connects directly and
        /// tells the user to continue. On a demo tab it runs that tab's Apply_* method, which
        /// reconnects, reconfigures and restarts the loop.
        /// </summary>
        private void Usb_DeviceAdded()
        {
            connectUSBevent = true;
            removeUSBevent = false;

            if (isConnected == false)
            {
                if (tab_help.IsSelected && isConnected == false)
                {
                    // Clean before Initialize resets any earlier session. A failure at either step
                    // returns silently, leaving isConnected false so a later arrival or Apply can
                    // retry.
                    walabotAPI.Clean();
                    lastError = ExToRVal(() => { walabotAPI.Initialize(CONFIG_FILE_NAME); });
                    if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                    lastError = ExToRVal(() => { walabotAPI.ConnectAny(); });
                    if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                    MessageBox.Show("The device is now connected, you can continue to the next step");
                    isConnected = true;
                }

                // Only one of these tabs can be selected, so at most one Apply_* runs; each
                // returns early to make that explicit.
                if (tabSensorTargets.IsSelected)
                {
                    Apply_Sensor();
                    return;
                }
                if (tabSensorBreathing.IsSelected)
                {
                    Apply_Breathing();
                    return;
                }
                if (tabImaging.IsSelected)
                {
                    Apply_Inwall();
                    return;
                }
                if (tabRaw.IsSelected)
                {
                    Apply_Raw();
                }
            }
        }


        /// <summary>
        /// Runs the action and turns a WalabotException into WALABOT_FAILURE, and normal completion
        /// into WALABOT_SUCCESS. Exceptions of other types are not caught, and the result carries
        /// only pass or fail, not the device's own error code.
        /// </summary>
        public WalabotAPI_NET.WALABOT_RESULT ExToRVal(Action x)
        {
            try
            {
                x();
                return WALABOT_RESULT.WALABOT_SUCCESS;
            }
            catch (WalabotException )
            {
                return WALABOT_RESULT.WALABOT_FAILURE;
            }
        }


        /// <summary>
        /// Reports whether the tutorial has still to be done, using the FirstUsage value under the
        /// current user's Software\WalabotDemo key. The key is created if it is missing. A missing
        /// value means first usage; a non-Boolean value, such as the string "0" written when the
        /// tutorial ends, means it is not.
        /// </summary>
        private bool FirstAppUsage()
        {
            string keyName = "FirstUsage";
            string keySubName = "WalabotDemo";

            RegistryKey rk_WalabotDemo_key;
            rk_WalabotDemo_key = Registry.CurrentUser.OpenSubKey(@"Software\" + keySubName, true);
            if (rk_WalabotDemo_key == null) //if the folder is not exits 
            {
                rk_WalabotDemo_key = Registry.CurrentUser.CreateSubKey(@"Software\" + keySubName); //create the folder
            }


            object checkVal = rk_WalabotDemo_key.GetValue(keyName); // reading the value of the key 

            // A null value means the tutorial has never been completed on this account.
            if (checkVal == null)

                return true; // key not exist, first usage of app

            else if (checkVal is Boolean) // if the key exist but its type is Boolean delete it
            {
                rk_WalabotDemo_key.DeleteSubKey(keyName);
                MessageBox.Show("An error occurred, app is closing -> please try to run the app again");
                this.Close();
                return true;
            }

            else // if the value of the key is 0
                return false; // this isn't the first usage

        }


        /// <summary>
        /// Loads a video by absolute path under manual control, rewinds it to zero and stops it. On
        /// first usage it also hides the seek slider and hides the Continue button unless the
        /// current step is already done. It calls PlayAndPauseFunc for every step after the first,
        /// so step 0 waits for the user.
        /// </summary>
        void InitializeMediaPlayer(MediaPlayer mp, string videoPath)
        {
            mp.DorrotorMediaPlayer.Video.Source = new Uri(videoPath, UriKind.Absolute);
            mp.DorrotorMediaPlayer.Video.LoadedBehavior = MediaState.Manual;
            mp.DorrotorMediaPlayer.Video.Position = new TimeSpan(0, 0, 0);
            mp.DorrotorMediaPlayer.stopFunc();

            if (firstAppUsage)
            {
                mp.DorrotorMediaPlayer.sliProgress.Visibility = Visibility.Collapsed;

                // stepsStatus is still null on the first call from Window_Initialized, which loads
                // the first video before InitializeStepsStatus runs.
                if (stepsStatus == null)
                    ContinueToNextStep_button.Visibility = Visibility.Hidden;
                else if (stepsStatus[stepNum] == false)
                    ContinueToNextStep_button.Visibility = Visibility.Hidden;

                if (stepNum != 0)
                {
                    mp.DorrotorMediaPlayer.PlayAndPauseFunc();
                }
            }

        }


        /// <summary>
        /// Example: with stepNum 1 and four entries in stepsVideos, the header ends in "Step 2/4".
        /// </summary>
        void UpdateStepsHeader()
        {
            TutorialHeader.Text = "Walabot API Tutorial Guide - Step " + (stepNum + 1).ToString() + "/" + stepsVideos.Count.ToString();
        }



        //app initialize 
        private void Window_Initialized(object sender, EventArgs e)
        {
            // Registers the device-change hook from this initialization handler as well as from
            // the normal OnSourceInitialized call.
            OnSourceInitialized(e);

            // The device name comes from whether the executing assembly's path contains "Vex"; it
            // selects the video folder for all later paths.
            deviceType = Assembly.GetExecutingAssembly().Location;

            if (deviceType.Contains("Vex"))
            {
                deviceType = "WalabotVex";
            }
            else
            {
                deviceType = "WalabotSDK";
            }



            // The first video must be loaded before LoadVideosDictionary, because step 0 of the
            // dictionary is read back from DemoVideo's current source.
            InitializeMediaPlayer(this.DemoVideo, @"C:\Program Files\Walabot\" + deviceType + @"\Videos\Step1-Connecting.mp4");
            LoadVideosDictionary();

            // On later runs every step starts as done, so Continue is never held back.
            if (firstAppUsage)
                InitializeStepsStatus(false);
            else
                InitializeStepsStatus(true);


            UpdateStepsHeader();


            //disable all sensors options in first appUsage
            if (firstAppUsage)
            {
                // Keeps the demo tabs unusable until the tutorial's last step enables them again.
                tabImaging.IsEnabled = false;
                tabSensorBreathing.IsEnabled = false;
                tabSensorTargets.IsEnabled = false;
                tabRaw.IsEnabled = false;
            }
            // A failed Initialize or ConnectAny returns quietly, leaving isConnected false and the
            // indicator unchanged until an Apply or a USB arrival connects.
            if (isConnected == false)
            {
                lastError = ExToRVal(() => { walabotAPI.Initialize(CONFIG_FILE_NAME); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                lastError = ExToRVal(() => { walabotAPI.ConnectAny(); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                isConnected = true;

                // The software version is added to the title only after a successful connection,
                // since it is read from the device library.
                this.Title += " - " + GetSWVersion();
                ChangeConnectionLightColor();
            }
        }



        /// <summary>
        /// Formats a media length as " (M:S)" without zero padding. For example, 125 seconds gives
        /// M 2 and S 5, so " (2:5)". It needs the media to be open, because Duration.TimeSpan
        /// throws when the duration has no time span.
        /// </summary>
        string VideoDurationCalc(MediaElement video)
        {
            int durSeconds = (int)video.NaturalDuration.TimeSpan.TotalSeconds;
            int M = durSeconds / 60;
            int S = durSeconds % 60;

            return " (" + M + ":" + S + ")";
        }


        // app closing
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Waits for the acquisition task to end before disconnecting, so the loop is not
            // calling Trigger on a device being disconnected.
            Stop(true);
            walabotAPI.Disconnect();
            // Closes every other open window of the application except those whose title contains
            // "walabot api tutorial", compared in lower case.
            foreach (Window window in Application.Current.Windows)
            {
                if (window.Title.ToLower().Contains("walabot api tutorial") == false)
                {
                    window.Close();
                }
            }
        }


        // tabs selection function
        private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // hide calibration message, comeback to origin state  
            if (panelCalibrating.Visibility == System.Windows.Visibility.Visible)
            {
                // A calibration banner left from the previous tab is hidden; the next
                // UpdateStatusTab shows it again if the device is calibrating.
                panelCalibrating.Visibility = System.Windows.Visibility.Collapsed;
            }

            // show pseudo code for the current tab

            txtShutdown.Text = @"
                Walabot_Stop();                                                                                                 // Stop recording
                Walabot_Disconnect();                                                                                           // Disconnect instrument
            ";


            // Each branch sets the calibration hint and pseudo-code for its tab, then runs that
            // tab's Apply_* method, which stops the previous tab's loop before starting its own.
            // The null checks cover the event firing before the tab fields are assigned.
            if (tabSensorTargets != null && tabSensorTargets.IsSelected)
            {
                // when calibrating for sensing, arena needs to be clear.

                CalibMessageFirstLine.Text = "Please make sure that the area infront of the antennas";
                CalibMessageSecondLine.Text = "is clear of moving objects when calibrating";

                txtSetup.Text = @"
                Walabot_ConnectAny();                                                                                           // Connect to device

                Walabot_SetProfile(PROF_SENSOR);                                                                                 // Load Sensor profile
                Walabot_SetThreshold(treshold);                                                                                 // Set image treshold

                Walabot_SetArenaR(Rmin, RMax, RRes);                                                                            // Set arena dimesions (Polar)
                Walabot_SetArenaTheta(Tmin, TMax, TRes);
                Walabot_SetArenaPhi(Pmin, PMax, PRes);

                if (MTI)                                                                                                        // Enable MTI filter if needed
                {
                    Walabot_SetDynamicImageFilter(FILTER_TYPE_MTI);
                }
                else
                {
                    Walabot_SetDynamicImageFilter(FILTER_TYPE_NONE);
                }
                ";


                txtMainLoop.Text = @"
                Walabot_Start();                                                                                                // Start recording loop

                if (!MTI)
                {
                    Walabot_StartCalibration();                                                                                 // MTI not set. calibrate now
                }

                Loop
                {
                    Walabot_GetStatus(&lastStatus, &lastStatusParam);                                                           // Read current status of Walabot
                    
                    Walabot_Trigger();                                                                                          // Trigger a new recording

                    Walabot_GetSensorTargets(&targetsPtr, &numTargets);                                                          // Get list of detected targets
                    Walabot_GetRawImageSlice(&imagePtr, &sizeX, &sizeY, &depth, &power);                                        // Get raw image slice snapshot

                    // Process collected data here
                }
                ";

                // Switching to this tab reconfigures the device and starts tracking at once,
                // without pressing Apply.
                Apply_Sensor();
            }
            else if (tabImaging != null && tabImaging.IsSelected)
            {
                // when calibrating for imaging, arena is the wall, and the walabot
                // should be moving along the arena (parallel to the wall).
                CalibMessageFirstLine.Text = "When calibrating for imaging, put your Walabot against";
                CalibMessageSecondLine.Text = "the wall and move it around while calibration is performed";

                txtSetup.Text = @"
                Walabot_ConnectAny();                                                                                           // Connect to device

                if (Drywall)                                                                                                    // Load imaging profile
                {                                                                                                               // according to wall type.
                    Walabot_SetProfile(PROF_SHORT_EANGE_IMAGING);      
                    Walabot_SetAdvancedParameter(PARAM_DIALECTRIC_CONSTANT, 1);                                                  
                }
                else if (Concrete)
                {
                    Walabot_SetProfile(PROF_SHORT_EANGE_IMAGING);                                                       
                    Walabot_SetAdvancedParameter(PARAM_DIALECTRIC_CONSTANT, 3.5);                                                  
                }  

                Walabot_SetThreshold(treshold);                                                                                 // Set image treshold
                Walabot_SetDynamicImageFilter(FILTER_TYPE_NONE);                                                                // Disable dynamic filters

                Walabot_SetArenaX(Xmin, XMax, XRes);                                                                            // Set arena dimensions (cartesian)
                Walabot_SetArenaY(Ymin, YMax, YRes);
                Walabot_SetArenaZ(Zmin, ZMax, ZRes);
                ";

                txtMainLoop.Text = @"
                Walabot_Start();                                                                                                // Start recording loop
                
                Walabot_StartCalibration();                                                                                     // MTI not set. calibrate now

                Loop
                {
                    Walabot_GetStatus(&lastStatus, &lastStatusParam);                                                           // Read current status of Walabot
                    
                    Walabot_Trigger();                                                                                          // Trigger a new recording

                    Walabot_GetImagingTargets(&targetsPtr, &numTargets);                                                        // Get list of in-wall targets
                    Walabot_GetRawImageSlice(&imagePtr, &sizeX, &sizeY, &depth, &power);                                        // Get raw image slice snapshot

                    // Process collected data here
                }
                ";

                // Switching to this tab reconfigures the device and calibrates at once.
                Apply_Inwall();
            }
            else if (tabSensorBreathing != null && tabSensorBreathing.IsSelected)
            {
                txtSetup.Text = @"
                Walabot_ConnectAny();                                                                                           // Connect to device

                Walabot_SetProfile(PROF_SENSOR_NARROW);                                                                          // Load Sensor profile

                Walabot_SetArenaR(Rmin, RMax, RRes);                                                                            // Set arena dimesions (Polar)
                Walabot_SetArenaTheta(Tmin, TMax, TRes);
                Walabot_SetArenaPhi(Pmin, PMax, PRes);

                Walabot_SetDynamicImageFilter(FILTER_TYPE_DERIVATIVE);                                                          // Enable Derivative filter
                ";


                txtMainLoop.Text = @"
                Walabot_Start();                                                                                                // Start recording loop

                Loop
                {
                    Walabot_GetStatus(&lastStatus, &lastStatusParam);                                                           // Read current status of Walabot
                    
                    Walabot_Trigger();                                                                                          // Trigger a new recording

                    Walabot_GetImageEnergy(out energy);                                                                         

                    // Process collected data here
                }
                ";

                // Switching to this tab restarts breathing capture with the arena in its text
                // boxes.
                Apply_Breathing();
            }
            else if (tabRaw != null && tabRaw.IsSelected)
            {
                txtSetup.Text = @"
                Walabot_ConnectAny();                                                                                           // Connect to device

                Walabot_SetProfile(selected_profile);                                                                           // Load selected profile

                Walabot_GetAntennaPairs(&antennaPairsPtr, &numPairs);                                                           // Get list of Tx & Rx antenna pairs
                ";


                txtMainLoop.Text = @"
                Walabot_Start();                                                                                                // Start recording loop

                Loop
                {
                    Walabot_GetStatus(&lastStatus, &lastStatusParam);                                                           // Read current status of Walabot
                    
                    Walabot_Trigger();                                                                                          // Trigger a new recording

                    Walabot_GetSignal(txAntenna, rxAntenna, &signalPtr, &timeAxisPtr, &numPhasors);                             // Get signal data for Tx & Rx pair

                    // Process collected data here
                }
                ";

                // Picks the first profile and the second graph entry before Apply_Raw reads
                // comboProfiles.Text to choose the profile.
                comboProfiles.SelectedIndex = 0;
                comboGraph1.SelectedIndex = 1;

                Apply_Raw();
            }
            // Marks the event handled so it stops bubbling further up the element tree.
            e.Handled = true;

            // the code and links are shown only on the demo tabs
            if (tab_help.IsSelected)
            {
                // The help tab returns here, before the pause below, so the tutorial video is left
                // playing.
                btnShowCode.Visibility = Visibility.Hidden;
                ConstantsLinks.Visibility = Visibility.Hidden;
                return;
            }

            // On demo tabs the code button and constant links appear, and the tutorial video is
            // paused.
            btnShowCode.Visibility = Visibility.Visible;
            ConstantsLinks.Visibility = Visibility.Visible;
            DemoVideo.DorrotorMediaPlayer.Video.Pause();
        }

        /// <summary>
        /// Colours the sensor Apply button: green after Apply, red when an input has changed.
        /// Dispatcher.Invoke lets any thread call it, and nothing happens while the button field is
        /// still null.
        /// </summary>
        public void changeApplyCalibrateBtnColor(bool on)
        {
            // Change the color of the apply & calibrate button
            // to indicate the values changed

            if (btnSensorRadar != null)
            {
                if (on)
                {
                    this.Dispatcher.Invoke<Brush>(() => btnSensorRadar.Background = Brushes.Green);
                }
                else
                {
                    this.Dispatcher.Invoke<Brush>(() => btnSensorRadar.Background = Brushes.Red);
                }
            }

        }

        /// <summary>
        /// Marks the settings as applied, then reconfigures and restarts sensor tracking.
        /// </summary>
        private void btnSensor_Click(object sender, RoutedEventArgs e)
        {
            // Apply Sensor profile with the selected arena & perfom calibration

            changeApplyCalibrateBtnColor(true);

            Apply_Sensor();
        }

        private void btnApplyInwall_Click(object sender, RoutedEventArgs e)
        {
            Apply_Inwall();
        }

        private void btnApplyBreathing_Click(object sender, RoutedEventArgs e)
        {
            Apply_Breathing();
        }

        private void btnRawApplyProfile_Click(object sender, RoutedEventArgs e)
        {
            Apply_Raw();
        }

        private void comboProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // SelectionChanged is a bubbling routed event. Marking it handled stops a profile
            // change from reaching the tab control's handler, which would otherwise run Apply_*
            // again.
            e.Handled = true;
        }

        private void comboWallType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Handled for the same reason as the profile combo: the wall type change must not
            // re-run the tab handler. The new wall type takes effect on the next Apply.
            e.Handled = true;
        }

        private void btnCloseCode_Click(object sender, RoutedEventArgs e)
        {
            // Hides the pseudo-code panel that btnShowCode_Click shows.
            panelPseudoCode.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void btnShowCode_Click(object sender, RoutedEventArgs e)
        {
            panelPseudoCode.Visibility = System.Windows.Visibility.Visible;
        }


        /// <summary>
        /// Sets up sensor tracking in a fixed order: reconnect if needed, stop the running loop,
        /// then read and mirror the arena text boxes. It then sets the tracker profile, threshold
        /// and polar arena, reads back the values in effect, and chooses MTI filtering or starts a
        /// calibration. Any failure updates the status and returns without starting a loop.
        /// </summary>
        private void Apply_Sensor()
        {
            double Rmin = 0;
            double RMax = 0;
            double RRes = 0;
            double Tmin = 0;
            double TMax = 0;
            double TRes = 0;
            double Pmin = 0;
            double PMax = 0;
            double PRes = 0;
            double treshold = 0;
            bool inputValid = false;
            bool useMTI = true;


            // Reconnecting here lets Apply work after a USB unplug or a failed start-up
            // connection.
            if (isConnected == false)
            {
                walabotAPI.Clean();
                lastError = ExToRVal(() => { walabotAPI.Initialize(CONFIG_FILE_NAME); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                lastError = ExToRVal(() => { walabotAPI.ConnectAny(); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                isConnected = true;
            }

            // Stop must come before any device setting, since it ends the acquisition loop and
            // calls the device's Stop.
            Stop(true);
            UpdateStatusTab();

            // UI controls are read inside Dispatcher.Invoke. A return inside this lambda only
            // leaves the lambda, which is why inputValid is checked after it.
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    // ray need absolut values
                    txtPhiMax.Text = txtPhiMax.Text.Replace("-", "");
                    txtThetaMax.Text = txtThetaMax.Text.Replace("-", "");

                    // and min value in the negative sector
                    txtPhiMin.Text = "-" + txtPhiMax.Text;
                    txtThetaMin.Text = "-" + txtThetaMax.Text;


                    Rmin = Convert.ToDouble(txtRmin.Text);
                    RMax = Convert.ToDouble(txtRmax.Text);
                    RRes = Convert.ToDouble(txtRres.Text);
                    Tmin = Convert.ToDouble(txtThetaMin.Text);
                    TMax = Convert.ToDouble(txtThetaMax.Text);
                    TRes = Convert.ToDouble(txtThetaRes.Text);
                    Pmin = Convert.ToDouble(txtPhiMin.Text);
                    PMax = Convert.ToDouble(txtPhiMax.Text);
                    PRes = Convert.ToDouble(txtPhiRes.Text);

                    // The drawing code reads these field copies, taken from the typed values
                    // before the device read-back below.
                    sensorPMax = PMax;
                    sensorPMin = Pmin;

                    // Horizontal extent from the maximum range and the theta limits. For example,
                    // RMax 100 and Tmin -20 give 100 * sin(-20°), about -34.2.
                    sensorXMin = RMax * Math.Sin((Tmin * Math.PI) / 180);
                    sensorXMax = RMax * Math.Sin((TMax * Math.PI) / 180);

                    // Math.Cos(0) is 1, so these are range times sin(phi). For example, RMax 100
                    // and PMax 45 give sensorYMax 100 * 0.7071, about 70.7, which later sets the
                    // canvas width scale.
                    sensorYMin = Rmin * Math.Cos(0) * Math.Sin((Pmin * Math.PI) / 180);
                    sensorYMax = RMax * Math.Cos(0) * Math.Sin((PMax * Math.PI) / 180);

                    sensorRMin = Rmin;
                    sensorRMax = RMax;

                    // The threshold is parsed last, so a bad threshold still leaves the sensor*
                    // fields updated above.
                    treshold = Convert.ToDouble(txtTreshold.Text);
                    inputValid = true;
                }
                catch
                {
                    lastError = WALABOT_RESULT.WALABOT_FAILURE;
                    UpdateStatusTab();
                    MessageBox.Show("Make sure arena and threshold values are numeric", "Invalid input", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Leaves only the dispatcher lambda; the method ends at the inputValid check
                    // below.
                    return;
                }
                // The MTI choice is captured here and used after the arena is set.
                useMTI = chkMTI.IsChecked.Value;
            }
            );
            // The arena or threshold text was not numeric and the user was already told, so the
            // device is left stopped and unchanged.
            if (!inputValid)
            {
                return;
            }

            // A fresh stopwatch times from profile setup through calibration; UpdateStatusTab uses
            // it to pad the time after calibration.
            sw = new Stopwatch();
            sw.Start();
            // The tracker profile must be set before the threshold and arena, which apply to the
            // loaded profile.
            lastError = ExToRVal(() => { walabotAPI.SetProfile(APP_PROFILE.PROF_TRACKER); });
            UpdateStatusTab();
            if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                UpdateStatusTab();
                return;
            }

            // set threshold
            lastError = ExToRVal(() => { walabotAPI.SetThreshold(treshold); });
            // A rejected threshold stops setup here, before the arena is set.
            if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                UpdateStatusTab();
                MessageBox.Show("Error occur, please try different threshold value", "ERROR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // All three arena setters run before the check, so one failure doesn't skip the
            // others, and a single message covers all three.
            var Arena_R_Error = ExToRVal(() => { walabotAPI.SetArenaR(Rmin, RMax, RRes); });
            var Arena_Theta_Error = ExToRVal(() => { walabotAPI.SetArenaTheta(Tmin, TMax, TRes); });
            var Arena_Phi_Error = ExToRVal(() => { walabotAPI.SetArenaPhi(Pmin, PMax, PRes); });

            if (Arena_R_Error != WALABOT_RESULT.WALABOT_SUCCESS ||
                Arena_Theta_Error != WALABOT_RESULT.WALABOT_SUCCESS ||
                Arena_Phi_Error != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                UpdateStatusTab();
                MessageBox.Show("Error occur, please try different arena size", "ERROR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reads back what the device now holds so the text boxes show the values in effect;
            // any failed read stops setup without starting the loop.
            lastError = ExToRVal(() => { treshold = walabotAPI.GetThreshold(); });
            if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                UpdateStatusTab();
                return;
            }

            lastError = ExToRVal(() => { walabotAPI.GetArenaR(ref Rmin, ref RMax, ref RRes); });
            if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                UpdateStatusTab();
                return;
            }

            lastError = ExToRVal(() => { walabotAPI.GetArenaTheta(ref Tmin, ref TMax, ref TRes); });
            if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                UpdateStatusTab();
                return;
            }

            lastError = ExToRVal(() => { walabotAPI.GetArenaPhi(ref Pmin, ref PMax, ref PRes); });
            if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                UpdateStatusTab();
                return;
            }

            // Writes the read-back values into the text boxes on the UI thread.
            this.Dispatcher.Invoke(() =>
            {
                txtTreshold.Text = "" + treshold;
                txtRmin.Text = "" + Rmin;
                txtRmax.Text = "" + RMax;
                txtRres.Text = "" + RRes;
                txtThetaMin.Text = "" + Tmin;
                txtThetaMax.Text = "" + TMax;
                txtThetaRes.Text = "" + TRes;
                txtPhiMin.Text = "" + Pmin;
                txtPhiMax.Text = "" + PMax;
                txtPhiRes.Text = "" + PRes;
            }
            );


            // With MTI on, no explicit calibration is started. With MTI off, the filter is cleared
            // and a calibration runs, which UpdateStatusTab shows while the loop runs.
            if (useMTI)
            {
                lastError = ExToRVal(() => { walabotAPI.SetDynamicImageFilter(FILTER_TYPE.FILTER_TYPE_MTI); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
                {
                    UpdateStatusTab();
                    return;
                }
            }
            else
            {
                lastError = ExToRVal(() => { walabotAPI.SetDynamicImageFilter(FILTER_TYPE.FILTER_TYPE_NONE); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
                {
                    UpdateStatusTab();
                    return;
                }

                lastError = ExToRVal(() => { walabotAPI.StartCalibration(); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
                {
                    UpdateStatusTab();
                    return;
                }
            }

            UpdateStatusTab();
            // The loop starts only after every setting above succeeded.
            Start_SensorTargets();
        }
        /// <summary>
        /// Starts the tracking loop on a background task. Each pass triggers a recording and sorts
        /// the tracker targets by distance. It smooths the closest target by a per-axis median over
        /// the last winSize frames and copies the raw slice into buf. Drawing is then posted to the
        /// UI thread without waiting for it.
        /// </summary>
        private void Start_SensorTargets()
        {

            // The task is built here and started at the end of the method; it sets started itself
            // before calling the device's Start.
            mainLoopTask = new Task(() =>
            {
                this.started = true;

                // The Start result is not checked; the first Trigger call reveals a device that
                // didn't start.
                lastError = ExToRVal(() => { walabotAPI.Start(); });

                while (started)
                {
                    UpdateStatusTab();

                    // A failed Trigger is treated as a lost device. Stop(false) is used because
                    // this code runs on the loop task itself, and waiting for its own task would
                    // never return.
                    lastError = ExToRVal(() => { walabotAPI.Trigger(); });
                    if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
                    {
                        Stop(false);
                        ExToRVal(() => { walabotAPI.Disconnect(); });
                        isConnected = false;
                        UpdateStatusTab();
                        return;
                    }

                    // Declared inside the loop, so each drawing closure captures its own frame's
                    // targets, sizes and count.
                    TrackerTarget[] targets = { };
                    int[,] sliceRes;

                    int sizeX = 0;
                    int sizeY = 0;
                    double depth = -1;
                    double power = 0;

                    int numTargets = 5;
                    SolidColorBrush[] colors = { Brushes.Red, Brushes.Red, Brushes.Red, Brushes.Red, Brushes.Red };

                    // If GetTrackerTargets throws, targets keeps this five-element array and the
                    // frame goes on with it.
                    targets = new TrackerTarget[5];

                    lastError = ExToRVal(() =>
                    {
                        targets = walabotAPI.GetTrackerTargets();
                    });

                    UpdateStatusTab();

                    numTargets = targets.Length;

                    // Sorts by squared distance in the y-z plane; squaring keeps the same order as
                    // the true distance, so no square root is needed.
                    targets = targets.Take(numTargets).OrderBy(x => (x.zPosCm * x.zPosCm) + (x.yPosCm * x.yPosCm)).ToArray();

                    // With no targets, the window and median are left untouched for this frame.
                    if (numTargets > 0)
                    {
                        // Shifts the window one place toward the end, dropping the oldest entry,
                        // and puts this frame's closest target at index 0.
                        for (int i = targetWindow.Count() - 1; i > 0; --i)
                        {
                            targetWindow[i] = targetWindow[i - 1];
                        }

                        targetWindow[0] = targets[0];


                        for (int i = 0; i < targetWindow.Count(); ++i
                            )
                        {
                            xVec[i] = targetWindow[i].xPosCm;
                            yVec[i] = targetWindow[i].yPosCm;
                            zVec[i] = targetWindow[i].zPosCm;
                        }

                        // The median is the element at index 10 / 2 = 5 of a sorted copy. For x
                        // values 1 to 10 that gives 6. Only targets[0] is smoothed; the others are
                        // drawn as received.
                        targets[0].xPosCm = xVec.OrderBy(x => x).ToArray()[targetWindow.Count() / 2];
                        targets[0].yPosCm = yVec.OrderBy(x => x).ToArray()[targetWindow.Count() / 2];
                        targets[0].zPosCm = zVec.OrderBy(x => x).ToArray()[targetWindow.Count() / 2];
                    }

                    lastError = ExToRVal(() =>
                        {
                            sliceRes = walabotAPI.GetRawImageSlice(ref sizeX, ref sizeY, ref depth, ref power);

                            // Transposes the slice from [x, y] indexing into rows of width sizeX.
                            // The byte cast keeps the low 8 bits, so each cell is a valid palette
                            // index.
                            buf = new byte[sizeX * sizeY];
                            for (int j = 0; j < sizeY; j++)
                            {
                                for (int i = 0; i < sizeX; i++)
                                {
                                    buf[sizeX * j + i] = (byte)sliceRes[i, j];
                                }
                            }
                        }
                    );




                    UpdateStatusTab();


                    // InvokeAsync lets the loop start the next Trigger without waiting for the
                    // frame to be drawn.
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        // One target is shown by default; the 3 check runs after the 2 check, so 3
                        // wins if both are set.
                        int targetsToDisplay = 1;

                        if (rbTargets2.IsChecked.Value)
                        {
                            targetsToDisplay = 2;
                        }

                        if (rbTargets3.IsChecked.Value)
                        {
                            targetsToDisplay = 3;
                        }
                        imgSensorTargetsXY.Children.Clear();

                        // Half the canvas width spans sensorYMax and the full height spans the
                        // range interval. For example, width 400 with sensorYMax 70.7 gives about
                        // 2.83 px/cm, and height 300 with range 10 to 100 gives about 3.33 px/cm.
                        canvasRatioX = imgSensorTargetsXY.ActualWidth / 2 / sensorYMax;
                        canvasRatioY = imgSensorTargetsXY.ActualHeight / (sensorRMax - sensorRMin);

                        var ellipse = new Ellipse
                        {
                            Stroke = Brushes.Green,
                            Opacity = 0.5,
                            StrokeThickness = 2,
                            Fill = Brushes.Green
                        };
                        // The outer green disc has radius RMax on both axes.
                        ellipse.Height = sensorRMax * canvasRatioY * 2;
                        ellipse.Width = sensorRMax * canvasRatioX * 2;
                        imgSensorTargetsXY.Children.Add(ellipse);


                        // draw shadow for unsupported arena
                        double bigTriangleHight = sensorRMax * Math.Cos((sensorPMax * Math.PI) / 180) - sensorRMin;
                        // Height of the unsupported corners: RMax * cos(PMax) - RMin. For example,
                        // RMax 100, PMax 45 and RMin 10 give 60.7 cm, about 202 px at 3.33 px/cm.
                        // xShadow is 60.7 * tan(45°) * 2.83, about 172 px along the bottom edge.
                        double smallTriangleHight = (bigTriangleHight) * canvasRatioY;
                        double xShadow = bigTriangleHight * Math.Tan((sensorPMax * Math.PI) / 180) * canvasRatioX;

                        var innerMostObstcel = new Ellipse
                        {

                            Stroke = Brushes.Black,
                            Opacity = 1,
                            StrokeThickness = 1,
                            Fill = Brushes.Black
                        };
                        // The inner black disc has radius RMin and hides the region closer than
                        // the minimum range.
                        innerMostObstcel.Height = sensorRMin * canvasRatioY * 2;
                        innerMostObstcel.Width = sensorRMin * canvasRatioX * 2;
                        imgSensorTargetsXY.Children.Add(innerMostObstcel);

                        // Every circle is centred at the bottom centre shifted down by
                        // RMin*canvasRatioY. A range of RMin then lands exactly on the bottom edge
                        // and RMax on the top edge, since (RMax - RMin) * canvasRatioY equals the
                        // canvas height.
                        Canvas.SetLeft(ellipse, imgSensorTargetsXY.ActualWidth / 2 - (ellipse.Width / 2));
                        Canvas.SetTop(ellipse, imgSensorTargetsXY.ActualHeight + innerMostObstcel.Height / 2 - ellipse.Height / 2);

                        Canvas.SetLeft(innerMostObstcel, imgSensorTargetsXY.ActualWidth / 2 - (innerMostObstcel.Width / 2));
                        Canvas.SetTop(innerMostObstcel, imgSensorTargetsXY.ActualHeight + innerMostObstcel.Height / 2 - innerMostObstcel.Height / 2);

                        // draw also the radius steps using ellipse 
                        int steps = 4;
                        // Four rings at RMin plus 0 to 3 steps; the outer disc marks RMax. For
                        // example, range 10 to 100 gives step 22.5 and rings at 10, 32.5, 55 and
                        // 77.5 cm.
                        double distanceBetweeSteps = (sensorRMax - sensorRMin) / steps;
                        for (double i = 0; i < steps; i++)
                        {
                            var ellipseRadiusStep = new Ellipse
                            {
                                Stroke = Brushes.LightGreen,
                                Opacity = 0.5,
                                StrokeThickness = 2,
                            };


                            ellipseRadiusStep.Height = ((i * distanceBetweeSteps) + sensorRMin) * canvasRatioY * 2;
                            ellipseRadiusStep.Width = (((i * distanceBetweeSteps) + sensorRMin)) * canvasRatioX * 2;

                            // positouning the little ellipse
                            imgSensorTargetsXY.Children.Add(ellipseRadiusStep);
                            Canvas.SetLeft(ellipseRadiusStep, imgSensorTargetsXY.ActualWidth / 2 - (ellipseRadiusStep.Width / 2));
                            Canvas.SetTop(ellipseRadiusStep, imgSensorTargetsXY.ActualHeight + innerMostObstcel.Height / 2 - ellipseRadiusStep.Height / 2);

                            // drawing the numbers of "meters" of the radius distance
                            TextBlock RadiusStepNumber = new TextBlock();
                            // Labels each ring in metres from centimetres. For example, 32.5 cm
                            // shows as "0.33m".
                            RadiusStepNumber.Text = String.Format("{0:0.00}m", ((i * distanceBetweeSteps) + sensorRMin) / 100); // from CM to m
                            RadiusStepNumber.Foreground = Brushes.White;
                            RadiusStepNumber.FontSize = 9;

                            imgSensorTargetsXY.Children.Add(RadiusStepNumber);
                            Canvas.SetLeft(RadiusStepNumber, (imgSensorTargetsXY.ActualWidth / 2) - 15);
                            // Places each label 3 px below the top of its ring, just left of the
                            // vertical centre line.
                            Canvas.SetTop(RadiusStepNumber, imgSensorTargetsXY.ActualHeight + innerMostObstcel.Height / 2 - ((i * distanceBetweeSteps) + sensorRMin) * canvasRatioY + 3);

                        }


                        // Two black triangles in the bottom corners cover the area outside the
                        // ±PMax phi span, using the heights worked out above.
                        Polygon polyLeft = new Polygon();
                        polyLeft.Points.Add(new System.Windows.Point(0, imgSensorTargetsXY.ActualHeight - smallTriangleHight));
                        polyLeft.Points.Add(new System.Windows.Point(0, imgSensorTargetsXY.ActualHeight));
                        polyLeft.Points.Add(new System.Windows.Point(xShadow, imgSensorTargetsXY.ActualHeight));
                        polyLeft.StrokeThickness = 2;
                        polyLeft.Stroke = Brushes.Black;
                        polyLeft.Fill = Brushes.Black;

                        Polygon polyRight = new Polygon();
                        polyRight.Points.Add(new System.Windows.Point(imgSensorTargetsXY.ActualWidth, imgSensorTargetsXY.ActualHeight - smallTriangleHight));
                        polyRight.Points.Add(new System.Windows.Point(imgSensorTargetsXY.ActualWidth, imgSensorTargetsXY.ActualHeight));
                        polyRight.Points.Add(new System.Windows.Point(imgSensorTargetsXY.ActualWidth - xShadow, imgSensorTargetsXY.ActualHeight));
                        polyRight.StrokeThickness = 2;
                        polyRight.Stroke = Brushes.Black;
                        polyRight.Fill = Brushes.Black;


                        imgSensorTargetsXY.Children.Add(polyLeft);
                        imgSensorTargetsXY.Children.Add(polyRight);

                        // Draws the first targetsToDisplay targets, at most the number received;
                        // colours come from the five-entry array.
                        for (int i = 0; i < numTargets; ++i)
                        {
                            if (i > targetsToDisplay - 1)
                            {
                                break;
                            }

                            Ellipse targetPoint = new Ellipse
                            {
                                Fill = colors[i],
                                StrokeThickness = 2,
                                Stroke = new SolidColorBrush(Colors.Black)
                            };

                            imgSensorTargetsXY.Children.Add(targetPoint);

                            // drawing the coordinates above each dot
                            TextBlock targetTextBlock = new TextBlock();
                            // The label shows all three smoothed or raw coordinates in
                            // centimetres, two decimals each.
                            targetTextBlock.Text = String.Format("({0:0.00}, {1:0.00}, {2:0.00})", targets[i].xPosCm, targets[i].yPosCm, targets[i].zPosCm);
                            targetTextBlock.Foreground = colors[i];
                            targetTextBlock.FontSize = 9;

                            imgSensorTargetsXY.Children.Add(targetTextBlock);


                            // switching between x and y coordinates to match the actual posistion
                            double xPos = (imgSensorTargetsXY.ActualWidth / 2) - (targets[i].yPosCm * canvasRatioX);
                            // Target y runs horizontally from the centre (larger y to the left)
                            // and z runs upward from the same origin as the rings. So y 0 and z
                            // equal to RMin land at the bottom centre.
                            double yPos = (imgSensorTargetsXY.ActualHeight + (sensorRMin * canvasRatioY)) - (targets[i].zPosCm * canvasRatioY);

                            // Each target dot is a 30 px circle centred on its position; the label
                            // sits 15 px above the dot's top.
                            targetPoint.Width = 30;
                            targetPoint.Height = 30;

                            Canvas.SetLeft(targetPoint, xPos - 15);
                            Canvas.SetTop(targetPoint, yPos - 15);

                            Canvas.SetLeft(targetTextBlock, xPos - 15 - targetTextBlock.ActualWidth / 2 + 1);
                            Canvas.SetTop(targetTextBlock, yPos - 15 - 15);

                        }

                        // Indexed8 uses one byte per pixel, so the stride equals sizeX and buf
                        // must hold sizeX*sizeY bytes.
                        bitmapSource = BitmapSource.Create(
                                   sizeX, // bitmap width
                                   sizeY, // bitmap height
                                   300, // DpiX 
                                   300, // DpiY
                                   PixelFormats.Indexed8, img_colors, buf, sizeX);


                        imgSensorTargetsRaw.Source = bitmapSource; // render 

                    }
                    );
                }
            }
            );
            // Starting the task here means started becomes true only once the task begins running.
            mainLoopTask.Start();

        }


        /// <summary>
        /// Sets up in-wall imaging in the same order as Apply_Sensor. It uses the short-range
        /// imaging profile, a dielectric constant chosen by wall type and a cartesian arena, and
        /// always starts a calibration before the loop.
        /// </summary>
        private void Apply_Inwall()
        {

            double Zmin = 0;
            double ZMax = 0;
            double ZRes = 0;
            double Xmin = 0;
            double XMax = 0;
            double XRes = 0;
            double Ymin = 0;
            double YMax = 0;
            double YRes = 0;
            double treshold = 0;
            bool inputValid = false;
            string wallType = "";

            // Reconnects when no device is marked connected.
            if (isConnected == false)
            {
                walabotAPI.Clean();
                lastError = ExToRVal(() => { walabotAPI.Initialize(CONFIG_FILE_NAME); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                lastError = ExToRVal(() => { walabotAPI.ConnectAny(); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                isConnected = true;
            }

            // Stops the previous loop before changing the profile.
            Stop(true);
            UpdateStatusTab();

            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    Zmin = Convert.ToDouble(txtZmin.Text);
                    ZMax = Convert.ToDouble(txtZmax.Text);
                    ZRes = Convert.ToDouble(txtZres.Text);
                    Xmin = Convert.ToDouble(txtXMin.Text);
                    XMax = Convert.ToDouble(txtXMax.Text);
                    XRes = Convert.ToDouble(txtXRes.Text);
                    Ymin = Convert.ToDouble(txtYMin.Text);
                    YMax = Convert.ToDouble(txtYMax.Text);
                    YRes = Convert.ToDouble(txtYRes.Text);
                    // The threshold is parsed as an integer, so text such as "12.5" is reported as
                    // invalid input.
                    treshold = Convert.ToInt32(txtInwallTreshold.Text);
                    inputValid = true;
                }
                catch
                {
                    MessageBox.Show("Make sure arena and threshold are numeric values", "Invalid input", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Leaves only the dispatcher lambda; inputValid stays false and the check
                    // below ends the method.
                    return;
                }
                // The wall type is read as the combo's display text and matched literally in the
                // switch below.
                wallType = comboWallType.Text;
            }
            );
            if (!inputValid)
            {
                return;
            }

            sw = new Stopwatch();
            sw.Start();
            // A rejected imaging profile is reported as unsupported on this platform.
            lastError = ExToRVal(() => { walabotAPI.SetProfile(APP_PROFILE.PROF_SHORT_RANGE_IMAGING); });

            if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                MessageBox.Show("This platform doesn't support the profile", "NOT SUPPORTED", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // "Dry Wall" sets the dielectric constant to 1.0 and "Concrete" to 3.5; any other text
            // leaves the device's current value.
            switch (wallType)
            {
                case "Dry Wall":
                    lastError = ExToRVal(() => { walabotAPI.SetAdvancedParameter(AdvancedParameters.PARAM_DIELECTRIC_CONSTANT, 1.0); });
                    break;
                case "Concrete":
                    lastError = ExToRVal(() => { walabotAPI.SetAdvancedParameter(AdvancedParameters.PARAM_DIELECTRIC_CONSTANT, 3.5); });
                    break;
                default:
                    break;
            }

            // After these two lines lastError holds the SetThreshold result, which alone decides
            // the out-of-bounds message.
            lastError = ExToRVal(() => { walabotAPI.SetDynamicImageFilter(FILTER_TYPE.FILTER_TYPE_NONE); });
            lastError = ExToRVal(() => { walabotAPI.SetThreshold(treshold); });

            if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                MessageBox.Show("Threshold is out of bounds", "WRONG INPUT VALUE", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // All three axes are set before one combined check, in Z, X, Y order.
            var z_error = ExToRVal(() => { walabotAPI.SetArenaZ(Zmin, ZMax, ZRes); });
            var x_error = ExToRVal(() => { walabotAPI.SetArenaX(Xmin, XMax, XRes); });
            var y_error = ExToRVal(() => { walabotAPI.SetArenaY(Ymin, YMax, YRes); });



            if (x_error != WALABOT_RESULT.WALABOT_SUCCESS ||
                y_error != WALABOT_RESULT.WALABOT_SUCCESS ||
                z_error != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                MessageBox.Show("Error occur, please try different arena size", "ERROR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // readjust ui fields changed by calibration
            lastError = ExToRVal(() => { treshold = walabotAPI.GetThreshold(); });
            // These read-backs fill the text boxes below with the values the device holds after
            // setup.
            lastError = ExToRVal(() => { walabotAPI.GetArenaZ(ref Zmin, ref ZMax, ref ZRes); });
            lastError = ExToRVal(() => { walabotAPI.GetArenaX(ref Xmin, ref XMax, ref XRes); });
            lastError = ExToRVal(() => { walabotAPI.GetArenaY(ref Ymin, ref YMax, ref YRes); });

            // The arena text boxes are updated on the UI thread.
            this.Dispatcher.Invoke(() =>
            {
                txtInwallTreshold.Text = "" + treshold;
                txtZmin.Text = "" + Zmin;
                txtZmax.Text = "" + ZMax;
                txtZres.Text = "" + ZRes;
                txtXMin.Text = "" + Xmin;
                txtXMax.Text = "" + XMax;
                txtXRes.Text = "" + XRes;
                txtYMin.Text = "" + Ymin;
                txtYMax.Text = "" + YMax;
                txtYRes.Text = "" + YRes;
            }
            );

            // Imaging always calibrates before the loop starts; UpdateStatusTab shows progress
            // while it runs.
            lastError = ExToRVal(() => { walabotAPI.StartCalibration(); });

            Start_Inwall();
        }

        /// <summary>
        /// Starts the in-wall loop on a background task. Each pass triggers a recording and reads
        /// the imaging targets and the raw slice into buf. It then posts a frame that moves the one
        /// pipe graphic and draws the slice.
        /// </summary>
        private void Start_Inwall()
        {
            mainLoopTask = new Task(() =>
            {
                this.started = true;

                lastError = ExToRVal(() => { walabotAPI.Start(); });
                while (started)
                {
                    UpdateStatusTab();

                    lastError = ExToRVal(() => { walabotAPI.Trigger(); });
                    if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
                    {
                        // Stop(false) because this runs on the loop task itself; the device is
                        // then treated as disconnected.
                        Stop(false);
                        walabotAPI.Disconnect();
                        isConnected = false;
                        UpdateStatusTab();
                        return;
                    }

                    // Per-iteration locals, so each drawing closure keeps its own frame's data.
                    ImagingTarget[] targets = { };
                    int[,] rawSlice;
                    int sizeX = 0, sizeY = 0;
                    double depth = -1;
                    double power = 0;

                    double arx_max = 0, arx_min = 0, ary_max = 0, ary_min = 0;
                    double arx_res = 0, ary_res = 0;

                    double confidenceValue;
                    int numTargets = 5;

                    targets = new ImagingTarget[5];

                    // The current X and Y arena extents are read every frame to scale target
                    // positions onto the canvas.
                    walabotAPI.GetArenaX(ref arx_min, ref arx_max, ref arx_res);
                    walabotAPI.GetArenaY(ref ary_min, ref ary_max, ref ary_res);

                    lastError = ExToRVal(() =>
                    {
                        targets = walabotAPI.GetImagingTargets();
                    });

                    // If GetImagingTargets throws, this is the length of the five-element array
                    // made above.
                    numTargets = targets.Length;

                    lastError = ExToRVal(() =>
                    {
                        rawSlice = walabotAPI.GetRawImageSlice(ref sizeX, ref sizeY, ref depth, ref power);

                        // Same transpose as the tracker loop: cell [i, j] goes to buf[j * sizeX +
                        // i].
                        buf = new byte[sizeX * sizeY];
                        for (int j = 0; j < sizeY; j++)
                        {
                            for (int i = 0; i < sizeX; i++)
                            {
                                buf[j * sizeX + i] = (byte)rawSlice[i, j];
                            }
                        }
                    });


                    // The confidence factor is read once per frame and shown with every target's
                    // depth.
                    confidenceValue = walabotAPI.GetAdvancedParameter(AdvancedParameters.PARAM_CONFIDENCE_FACTOR);
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        // Centimetres per pixel on each axis. For example, an X arena of -20 to 20
                        // on a 400 px canvas gives 0.1 cm/px.
                        double xconst = (arx_max - arx_min) / imgInwallPipes.ActualWidth;
                        double yconst = (ary_max - ary_min) / imgInwallPipes.ActualHeight;

                        // The pipe and depth text are hidden first, so they stay hidden on frames
                        // with no targets.
                        pipe.Visibility = System.Windows.Visibility.Collapsed;
                        txtDepth.Visibility = System.Windows.Visibility.Collapsed;
                        // A single pipe element is reused, so after the loop it shows only the
                        // last target in the list.
                        for (int i = 0; i < numTargets; i++)
                        {
                            // Converts cm to pixels from the canvas centre. For example, x 5 cm at
                            // 0.1 cm/px on a 400 px canvas gives 50 + 200 - 12.5 = 237.5.
                            pipeTranslateTransform.X = targets[i].xPosCm / xconst + imgInwallPipes.ActualWidth / 2 - 12.5;
                            pipeTranslateTransform.Y = targets[i].yPosCm / yconst + imgInwallPipes.ActualHeight / 2 - 500;
                            pipeRotateTransform.Angle = targets[i].angleDeg;
                            pipe.Visibility = System.Windows.Visibility.Visible;
                            // Confidence is shown as a percentage with at least two digits; for
                            // example, 0.87 becomes "87".
                            txtDepth.Text = String.Format("Depth: {0:0.00} cm, Confidence Level: {1:00} %", targets[i].zPosCm, confidenceValue * 100);
                            txtDepth.Visibility = System.Windows.Visibility.Visible;
                        }

                        bitmapSource = BitmapSource.Create(
                                 sizeX, // bitmap width
                                 sizeY, // bitmap height
                                 300, // DpiX 
                                 300, // DpiY
                                 PixelFormats.Indexed8, img_colors, buf, sizeX);


                        imgInwallTargetsRaw.Source = bitmapSource; // render 

                    }
                    );
                }
            }
            );
            // Starts the loop; started becomes true when the task begins.
            mainLoopTask.Start();
        }




        /// <summary>
        /// Sets up breathing capture. It reconnects if needed and stops the loop, then mirrors and
        /// reads the breathing arena boxes. It sets the narrow sensor profile and polar arena,
        /// writes back the read values, enables the derivative filter and starts the energy loop.
        /// No calibration is requested here.
        /// </summary>
        private void Apply_Breathing()
        {
            double Rmin = 0;
            double RMax = 0;
            double RRes = 0;
            double Tmin = 0;
            double TMax = 0;
            double TRes = 0;
            double Pmin = 0;
            double PMax = 0;
            double PRes = 0;
            bool inputValid = false;


            // Reconnects when no device is marked connected.
            if (isConnected == false)
            {
                started = false;
                walabotAPI.Clean();
                lastError = ExToRVal(() => { walabotAPI.Initialize(CONFIG_FILE_NAME); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                lastError = ExToRVal(() => { walabotAPI.ConnectAny(); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                isConnected = true;
            }

            // Ends any running loop before the device is reconfigured.
            Stop(true);
            UpdateStatusTab();

            // UI controls are read on the UI thread inside this lambda.
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    // ray need absolut values
                    txtBPhiMax.Text = txtBPhiMax.Text.Replace("-", "");
                    // Same mirroring as the sensor tab: typed maxima become positive and the
                    // minima are their negatives.
                    txtBThetaMax.Text = txtBThetaMax.Text.Replace("-", "");

                    // and min value in the negative sector
                    txtBPhiMin.Text = "-" + txtBPhiMax.Text;
                    txtBThetaMin.Text = "-" + txtBThetaMax.Text;


                    // Any non-numeric box lands in the catch and leaves inputValid false.
                    Rmin = Convert.ToDouble(txtBRmin.Text);
                    RMax = Convert.ToDouble(txtBRmax.Text);
                    RRes = Convert.ToDouble(txtBRres.Text);
                    Tmin = Convert.ToDouble(txtBThetaMin.Text);
                    TMax = Convert.ToDouble(txtBThetaMax.Text);
                    TRes = Convert.ToDouble(txtBThetaRes.Text);
                    Pmin = Convert.ToDouble(txtBPhiMin.Text);
                    PMax = Convert.ToDouble(txtBPhiMax.Text);
                    PRes = Convert.ToDouble(txtBPhiRes.Text);

                    inputValid = true;
                }
                catch
                {
                    MessageBox.Show("Make sure arena values are numeric values", "Invalid input", MessageBoxButton.OK, MessageBoxImage.Warning);
                    UpdateStatusTab();
                    return;
                }
            }
            );
            if (!inputValid)
            {
                return;
            }
            // The profile result is not checked here; the arena checks below stop setup if the
            // device rejected the settings.
            lastError = ExToRVal(() => { walabotAPI.SetProfile(APP_PROFILE.PROF_SENSOR_NARROW); });

            // All three arena setters run before one combined check.
            var Arena_R_Error = ExToRVal(() => { walabotAPI.SetArenaR(Rmin, RMax, RRes); });
            var Arena_Theta_Error = ExToRVal(() => { walabotAPI.SetArenaTheta(Tmin, TMax, TRes); });
            var Arena_Phi_Error = ExToRVal(() => { walabotAPI.SetArenaPhi(Pmin, PMax, PRes); });

            if (Arena_R_Error != WALABOT_RESULT.WALABOT_SUCCESS ||
                Arena_Theta_Error != WALABOT_RESULT.WALABOT_SUCCESS ||
                Arena_Phi_Error != WALABOT_RESULT.WALABOT_SUCCESS)
            {
                UpdateStatusTab();
                MessageBox.Show("Error occur, please try different arena size", "ERROR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Read-backs fill the text boxes below with the arena the device holds.
            lastError = ExToRVal(() => { walabotAPI.GetArenaR(ref Rmin, ref RMax, ref RRes); });
            lastError = ExToRVal(() => { walabotAPI.GetArenaTheta(ref Tmin, ref TMax, ref TRes); });
            lastError = ExToRVal(() => { walabotAPI.GetArenaPhi(ref Pmin, ref PMax, ref PRes); });

            this.Dispatcher.Invoke(() =>
            {
                txtBRmin.Text = "" + Rmin;
                txtBRmax.Text = "" + RMax;
                txtBRres.Text = "" + RRes;
                txtBThetaMin.Text = "" + Tmin;
                txtBThetaMax.Text = "" + TMax;
                txtBThetaRes.Text = "" + TRes;
                txtBPhiMin.Text = "" + Pmin;
                txtBPhiMax.Text = "" + PMax;
                txtBPhiRes.Text = "" + PRes;
            }
            );

            // The derivative filter is set just before the loop starts; its result is not checked.
            lastError = ExToRVal(() => { walabotAPI.SetDynamicImageFilter(FILTER_TYPE.FILTER_TYPE_DERIVATIVE); });
            Start_Breathing();
        }

        private void Start_Breathing()
        {
            // Restarts the chart from the left edge.
            pointIndex = 0;

            // Loads the profile's antenna pairs into antennaPairInfos, replacing the list the raw
            // tab may have built.
            lastError = ExToRVal(() =>
            {
                var pairs = walabotAPI.GetAntennaPairs();

                antennaPairInfos = new ObservableCollection<AntennaPairInfo>();
                foreach (var pair in pairs)
                {
                    antennaPairInfos.Add(new AntennaPairInfo(pair));
                }
            });

            // Builds the energy loop: each pass triggers a recording, stores the image energy at
            // pointIndex and tracks running extremes. It then posts a redraw of the whole
            // 200-point trace with a red cursor at the next write position.
            mainLoopTask = new Task(() =>
            {
                this.started = true;

                // Invoke rather than InvokeAsync, so the points and zeroed samples exist before
                // the first frame is drawn.
                this.Dispatcher.Invoke(() =>
                {
                    points = new PointCollection(powerValues.Length);
                    for (int i = 0; i < powerValues.Length; ++i)
                    {
                        // The points start evenly spaced across the canvas width, 10 px above the
                        // bottom.
                        points.Add(new System.Windows.Point((breathingCanvas.ActualWidth / powerValues.Length) * i, breathingCanvas.ActualHeight - 10));
                        powerValues[i] = 0;
                    }
                });

                lastError = ExToRVal(() => { walabotAPI.Start(); });

                // Extremes start at ±1e100, so the first sample always replaces minEnergy.
                double minEnergy = 1e100;
                double maxEnergy = -1e100;
                double factor = 0;

                while (started)
                {
                    UpdateStatusTab();

                    // A failed Trigger ends the loop as a disconnect; Stop(false) avoids waiting
                    // on this same task.
                    lastError = ExToRVal(() => { walabotAPI.Trigger(); });
                    if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
                    {
                        Stop(false);
                        ExToRVal(() => { walabotAPI.Disconnect(); });
                        isConnected = false;
                        UpdateStatusTab();
                        return;
                    }

                    // If GetImageEnergy throws, 0 is stored for this sample.
                    double energy = 0;
                    lastError = ExToRVal(() => { energy = walabotAPI.GetImageEnergy(); });
                    powerValues[pointIndex] = energy;

                    // A sample updates only one extreme. For example, samples 0.02, 0.05 and 0.01
                    // set min 0.02, then max 0.05, then min 0.01; the first sample never sets max.
                    if (minEnergy > energy)
                    {
                        minEnergy = energy;
                    }
                    else if (maxEnergy < energy)
                    {
                        maxEnergy = energy;
                    }

                    // The range, scaling and redraw run on the UI thread without blocking the
                    // loop.
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        // Auto range sets the bar to the observed extremes with its value a third
                        // of the span. For example, min 0 and max 0.06 give value 0.02.
                        if (chkAutoRange.IsChecked.Value)
                        {
                            scrollRange.Minimum = minEnergy;
                            scrollRange.Maximum = maxEnergy;
                            scrollRange.Value = (maxEnergy - minEnergy) / 3;
                        }
                        else
                        {
                            // Manual mode uses a fixed range of ±0.08 and lets the user move the
                            // bar.
                            scrollRange.Maximum = 0.08;
                            scrollRange.Minimum = -0.08;
                        }

                        // The bar can be moved only while auto range is off.
                        scrollRange.IsEnabled = !chkAutoRange.IsChecked.Value;

                        // Pixels per energy unit: (canvas height - 10) / (value - minimum). For
                        // example, height 210, value 0.02 and minimum 0 give 10000.
                        if (scrollRange.Value != scrollRange.Minimum)
                        {
                            factor = ((breathingCanvas.ActualHeight - 10)) / (scrollRange.Value - scrollRange.Minimum);
                        }
                        else
                        {
                            // 10 raised to int.MaxValue is positive infinity as a double, so the
                            // factor becomes 0 and the trace is drawn flat.
                            factor = (breathingCanvas.ActualHeight - 10) / (1 * Math.Pow(10, int.MaxValue));
                        }


                        for (int i = 0; i < powerValues.Length; ++i)
                        {
                            // Each sample is drawn at y = H/2 - 10 - value*factor. For example,
                            // with H 210 and factor 10000, a sample of 0.005 lands at 105 - 10 -
                            // 50 = 45.
                            points[i] = new System.Windows.Point((breathingCanvas.ActualWidth / powerValues.Length) * i, (breathingCanvas.ActualHeight / 2) - 10 - (powerValues[i] * factor));
                        }

                        // The write index advances on the UI thread once per drawn frame and wraps
                        // after the last point.
                        pointIndex++;
                        if (pointIndex >= points.Count)
                        {
                            pointIndex = 0;
                        }

                        // The canvas is rebuilt each frame: the trace polyline, then the red
                        // cursor line.
                        breathingCanvas.Children.Clear();
                        Polyline polyline = new Polyline();
                        polyline.StrokeThickness = 3;

                        polyline.Stroke = Brushes.Green;
                        polyline.Points = points;

                        breathingCanvas.Children.Add(polyline);

                        // The red cursor marks the index the next sample will be written to.
                        Line line = new Line();
                        line.X1 = (breathingCanvas.ActualWidth / powerValues.Length) * pointIndex;
                        line.X2 = (breathingCanvas.ActualWidth / powerValues.Length) * pointIndex;
                        line.Y1 = 0;
                        line.Y2 = breathingCanvas.ActualHeight;

                        line.Stroke = Brushes.Red;
                        line.StrokeThickness = 1;

                        breathingCanvas.Children.Add(line);
                    });
                }
            });
            // Starts the loop; started becomes true when the task begins.
            mainLoopTask.Start();

        }


        /// <summary>
        /// Sets up raw signal capture. It reconnects if needed and stops the loop, sets the profile
        /// and frequency range named by comboProfiles and loads that profile's antenna pairs into
        /// the four graph combos. It then starts the signal loop, or reports the profile as
        /// unsupported when no pairs come back.
        /// </summary>
        private void Apply_Raw()
        {
            if (isConnected == false)
            {
                walabotAPI.Clean();
                lastError = ExToRVal(() => { walabotAPI.Initialize(CONFIG_FILE_NAME); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                lastError = ExToRVal(() => { walabotAPI.ConnectAny(); });
                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS) { return; }

                isConnected = true;
            }

            // Ends any running loop before the profile changes.
            Stop(true);
            UpdateStatusTab();


            // Text that matches no case leaves the profile and frequencies as they were.
            switch (comboProfiles.Text)
            {
                case "Imaging":
                    lastError = ExToRVal(() => { walabotAPI.SetProfile(APP_PROFILE.PROF_SHORT_RANGE_IMAGING); });
                    // The Imaging profile starts at 6.3 when isBoardEU is set and at 5.0
                    // otherwise, with 8 as the end in both.
                    if (isBoardEU == true)
                    {
                        startFreq = 6.3;
                        endFreq = 8;
                    }
                    else
                    {
                        startFreq = 5.0;
                        endFreq = 8.0;
                    }
                    break;
                case "Sensor":
                    lastError = ExToRVal(() => { walabotAPI.SetProfile(APP_PROFILE.PROF_SENSOR); });
                    startFreq = 6.3;
                    endFreq = 8.0;
                    break;
                case "Sensor - Narrow":
                    lastError = ExToRVal(() => { walabotAPI.SetProfile(APP_PROFILE.PROF_SENSOR_NARROW); });
                    startFreq = 6.3;
                    endFreq = 8.0;
                    break;
                case "Wide Band":
                    lastError = ExToRVal(() => { walabotAPI.SetProfile(APP_PROFILE.PROF_SHORT_RANGE_WIDEBAND); });
                    startFreq = 3.3;
                    endFreq = 10;
                    break;
                default:
                    break;
            }

            // numPairs is set inside the wrapped call, so it stays 0 if GetAntennaPairs throws.
            int numPairs = 0;
            AntennaPair[] antennaPairs = null;

            lastError = ExToRVal(() =>
            {
                antennaPairs = walabotAPI.GetAntennaPairs();
                numPairs = antennaPairs.Length;

                antennaPairInfos = new ObservableCollection<AntennaPairInfo>();
                for (int i = 0; i < antennaPairs.Length; ++i)
                {
                    antennaPairInfos.Add(new AntennaPairInfo(antennaPairs[i]));
                }
            });

            // No pairs means this profile can't be shown here, so no loop is started.
            if (antennaPairInfos.Count == 0)
            {
                UpdateStatusTab();
                MessageBox.Show("This platform doesn't support the profile", "NOT SUPPORTED", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // All four combos share the same AntennaPairInfo objects, so a selection flag set
            // through any view is seen by Start_Raw.
            this.Dispatcher.Invoke(() =>
            {
                comboGraph1.Items.Clear();
                comboGraph2.Items.Clear();
                comboGraph3.Items.Clear();
                comboGraph4.Items.Clear();

                for (int i = 0; i < numPairs; ++i)
                {
                    comboGraph1.Items.Add(antennaPairInfos[i]);
                    comboGraph2.Items.Add(antennaPairInfos[i]);
                    comboGraph3.Items.Add(antennaPairInfos[i]);
                    comboGraph4.Items.Add(antennaPairInfos[i]);
                }
            });

            // The loop starts only after the combos are filled.
            Start_Raw();
        }

        /// <summary>
        /// Starts the raw signal loop. Each pass triggers a recording and reads the signal of each
        /// selected pair with a non-empty title. The first reading of each pair is kept as a
        /// baseline, and later readings are drawn as their difference from it. Deselected pairs are
        /// removed, so reselecting one takes a new baseline.
        /// </summary>
        private void Start_Raw()
        {
            // Seven trace colours, reused in turn when more graphs are shown.
            var colors = new[] { Brushes.Red, Brushes.Green, Brushes.Blue, Brushes.Yellow, Brushes.Silver, Brushes.Cyan, Brushes.Magenta, };
            // Keyed by pair title and used by both the loop and the UI thread, so every access
            // takes a lock on it.
            var graphs = new Dictionary<string, graphData>();

            mainLoopTask = new Task(() =>
            {
                this.started = true;

                lastError = ExToRVal(() => { walabotAPI.Start(); });

                while (started)
                {
                    UpdateStatusTab();

                    // A failed Trigger ends the loop as a disconnect; Stop(false) avoids waiting
                    // on this same task.
                    lastError = ExToRVal(() => { walabotAPI.Trigger(); });
                    if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
                    {
                        Stop(false);
                        ExToRVal(() => { walabotAPI.Disconnect(); });
                        isConnected = false;
                        UpdateStatusTab();
                        return;
                    }



                    // isSelected is read live each frame, so list selections take effect without
                    // Apply.
                    for (int i = 0; i < antennaPairInfos.Count; ++i)
                    {
                        if (antennaPairInfos[i].isSelected)
                        {
                            // get the current signal for this pair
                            if (antennaPairInfos[i].title != String.Empty)
                            {
                                // timeAxis is filled by GetSignal through its ref parameter.
                                double[] timeAxis = null;
                                double[] data = { };

                                lastError = ExToRVal(() =>
                                {
                                     data = walabotAPI.GetSignal(antennaPairInfos[i].pair.txAntenna, antennaPairInfos[i].pair.rxAntenna, ref timeAxis);
                                });

                                // A failed read shows the unsupported message and ends this task.
                                if (lastError != WALABOT_RESULT.WALABOT_SUCCESS)
                                {
                                    UpdateStatusTab();
                                    MessageBox.Show("This platform doesn't support the profile", "NOT SUPPORTED", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    return;
                                }

                                lock (graphs)
                                {
                                    // The first reading of a pair becomes its baseline and its
                                    // time axis.
                                    if (!graphs.ContainsKey(antennaPairInfos[i].title))
                                    {
                                        var tempGraph = new graphData();

                                        tempGraph.timeAxis = timeAxis;
                                        tempGraph.leakage = data;

                                        graphs[antennaPairInfos[i].title] = tempGraph;
                                    }

                                    // Zip pairs samples by index and stops at the shorter array.
                                    // For example, baseline [0.2, 0.3] and reading [0.25, 0.1]
                                    // give [0.05, -0.2]; the first frame after selection is all
                                    // zeros.
                                    var diff = data.Zip(graphs[antennaPairInfos[i].title].leakage, (d, l) => d - l).ToArray();
                                    graphs[antennaPairInfos[i].title].data = diff;
                                }
                            }
                        }
                        else
                        {
                            // Removing a deselected pair drops its baseline as well.
                            lock (graphs)
                            {
                                graphs.Remove(antennaPairInfos[i].title);
                            }
                        }
                    }

                    // More than winSize (10) graphs shows a warning and ends the task.
                    if (graphs.Count > winSize)
                    {
                        UpdateStatusTab();
                        MessageBox.Show("You may select up to 10 pairs to show.", "Too many pairs selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Drawing runs on the UI thread under the same lock, so the loop can't change
                    // graphs mid-draw.
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        lock (graphs)
                        {
                            // Nothing is drawn when no pair is selected.
                            if (graphs.Count == 0)
                            {
                                UpdateStatusTab();
                                return;
                            }

                            var h = rawSignalsCanvas.ActualHeight;
                            var w = rawSignalsCanvas.ActualWidth;
                            rawSignalsCanvas.Children.Clear();
                            // Graphs are drawn in the dictionary's enumeration order, and that
                            // order also picks their colours.
                            for (int i = 0; i < graphs.Count; ++i)
                            {
                                var points = new PointCollection(graphs.ElementAt(i).Value.data.Length);
                                for (int j = 0; j < (graphs.ElementAt(i).Value.data.Length); ++j)
                                {
                                    // Samples spread evenly across the width around the middle
                                    // line with a fixed gain of 1500. For example, height 300 and
                                    // value 0.01 give y = 150 - 15 = 135.
                                    points.Add(new System.Windows.Point(w / (graphs.ElementAt(i).Value.data.Length) * j, h / 2 - (graphs.ElementAt(i).Value.data[j] * 1500)));
                                }

                                var polyline = new Polyline();
                                polyline.StrokeThickness = 1;

                                // Colour index wraps modulo 7, so the eighth graph reuses red.
                                polyline.Stroke = colors[i % colors.Length];
                                polyline.Points = points;

                                rawSignalsCanvas.Children.Add(polyline);
                            }

                            // Seven ticks at w/6 spacing, the last one on the right edge.
                            int xAxisDivideCount = 7;
                            for (int j = 0; j < xAxisDivideCount; ++j)
                            {
                                Line line = new Line();
                                line.X1 = w / (xAxisDivideCount - 1) * j;
                                line.X2 = w / (xAxisDivideCount - 1) * j;
                                line.Y1 = h;
                                line.Y2 = h - 10;

                                line.StrokeThickness = 2;

                                line.Stroke = Brushes.White;

                                rawSignalsCanvas.Children.Add(line);

                                TextBlock timeAxisPoints = new TextBlock();

                                // Labels sample the first graph's time axis at j * ((n-1) / 7)
                                // with integer division. For example, n 1024 gives a step of 146
                                // and indices 0 to 876.
                                timeAxisPoints.Text = String.Format("{0:0.###e+00}", graphs.First().Value.timeAxis[j * ((graphs.First().Value.data.Length - 1) / xAxisDivideCount)]); // GETTING THE CORRECT INDEX
                                timeAxisPoints.Foreground = Brushes.White;
                                timeAxisPoints.FontSize = 9;

                                rawSignalsCanvas.Children.Add(timeAxisPoints);

                                // Each label sits 10 px left of its tick and 25 px above the
                                // bottom.
                                Canvas.SetLeft(timeAxisPoints, ((w / (xAxisDivideCount - 1) * j) - 10));
                                Canvas.SetTop(timeAxisPoints, h - 25);
                            }
                        }
                    });
                }
            });
            mainLoopTask.Start();
        }

        /// <summary>
        /// One graph's state in Start_Raw: leakage is the first reading, data the latest reading
        /// minus leakage, and timeAxis the axis from the first reading.
        /// </summary>
        private class graphData
        {
            public double[] data;
            public double[] leakage;
            public double[] timeAxis;
        }

        /// <summary>
        /// Ends acquisition only when a loop is marked running. It clears started so the loop exits
        /// at its next check, waits for the task unless told not to, then drops the task and stops
        /// the device. Loops that stop themselves pass false, because waiting on their own task
        /// would never return.
        /// </summary>
        private void Stop(bool waitForMainLoop = true)
        {
            if (started)
            {
                started = false;
                if (waitForMainLoop)
                {
                    mainLoopTask.Wait();
                }

                // Cleared so the next Start_* is the only reference to a running task.
                mainLoopTask = null;

                // The device's Stop runs only after the loop has ended, or has been told to end
                // when called from inside it.
                lastError = ExToRVal(() => { walabotAPI.Stop(); });
                UpdateStatusTab();
            }
        }

        /// <summary>
        /// Copies list selection into each pair's isSelected flag, which Start_Raw checks on every
        /// frame.
        /// </summary>
        private void lstPairs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (AntennaPairInfo info in e.AddedItems)
            {
                info.isSelected = true;
            }

            foreach (AntennaPairInfo info in e.RemovedItems)
            {
                info.isSelected = false;
            }
            // Stops the bubbling SelectionChanged from reaching the tab handler and re-running
            // Apply_*.
            e.Handled = true;
        }



        /// <summary>
        /// Called from both the UI thread and the loop tasks. GetStatus runs on the calling thread
        /// and the UI is updated asynchronously. While calibrating, the progress panel is shown.
        /// The first update after calibration runs a one-time wait, and the initialized status
        /// shows a disconnect notice.
        /// </summary>
        private void UpdateStatusTab()
        {
            // Fills the shared status fields before the dispatcher callback reads them.
            walabotAPI.GetStatus(ref lastStatus, ref lastStatusParam);

            this.Dispatcher.InvokeAsync(() =>
            {
                // lastStatusParam drives the progress bar while calibrating.
                if (lastStatus == APP_STATUS.STATUS_CALIBRATING)
                {

                    panelCalibrating.Visibility = System.Windows.Visibility.Visible;
                    progressCalib.Value = lastStatusParam;
                    afterCal = true;
                }
                else
                {
                    // give it some time to do the memory allocation after the calibration
                    if (afterCal == true)
                    {
                        // Sleeps in 100 ms steps until sw reaches 7000 ms. For example, at 2000 ms
                        // elapsed that is about 50 sleeps, and it runs inside the dispatcher
                        // callback.
                        sw.Stop();
                        long time = sw.ElapsedMilliseconds;
                        while (time < 7000)
                        {
                            sw.Start();
                            Thread.Sleep(100);
                            time = sw.ElapsedMilliseconds;
                        }                     
                        // Reset leaves sw ready for the next Apply, which creates and starts a new
                        // stopwatch anyway.
                        sw.Reset();                  
                        afterCal = false;
                    }
                    panelCalibrating.Visibility = System.Windows.Visibility.Collapsed;
                }

                // The initialized status means the device is not connected, so the version text is
                // cleared and the user is told how to resume.
                if (lastStatus == APP_STATUS.STATUS_INITIALIZED)
                {
                    txtVersion.Text = string.Empty;
                    MessageBox.Show("Device Disconnected. Reconnect the device to your computer and click the 'Apply' button to continue execution.", "Device Disconnected", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
        }

        /// <summary>
        /// Software version string from the device library; Window_Initialized appends it to the
        /// title after connecting.
        /// </summary>
        private string GetSWVersion()
        {
            return walabotAPI.GetSWVersion();
        }

        private List<string> GetHWVersions()
        {
            return walabotAPI.GetHWVersions();
        }

        private string GetFCCID()
        {
            return walabotAPI.GetFCCID();
        }

        /// <summary>
        /// Returns the version string and, as a side effect, sets isBoardEU when it contains "EU".
        /// </summary>
        private string GetVersions()
        {
            string result = walabotAPI.GetVersion();
            isBoardEU = result.Contains("EU");
            return result;
        }



        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Hands the link's absolute URI to the shell so the system's default handler opens it.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// The three tutorial buttons open the same deeper-dive video in a separate window.
        /// </summary>
        private void TutorialBreathing_Click(object sender, RoutedEventArgs e)
        {
            TutorialVideos(@"C:\Program Files\Walabot\" + deviceType + @"\Videos\Sensor_Demo_Application-Deeper_Dive_Tutorial.mp4");
        }

        private void TutorialImaging_Click(object sender, RoutedEventArgs e)
        {
            TutorialVideos(@"C:\Program Files\Walabot\" + deviceType + @"\Videos\Sensor_Demo_Application-Deeper_Dive_Tutorial.mp4");
        }

        private void TutorialSensor_Click(object sender, RoutedEventArgs e)
        {
            TutorialVideos(@"C:\Program Files\Walabot\" + deviceType + @"\Videos\Sensor_Demo_Application-Deeper_Dive_Tutorial.mp4");
        }


        /// <summary>
        /// Opens a new video window, loads the given path into its player and plays it.
        /// InitializeMediaPlayer still reads and sets the main window's step state and Continue
        /// button during first usage.
        /// </summary>
        private void TutorialVideos(string videoPath)
        {
            VideosWindow NextWindow = new VideosWindow();
            NextWindow.Show();
            NextWindow.WindowState = WindowState.Normal;
            InitializeMediaPlayer(NextWindow.MediaPlayer, videoPath);
            NextWindow.MediaPlayer.Video.Play();

        }

        /// <summary>
        /// Makes one entry per video step, all set to initVal; it must run after
        /// LoadVideosDictionary, since it counts stepsVideos.
        /// </summary>
        void InitializeStepsStatus(bool initVal)
        {
            stepsStatus = new Dictionary<uint, bool>();

            for (uint step = 0; step < stepsVideos.Count; step++)
            {
                stepsStatus.Add(step, initVal);
            }

        }

        /// <summary>
        /// Builds the four tutorial steps by index. Step 0 reuses the video already loaded into
        /// DemoVideo, and the last entry is text only, because reaching that index shows
        /// LastStepGrid.
        /// </summary>
        void LoadVideosDictionary()
        {
            stepsVideos = new Dictionary<uint, string>();

            // Requires InitializeMediaPlayer to have set DemoVideo's source first.
            stepsVideos.Add(0, DemoVideo.Video.Source.ToString());
            stepsVideos.Add(1, @"C:\Program Files\Walabot\" + deviceType + @"\Videos\Step2-Facing.mp4");
            stepsVideos.Add(2, @"C:\Program Files\Walabot\" + deviceType + @"\Videos\Step3_V3.mp4");


            stepsVideos.Add(3, "Textual step");
        }

        /// <summary>
        /// Advances the tutorial if the device is connected; otherwise it shows connection tips and
        /// stays on the step. Reaching the last index unlocks the demo tabs, clears firstAppUsage
        /// and writes "0" to the registry so later runs skip the tutorial. Earlier steps load their
        /// video and show the back button.
        /// </summary>
        void ContinueToTheNextStep()
        {
            DemoVideo.Video.MediaEnded += new RoutedEventHandler(Video_MediaEnded);

            // On first usage the Continue button stays hidden until the current step's video has
            // ended.
            if (firstAppUsage == true)
            {
                if (stepsStatus[stepNum] == false)
                    ContinueToNextStep_button.Visibility = Visibility.Hidden;
            }

            // Nothing advances without a connection; Video_MediaEnded or the user tries again once
            // connected.
            if (!isConnected)
            {
                MessageBox.Show("  You are getting this message because your device is not connected correctly.\n\n" +
                                "  1) Ensure the USB cable is plugged into a USB 2 port, NOT a USB 3 port.\n" +
                                "  2) Check that the micro USB cable is connected to Walabot on the wide side\n" +
                                "       port, as seen in the video.\n\n" +
                                "  You will be moved to the next step automatically once this is done",
                                "The device is not connected");
                return;
            }

            // stepNum moves before the header and the last-step check use it.
            stepNum++;
            UpdateStepsHeader();


            // last step
            if (stepNum == stepsVideos.Count - 1)
            {
                // The final step replaces the video with LastStepGrid and enables the demo tabs.
                ContinueToNextStep_button.Visibility = Visibility.Hidden;
                DemoVideo.Visibility = Visibility.Hidden;
                LastStepGrid.Visibility = Visibility.Visible;

                tabImaging.IsEnabled = true;
                tabSensorBreathing.IsEnabled = true;
                tabSensorTargets.IsEnabled = true;
                tabRaw.IsEnabled = true;

                // Cleared before the registry write so the rest of this session behaves as after
                // the tutorial.
                firstAppUsage = false;

                //---------update in registery--------------

                string keyName = "FirstUsage";
                string keySubName = "WalabotDemo";

                RegistryKey rk_WalabotDemo_key;
                // The key was opened or created by FirstAppUsage at start-up, so it is opened here
                // rather than created.
                rk_WalabotDemo_key = Registry.CurrentUser.OpenSubKey(@"Software\" + keySubName, true);
                rk_WalabotDemo_key.SetValue(keyName, "0");

                // Show slider progress
                DemoVideo.DorrotorMediaPlayer.sliProgress.Visibility = Visibility.Visible;
            }

            else //baisc steps
            {
                // Going back becomes possible once past step 0.
                if (stepNum == 1)
                    ReturnToPrevStep_button.Visibility = Visibility.Visible;

                // Loads the next step's video; on first usage it also starts playing, since
                // stepNum is now above 0.
                InitializeMediaPlayer(DemoVideo, stepsVideos[stepNum]);
            }

        }



        /// <summary>
        /// Advances the tutorial one step on the user's click.
        /// </summary>
        private void ContinueToNextStep_button_Click(object sender, RoutedEventArgs e)
        {
            ContinueToTheNextStep();

        }

        /// <summary>
        /// Marks the current step done on first usage and shows Continue; on the last step it also
        /// unlocks the tabs and writes the registry flag. If the device is connected and the
        /// tutorial is still on step 0, it moves on by itself.
        /// </summary>
        private void Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (firstAppUsage == true)
            {
                stepsStatus[stepNum] = true;
                ContinueToNextStep_button.Visibility = Visibility.Visible;

                if (stepNum == stepsVideos.Count - 1)
                {
                    tabImaging.IsEnabled = true;
                    tabSensorBreathing.IsEnabled = true;
                    tabSensorTargets.IsEnabled = true;
                    tabRaw.IsEnabled = true;

                    //-------------- write first usage is false to registery ---------------

                    string keyName = "FirstUsage";
                    string keySubName = "WalabotDemo";

                    RegistryKey rk_software_key;
                    RegistryKey rk_WalabotDemo_key;

                    // Creates Software\WalabotDemo if it is missing, then opens it writable to
                    // store "0".
                    rk_software_key = Registry.CurrentUser.OpenSubKey(@"Software", true);
                    rk_software_key.CreateSubKey(keySubName);
                    rk_WalabotDemo_key = rk_software_key.OpenSubKey(keySubName, true);
                    rk_WalabotDemo_key.SetValue(keyName, "0");

                    // Cleared so later video ends no longer gate the steps.
                    firstAppUsage = false;
                }

            }

            if (isConnected)
            {
                // Advances automatically only from step 0; later steps wait for the Continue
                // button.
                if (stepNum == 0)
                    ContinueToTheNextStep();
            }
        }

        /// <summary>
        /// Goes back one step. stepNum is unsigned, so this relies on the back button being hidden
        /// at step 0.
        /// </summary>
        private void ReturnToPrevStep_button_Click(object sender, RoutedEventArgs e)
        {
            stepNum--;

            // Continue is shown again if the earlier step was already completed.
            if (stepsStatus[stepNum])
            {
                ContinueToNextStep_button.Visibility = Visibility.Visible;
            }

            UpdateStepsHeader();

            // Leaving the last step restores the video player and hides LastStepGrid.
            if (stepNum == stepsVideos.Count - 2)
            {
                DemoVideo.Visibility = Visibility.Visible;
                LastStepGrid.Visibility = Visibility.Hidden;
                ContinueToNextStep_button.Visibility = Visibility.Visible;
            }

            // The back button is hidden again at the first step.
            if (stepNum == 0)
                ReturnToPrevStep_button.Visibility = Visibility.Hidden;

            // Reloads that step's video from the start.
            InitializeMediaPlayer(DemoVideo, stepsVideos[stepNum]);
        }

        /// <summary>
        /// The tooltip text is set only while the tab is enabled, so it doesn't appear during the
        /// locked tutorial.
        /// </summary>
        private void tabSensorTargets_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (tabSensorTargets.IsEnabled)
                ((TabItem)sender).ToolTip = "Press to see the Walabot in action";
        }


        /// <summary>
        /// Passes the string to Process.Start, which hands a web address to the default handler.
        /// </summary>
        private void LoadYouTubeVideoToANewWindow(string path)
        {
            Process.Start(path);
        }

        /// <summary>
        /// Opens the sensor help video in an external viewer.
        /// </summary>
        private void Sensor_help_button_Click(object sender, RoutedEventArgs e)
        {
            LoadYouTubeVideoToANewWindow("https://www.youtube.com/watch?v=yRXt1VJkhQU&feature=youtu.be");
        }

        private void Imaging_help_button_Click(object sender, RoutedEventArgs e)
        {
            LoadYouTubeVideoToANewWindow("https://www.youtube.com/watch?v=r7TA-wSVCkk&feature=youtu.be");
        }

        private void RawData_help_button_Click(object sender, RoutedEventArgs e)
        {
            LoadYouTubeVideoToANewWindow("123");
        }





        #region Set "Apply" & "Calibrate" button color

        /// <summary>
        /// Each arena, threshold or MTI edit turns the sensor Apply button red; only
        /// btnSensor_Click turns it green again.
        /// </summary>
        private void txtRres_TextChanged(object sender, TextChangedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void txtRmin_TextChanged(object sender, TextChangedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void txtRmax_TextChanged(object sender, TextChangedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void txtThetaMax_TextChanged(object sender, TextChangedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void txtThetaRes_TextChanged(object sender, TextChangedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void txtPhiMax_TextChanged(object sender, TextChangedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void txtPhiRes_TextChanged(object sender, TextChangedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void txtTreshold_TextChanged(object sender, TextChangedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        /// <summary>
        /// Toggling MTI marks the settings as not yet applied; the filter changes only on the next
        /// Apply.
        /// </summary>
        private void chkMTI_Click(object sender, RoutedEventArgs e)
        {

            changeApplyCalibrateBtnColor(false);

        }

        /// <summary>
        /// The target count radio buttons also turn Apply red, though Start_SensorTargets reads
        /// them live on every frame.
        /// </summary>
        private void rbTargets1_Click(object sender, RoutedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void rbTargets2_Click(object sender, RoutedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void rbTargets3_Click(object sender, RoutedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }

        private void rbTargets3_Click_1(object sender, RoutedEventArgs e)
        {
            changeApplyCalibrateBtnColor(false);
        }
        #endregion

    }
}
