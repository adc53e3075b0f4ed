/*
 * Runs the built monitor program end to end, one fresh copy per test, since xUnit builds a new
 * instance of the class for each test. The constructor and Dispose frame every test. Each test
 * binds loopback port 9050 as the listener and writes report lines to the program's standard
 * input. It then checks both the UDP messages that come back and the lines the program prints. The
 * program sends data only after it receives "I CAN HAS DATAS?" on port 9051, so most tests call
 * Connect and wait for the console echo before reporting.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The program's ports are fixed, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]


namespace WiimoteUDPMonitor.Tests
{
    /// <summary>
    /// Starts the built program for each test, plays the listener on ports 9050 and 9051 and
    /// feeds the remote's stand-in report lines through standard input.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Compared exactly against the first message and against the message that follows a wrong
        /// reply.
        /// </summary>
        const string Greeting = "I HAS MANY DATAS. U WANT?";

        Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        /// <summary>
        /// Replies go to the program's own port, unlike 9050, which the listener binds.
        /// </summary>
        EndPoint programEp = new IPEndPoint(IPAddress.Loopback, 9051);
        /// <summary>
        /// Written by the output-reading thread and read by WaitForConsole, so both sides lock it.
        /// </summary>
        StringBuilder console = new StringBuilder();
        Process program;

        /// <summary>
        /// Binds the listener's port, starts the program with the invariant culture and waits for
        /// its first greeting.
        /// </summary>
        public ProgramTests()
        {
            // Bound before the program starts, so its first greeting has a socket to land in.
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 9050));
            // After ten seconds with no message, Next throws instead of blocking forever.
            listener.ReceiveTimeout = 10000;
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "WiimoteUDPMonitor.dll");
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            // Makes the program format numbers such as 0.25 and -0.5 with a dot, matching the
            // expected strings.
            info.Environment["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = "1";
            program = Process.Start(info);
            program.OutputDataReceived += (sender, e) => { lock (console) console.AppendLine(e.Data); };
            program.BeginOutputReadLine();
            Assert.Equal(Greeting, Next());
        }

        public void Dispose()
        {
            // Kills the whole process tree and waits for it, so port 9051 is free when the next
            // test starts the program.
            program.Kill(true);
            program.WaitForExit();
            listener.Dispose();
        }

        /// <summary>
        /// The next message the program sends to the listener.
        /// </summary>
        string Next()
        {
            byte[] data = new byte[512];
            // Each Receive returns exactly one datagram, so one call reads one message.
            int length = listener.Receive(data);
            return Encoding.ASCII.GetString(data, 0, length);
        }

        void Reply(string text)
        {
            listener.SendTo(Encoding.ASCII.GetBytes(text), programEp);
        }

        void Report(string line)
        {
            program.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Fails unless the program prints the text within ten seconds.
        /// </summary>
        void WaitForConsole(string text)
        {
            string seen = "";
            // 100 polls of 100 ms give the ten-second limit, and each poll copies the text under
            // the lock.
            for (int i = 0; i < 100 && !seen.Contains(text); i++)
            {
                Thread.Sleep(100);
                lock (console)
                    seen = console.ToString();
            }
            Assert.Contains(text, seen);
        }

        void Connect()
        {
            Reply("I CAN HAS DATAS?");
            WaitForConsole("Received message: I CAN HAS DATAS?");
        }

        [Fact]
        public void GreetingRepeatsUntilTheRightReplyThenDataFollows()
        {
            WaitForConsole("Broadcasting presence to IP127.0.0.1 port 9050");
            // A report before the handshake ends must not take the greeting's place.
            Report("ButtonState.A=True");
            Reply("NO");
            // After a wrong reply, the next datagram is still the greeting rather than data.
            Assert.Equal(Greeting, Next());
            WaitForConsole("Received message: NO");

            Connect();
            Report("AccelState.RawValues.X=1");
            // Only X changed, yet the whole accelerometer group is sent, with Y and Z still 0.
            Assert.Equal("a 1 0 0", Next());
        }

        [Fact]
        public void IRPointsSendOneMessageForEachChangedSensor()
        {
            Connect();
            string line = "IRState.IRSensors[1].Found=True IRState.IRSensors[1].RawPosition.X=512 IRState.IRSensors[1].RawPosition.Y=384 "
                + "IRState.IRSensors[3].Found=True IRState.IRSensors[3].RawPosition.X=10 IRState.IRSensors[3].RawPosition.Y=20";
            Report(line);
            Assert.Equal("1 True 512 384", Next());
            Assert.Equal("3 True 10 20", Next());

            // The repeated line changes nothing and sends nothing. Sensor 0 then appears at 0 0,
            // and sensor 2 only moves, so it stays False.
            Report(line);
            Report("IRState.IRSensors[0].Found=True IRState.IRSensors[2].RawPosition.Y=7");
            Assert.Equal("0 True 0 0", Next());
            Assert.Equal("2 False 0 7", Next());
        }

        [Fact]
        public void AccelerometerAndButtonsSendTheirWholeGroup()
        {
            Connect();
            Report("AccelState.RawValues.X=120 AccelState.RawValues.Y=130 AccelState.RawValues.Z=140");
            Assert.Equal("a 120 130 140", Next());

            Report("ButtonState.A=True ButtonState.Home=True");
            // Each button is sent as 1 or 0 followed by a space, which leaves a trailing space.
            Assert.Equal("b 1 0 0 0 0 0 0 0 0 0 1 ", Next());
            Report("ButtonState.Left=True ButtonState.Two=True");
            // A and Home stay set from the previous report, so they are still 1 here.
            Assert.Equal("b 1 0 0 1 0 0 0 1 0 0 1 ", Next());
        }

        [Fact]
        public void NunchukDataComesThroughOnlyWhilePluggedIn()
        {
            Connect();
            Report("NunchukState.AccelState.RawValues.X=70 NunchukState.C=True");
            // Without an extension plugged in, the Nunchuk line sends nothing, so the next message
            // is the accelerometer's.
            Report("AccelState.RawValues.X=1");
            Assert.Equal("a 1 0 0", Next());

            Report("Extension=True NunchukState.AccelState.RawValues.X=70 NunchukState.AccelState.RawValues.Y=80 NunchukState.AccelState.RawValues.Z=90");
            Assert.Equal("n 70 80 90", Next());
            Report("NunchukState.Joystick.X=0.25 NunchukState.Joystick.Y=-0.5 NunchukState.C=True");
            Assert.Equal("j 0.25 -0.5 True False", Next());

            // Under the threshold nothing is sent, and the drift is sent once the total passes it.
            Report("NunchukState.Joystick.X=0.2505");
            // 0.2505 is 0.0005 from the last sent 0.25, while 0.2512 is 0.0012 away.
            Report("NunchukState.Joystick.X=0.2512");
            Assert.Equal("j 0.2512 -0.5 True False", Next());

            Report("Extension=False NunchukState.Z=True");
            // After the extension is removed, Z=True sends nothing.
            Report("AccelState.RawValues.X=2");
            Assert.Equal("a 2 0 0", Next());
        }

        [Fact]
        public void ClassicControllerSendsButtonsAndTriggers()
        {
            Connect();
            Report("Extension=True ClassicControllerState.ButtonState.X=True ClassicControllerState.ButtonState.Left=True ClassicControllerState.ButtonState.ZR=True ClassicControllerState.ButtonState.Home=True");
            Assert.Equal("c 0 0 1 0 0 1 0 0 0 1 0 0 1 ", Next());
            Report("ClassicControllerState.TriggerL=0.5 ClassicControllerState.TriggerR=0.75");
            Assert.Equal("t 0.5 0.75", Next());
        }
    }
}
