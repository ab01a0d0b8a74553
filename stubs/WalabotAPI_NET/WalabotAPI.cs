// Stand-in for the Walabot SDK's .NET API (WalabotAPI_NET.dll) and a connected Walabot.
// The device looks at an empty room: it keeps the settings it is given, passes through the
// states of a real scan and sees nothing. Only what WalabotDemo calls is here.
using System;
using System.Collections.Generic;
using System.Threading;

namespace WalabotAPI_NET
{
    public enum WALABOT_RESULT
    {
        WALABOT_SUCCESS,
        WALABOT_FAILURE
    }

    public enum APP_STATUS
    {
        STATUS_INITIALIZED,
        STATUS_CONNECTED,
        STATUS_CONFIGURED,
        STATUS_SCANNING,
        STATUS_CALIBRATING
    }

    public enum APP_PROFILE
    {
        PROF_SENSOR,
        PROF_SENSOR_NARROW,
        PROF_SHORT_RANGE_IMAGING,
        PROF_SHORT_RANGE_WIDEBAND,
        PROF_TRACKER
    }

    public enum FILTER_TYPE
    {
        FILTER_TYPE_NONE,
        FILTER_TYPE_DERIVATIVE,
        FILTER_TYPE_MTI
    }

    public enum AdvancedParameters
    {
        PARAM_DIELECTRIC_CONSTANT,
        PARAM_CONFIDENCE_FACTOR
    }

    public struct TrackerTarget
    {
        public double xPosCm;
        public double yPosCm;
        public double zPosCm;
    }

    public struct ImagingTarget
    {
        public double xPosCm;
        public double yPosCm;
        public double zPosCm;
        public double angleDeg;
    }

    public struct AntennaPair
    {
        public int txAntenna;
        public int rxAntenna;
    }

    public class WalabotException : Exception
    {
        public WalabotException(string message) : base(message)
        {
        }
    }

    public class WalabotAPI
    {
        private const int FrameMilliseconds = 50;
        private const int CalibrationFrames = 20;
        private const int SignalSamples = 128;
        private const double SampleSeconds = 1e-10;

        private APP_STATUS status = APP_STATUS.STATUS_INITIALIZED;
        private int calibrationFrame = CalibrationFrames;
        private APP_PROFILE profile = APP_PROFILE.PROF_SENSOR;
        private double threshold;
        private Dictionary<AdvancedParameters, double> advancedParameters = new Dictionary<AdvancedParameters, double>();

        // min, max and res of each arena axis
        private double[] arenaR = new double[3];
        private double[] arenaTheta = new double[3];
        private double[] arenaPhi = new double[3];
        private double[] arenaX = new double[3];
        private double[] arenaY = new double[3];
        private double[] arenaZ = new double[3];

        private static readonly AntennaPair[] antennaPairs =
        {
            new AntennaPair { txAntenna = 1, rxAntenna = 2 },
            new AntennaPair { txAntenna = 1, rxAntenna = 3 },
            new AntennaPair { txAntenna = 2, rxAntenna = 4 },
            new AntennaPair { txAntenna = 3, rxAntenna = 4 }
        };

        public void Clean()
        {
            // the stand-in holds no driver resources
        }

        public void Initialize(string configFile)
        {
            status = APP_STATUS.STATUS_INITIALIZED;
        }

        public void ConnectAny()
        {
            status = APP_STATUS.STATUS_CONNECTED;
        }

        public void Disconnect()
        {
            status = APP_STATUS.STATUS_INITIALIZED;
        }

        public void SetProfile(APP_PROFILE newProfile)
        {
            profile = newProfile;
            status = APP_STATUS.STATUS_CONFIGURED;
        }

        public void SetThreshold(double value)
        {
            threshold = value;
        }

        public double GetThreshold()
        {
            return threshold;
        }

        public void SetArenaR(double min, double max, double res) { SetArena(arenaR, min, max, res); }
        public void SetArenaTheta(double min, double max, double res) { SetArena(arenaTheta, min, max, res); }
        public void SetArenaPhi(double min, double max, double res) { SetArena(arenaPhi, min, max, res); }
        public void SetArenaX(double min, double max, double res) { SetArena(arenaX, min, max, res); }
        public void SetArenaY(double min, double max, double res) { SetArena(arenaY, min, max, res); }
        public void SetArenaZ(double min, double max, double res) { SetArena(arenaZ, min, max, res); }

        public void GetArenaR(ref double min, ref double max, ref double res) { GetArena(arenaR, ref min, ref max, ref res); }
        public void GetArenaTheta(ref double min, ref double max, ref double res) { GetArena(arenaTheta, ref min, ref max, ref res); }
        public void GetArenaPhi(ref double min, ref double max, ref double res) { GetArena(arenaPhi, ref min, ref max, ref res); }
        public void GetArenaX(ref double min, ref double max, ref double res) { GetArena(arenaX, ref min, ref max, ref res); }
        public void GetArenaY(ref double min, ref double max, ref double res) { GetArena(arenaY, ref min, ref max, ref res); }
        public void GetArenaZ(ref double min, ref double max, ref double res) { GetArena(arenaZ, ref min, ref max, ref res); }

        private static void SetArena(double[] axis, double min, double max, double res)
        {
            if (min >= max || res <= 0)
            {
                throw new WalabotException("Arena needs min < max and res > 0");
            }
            axis[0] = min;
            axis[1] = max;
            axis[2] = res;
        }

        private static void GetArena(double[] axis, ref double min, ref double max, ref double res)
        {
            min = axis[0];
            max = axis[1];
            res = axis[2];
        }

        /// <summary>
        /// The stub ignores the filter type, whereas the Walabot SDK applies the chosen filter to
        /// the images it builds.
        /// </summary>
        public void SetDynamicImageFilter(FILTER_TYPE type)
        {
            // an empty room looks the same through every filter
        }

        public void StartCalibration()
        {
            calibrationFrame = 0;
        }

        public void Start()
        {
            status = APP_STATUS.STATUS_SCANNING;
        }

        public void Stop()
        {
            status = APP_STATUS.STATUS_CONFIGURED;
            calibrationFrame = CalibrationFrames;
        }

        /// <summary>
        /// Here a frame is only a 50 ms wait that advances the calibration count, while the SDK's
        /// Trigger makes the device take a real scan.
        /// </summary>
        public void Trigger()
        {
            if (status != APP_STATUS.STATUS_SCANNING)
            {
                throw new WalabotException("Trigger needs a started scan");
            }
            Thread.Sleep(FrameMilliseconds);
            if (calibrationFrame < CalibrationFrames)
            {
                calibrationFrame++;
            }
        }

        public void GetStatus(ref APP_STATUS appStatus, ref double param)
        {
            if (status == APP_STATUS.STATUS_SCANNING && calibrationFrame < CalibrationFrames)
            {
                appStatus = APP_STATUS.STATUS_CALIBRATING;
                param = 100.0 * calibrationFrame / CalibrationFrames;
                return;
            }
            appStatus = status;
            param = 0;
        }

        /// <summary>
        /// Always empty here, while the SDK returns the targets it finds in the arena.
        /// </summary>
        public TrackerTarget[] GetTrackerTargets()
        {
            return new TrackerTarget[0];
        }

        public ImagingTarget[] GetImagingTargets()
        {
            return new ImagingTarget[0];
        }

        /// <summary>
        /// The slice is all zeros with zero depth and power here, while the SDK fills it with the
        /// measured image.
        /// </summary>
        public int[,] GetRawImageSlice(ref int sizeX, ref int sizeY, ref double depth, ref double power)
        {
            bool imaging = profile == APP_PROFILE.PROF_SHORT_RANGE_IMAGING || profile == APP_PROFILE.PROF_SHORT_RANGE_WIDEBAND;
            sizeX = Steps(imaging ? arenaX : arenaR);
            sizeY = Steps(imaging ? arenaY : arenaPhi);
            depth = 0;
            power = 0;
            return new int[sizeX, sizeY];
        }

        private static int Steps(double[] axis)
        {
            return axis[2] > 0 ? (int)((axis[1] - axis[0]) / axis[2]) + 1 : 1;
        }

        public void SetAdvancedParameter(AdvancedParameters parameter, double value)
        {
            advancedParameters[parameter] = value;
        }

        public double GetAdvancedParameter(AdvancedParameters parameter)
        {
            double value;
            advancedParameters.TryGetValue(parameter, out value);
            return value;
        }

        /// <summary>
        /// A fixed zero here, while the SDK reports the energy of the current image.
        /// </summary>
        public double GetImageEnergy()
        {
            return 0;
        }

        public AntennaPair[] GetAntennaPairs()
        {
            return antennaPairs;
        }

        /// <summary>
        /// The samples are all zeros here, while the SDK returns the signal recorded for that
        /// antenna pair.
        /// </summary>
        public double[] GetSignal(int txAntenna, int rxAntenna, ref double[] timeAxis)
        {
            if (Array.FindIndex(antennaPairs, p => p.txAntenna == txAntenna && p.rxAntenna == rxAntenna) < 0)
            {
                throw new WalabotException("No such antenna pair");
            }
            timeAxis = new double[SignalSamples];
            for (int i = 0; i < SignalSamples; i++)
            {
                timeAxis[i] = i * SampleSeconds;
            }
            return new double[SignalSamples];
        }

        public string GetSWVersion()
        {
            return "WalabotAPI_NET stand-in";
        }

        public List<string> GetHWVersions()
        {
            return new List<string> { "stand-in, no device" };
        }

        public string GetFCCID()
        {
            return "stand-in, no device";
        }

        public string GetVersion()
        {
            return GetSWVersion();
        }
    }
}
