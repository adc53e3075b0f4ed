// Stand-in for the WiimoteLib library and the Wii remote itself, neither of which can be had on
// this machine. It holds only what WiimoteUDPMonitor uses. Standard input takes the remote's place:
// each line is one report, made of zero or more "Field=value" pairs separated by spaces, each
// naming a field of WiimoteState by its path, for example
//   ButtonState.A=True IRState.IRSensors[0].Found=True IRState.IRSensors[0].RawPosition.X=512
// Values are read in the invariant culture. "Extension=True" plugs an extension in and
// "Extension=False" takes it out.
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;


namespace WiimoteLib
{
    /// <summary>
    /// Report types of the remote. Extension data comes through only in IRExtensionAccel.
    /// </summary>
    public enum InputReport
    {
        IRAccel,
        IRExtensionAccel
    }

    /// <summary>
    /// Carries the remote's state with each report.
    /// </summary>
    public class WiimoteChangedEventArgs : EventArgs
    {
        public WiimoteState WiimoteState;
    }

    /// <summary>
    /// Tells whether an extension was plugged in or taken out.
    /// </summary>
    public class WiimoteExtensionChangedEventArgs : EventArgs
    {
        public bool Inserted;
    }

    /// <summary>
    /// The remote, fed from standard input by a background thread that Connect starts.
    /// </summary>
    public class Wiimote
    {
        public event EventHandler<WiimoteChangedEventArgs> WiimoteChanged;
        public event EventHandler<WiimoteExtensionChangedEventArgs> WiimoteExtensionChanged;

        WiimoteState state = new WiimoteState();
        InputReport reportType = InputReport.IRAccel;

        /// <summary>
        /// Starts reading reports from standard input until it ends.
        /// </summary>
        public void Connect()
        {
            Thread reader = new Thread(ReadReports);
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// As on the remote, Nunchuk and Classic Controller data take effect only in
        /// IRExtensionAccel.
        /// </summary>
        public void SetReportType(InputReport type, bool continuous)
        {
            reportType = type;
        }

        /// <summary>
        /// Applies each line's pairs to the state, then raises WiimoteChanged once for the line.
        /// </summary>
        void ReadReports()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                foreach (string pair in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        Apply(pair);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Skipped \"{0}\": {1}", pair, e.Message);
                    }
                }
                if (WiimoteChanged != null)
                    WiimoteChanged(this, new WiimoteChangedEventArgs { WiimoteState = state });
            }
        }

        /// <summary>
        /// Sets the field that one pair names, walking its path through fields and array indices.
        /// </summary>
        void Apply(string pair)
        {
            string[] parts = pair.Split('=', 2);
            if (parts.Length != 2)
                throw new FormatException("no '=' in the pair");
            string path = parts[0];
            if (reportType != InputReport.IRExtensionAccel && (path.StartsWith("NunchukState.") || path.StartsWith("ClassicControllerState.")))
                return;

            object target = state;
            string[] names = path.Split('.');
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                int index = -1;
                int bracket = name.IndexOf('[');
                if (bracket >= 0)
                {
                    index = int.Parse(name.Substring(bracket + 1).TrimEnd(']'), CultureInfo.InvariantCulture);
                    name = name.Substring(0, bracket);
                }
                FieldInfo field = target.GetType().GetField(name);
                if (field == null)
                    throw new MissingFieldException(target.GetType().Name, name);
                if (i == names.Length - 1 && index < 0)
                {
                    object value = Convert.ChangeType(parts[1], field.FieldType, CultureInfo.InvariantCulture);
                    bool extensionChanged = path == "Extension" && !value.Equals(state.Extension);
                    field.SetValue(target, value);
                    if (extensionChanged && WiimoteExtensionChanged != null)
                        WiimoteExtensionChanged(this, new WiimoteExtensionChangedEventArgs { Inserted = state.Extension });
                    return;
                }
                target = field.GetValue(target);
                if (index >= 0)
                    target = ((Array)target).GetValue(index);
            }
            throw new MissingFieldException(path);
        }
    }

    /// <summary>
    /// The remote's state, every part already created.
    /// </summary>
    public class WiimoteState
    {
        public IRState IRState = new IRState();
        public AccelState AccelState = new AccelState();
        public ButtonState ButtonState = new ButtonState();
        public NunchukState NunchukState = new NunchukState();
        public ClassicControllerState ClassicControllerState = new ClassicControllerState();
        public bool Extension;
    }

    /// <summary>
    /// The four IR points the camera can track.
    /// </summary>
    public class IRState
    {
        public IRSensor[] IRSensors = { new IRSensor(), new IRSensor(), new IRSensor(), new IRSensor() };
    }

    /// <summary>
    /// One IR point: whether it is seen, and where.
    /// </summary>
    public class IRSensor
    {
        public bool Found;
        public RawPosition RawPosition = new RawPosition();
    }

    /// <summary>
    /// A point on the IR camera.
    /// </summary>
    public class RawPosition
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// An accelerometer's raw readings.
    /// </summary>
    public class AccelState
    {
        public RawValues RawValues = new RawValues();
    }

    /// <summary>
    /// Raw readings on three axes.
    /// </summary>
    public class RawValues
    {
        public int X;
        public int Y;
        public int Z;
    }

    /// <summary>
    /// The remote's buttons.
    /// </summary>
    public class ButtonState
    {
        public bool A, B, Up, Down, Left, Right, One, Two, Plus, Minus, Home;
    }

    /// <summary>
    /// The Nunchuk's accelerometer, stick and buttons.
    /// </summary>
    public class NunchukState
    {
        public AccelState AccelState = new AccelState();
        public Joystick Joystick = new Joystick();
        public bool C, Z;
    }

    /// <summary>
    /// A stick position on two axes.
    /// </summary>
    public class Joystick
    {
        public float X;
        public float Y;
    }

    /// <summary>
    /// The Classic Controller's buttons and analog triggers.
    /// </summary>
    public class ClassicControllerState
    {
        public ClassicButtonState ButtonState = new ClassicButtonState();
        public float TriggerL;
        public float TriggerR;
    }

    /// <summary>
    /// The Classic Controller's buttons.
    /// </summary>
    public class ClassicButtonState
    {
        public bool A, B, X, Y, Up, Down, Left, Right, ZL, ZR, Plus, Minus, Home;
    }
}
