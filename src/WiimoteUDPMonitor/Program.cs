/*
 * Connects to a Wii remote, greets a UDP listener on the local machine until it answers, and then
 * forwards input changes to it as short ASCII text lines. Main attaches the two event handlers,
 * connects and chooses a report type. It then repeats the greeting until the expected reply
 * arrives, sets handshakeDone and keeps the process alive. The report handler compares each input
 * group with the matching static fields, which hold the last values sent. It sends a line only for
 * groups that changed, and the extension handler switches the report type when an extension is
 * added or removed.
 */
using System;
using System.Linq;
using System.Text;
using WiimoteLib;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics.Contracts;


namespace WiimoteUDPMonitor
{
    class Program
    {
        /// <summary>
        /// Greetings and reports go to serverIP:serverPort, but replies are read on listenPort of
        /// the same address, so the listener has to answer to 9051 rather than to the port the
        /// greeting came from.
        /// </summary>
        static string serverIP = "127.0.0.1";
        static int serverPort = 9050;
        static int listenPort = 9051;
        /// <summary>
        /// Each send replaces this array with the encoded line, so the datagram length always
        /// matches the message rather than this initial size.
        /// </summary>
        static byte[] outData = new byte[32];
        static byte[] inData = new byte[32];

        static EndPoint serverEp = new IPEndPoint(IPAddress.Parse(serverIP), serverPort);

        /// <summary>
        /// One unbound socket is shared by the greeting loop and every report block; the first
        /// SendTo gives it an ephemeral local port.
        /// </summary>
        static Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        static Wiimote wm = new Wiimote();

        /// <summary>
        /// Last found flag and raw position sent for each of the four IR sensors, starting at false
        /// and zero, so a sensor whose first reading still matches these is not sent until it
        /// changes.
        /// </summary>
        static bool found1 = false;
        static bool found2 = false;
        static bool found3 = false;
        static bool found4 = false;
        static float x1 = 0;
        static float y1 = 0;
        static float x2 = 0;
        static float y2 = 0;
        static float x3 = 0;
        static float y3 = 0;
        static float x4 = 0;
        static float y4 = 0;

        /// <summary>
        /// Last raw accelerometer values sent, compared against the threshold like the IR
        /// positions.
        /// </summary>
        static float ax = 0;
        static float ay = 0;
        static float az = 0;

        /// <summary>
        /// Last remote button states sent; the "b" line lists them in the order the handler appends
        /// them, not in the order declared here.
        /// </summary>
        static bool a = false;
        static bool b = false;

        static bool up = false;
        static bool down = false;
        static bool left = false;
        static bool right = false;

        static bool one = false;
        static bool two = false;

        static bool plus = false;
        static bool minus = false;

        static bool home = false;

        /// <summary>
        /// Last nunchuk accelerometer values, joystick position and C/Z buttons sent, used by the
        /// "n" and "j" blocks.
        /// </summary>
        static float nax = 0;
        static float nay = 0;
        static float naz = 0;

        static float nx = 0;
        static float ny = 0;

        static bool nc = false;
        static bool nz = false;

        /// <summary>
        /// Last classic controller button states sent, used by the "c" block; its line order is set
        /// by the handler.
        /// </summary>
        static bool ca = false;
        static bool cb = false;
        static bool cx = false;
        static bool cy = false;

        static bool cup = false;
        static bool cdown = false;
        static bool cleft = false;
        static bool cright = false;

        static bool czl = false;
        static bool czr = false;

        static bool cplus = false;
        static bool cminus = false;
        static bool chome = false;

        /// <summary>
        /// Last classic controller trigger values sent, used by the "t" block.
        /// </summary>
        static float ctriggerl = 0;
        static float ctriggerr=0;
        
        /// <summary>
        /// A float counts as changed only when it differs from the stored value by more than this,
        /// for example stored 100 and new 100 send nothing, while new 101 differs by 1 and is sent.
        /// </summary>
        static float threshold = 0.001f;

        /// <summary>
        /// Set once the listener has answered the greeting. Reports before that send nothing and
        /// leave the last values sent as they are, so the next report after it sends them.
        /// </summary>
        static volatile bool handshakeDone = false;

        /// <summary>
        /// Runs the setup and handshake on this thread and then just sleeps, so after the handshake
        /// all sending happens inside the Wiimote event handlers.
        /// </summary>
        static void Main(string[] args)
        {
            // Handlers are attached before Connect and before the first report type is set.
            wm.WiimoteChanged += wm_OnWiimoteChanged;
            wm.WiimoteExtensionChanged += wm_OnWiimoteExtensionChanged;
            wm.Connect();
            // The report type without extension data; wm_OnWiimoteExtensionChanged switches
            // between this and the extension variant.
            wm.SetReportType(InputReport.IRAccel, true);


            // A second socket, bound so that replies arrive on listenPort; sending goes through
            // the separate server socket.
            Socket recieveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint ipep = new IPEndPoint(IPAddress.Parse(serverIP), listenPort);
            recieveSocket.Bind(ipep);

            // Filled in by ReceiveFrom with the sender of each reply; the sender's address is not
            // checked.
            EndPoint Remote = new IPEndPoint(IPAddress.Any, 0);

            string welcome = "I HAS MANY DATAS. U WANT?";
            byte[] welcomeData = Encoding.ASCII.GetBytes(welcome);

            int recv = 0;
            int attempts = 0;
            string recievedString = "";


            Console.WriteLine("Broadcasting presence to IP{0} port {1}", serverIP, serverPort);

            // Ends only when a datagram of nonzero length decodes to exactly "I CAN HAS DATAS?"; a
            // reply with any other text sets recv above zero, so the loop resends at once without
            // the one-second wait.
            while (recv==0 || String.Compare(recievedString,"I CAN HAS DATAS?",StringComparison.CurrentCulture)!=0)
            {

                Console.WriteLine("Attempt #{0}",attempts);

                try
                {
                    // The greeting is sent again on every pass, so the listener can start before
                    // or after this program.
                    server.SendTo(welcomeData, welcomeData.Length, SocketFlags.None, serverEp);
                    Console.WriteLine("Sent");
                    // 512 bytes, so that a normal reply fits. Longer datagrams raise the
                    // MessageSize case below.
                    inData = new byte[512];
                    // No receive timeout is set, so this blocks until some datagram arrives or the
                    // socket reports an error.
                    recv = recieveSocket.ReceiveFrom(inData, ref Remote);

                    // Only the first recv bytes are decoded, so bytes left over from a longer
                    // earlier reply in the buffer do not leak into the comparison.
                    recievedString = new string(Encoding.ASCII.GetChars(inData, 0, recv));

                    Console.WriteLine("Received message: {0}", recievedString);
                }
                catch(SocketException sc)
                {
                    // ConnectionReset means an earlier send was refused because nothing was
                    // listening on the server port. It is treated as no reply, so the loop waits one
                    // second and tries again.
                    if (sc.ErrorCode == (int)SocketError.ConnectionReset)
                        recv = 0;
                    else if (sc.ErrorCode == (int)SocketError.MessageSize)
                    {
                        Console.WriteLine("Error receiving packet / no packet received");
                        recv = 0;

                    }

                }

                // Only passes without a usable reply count as attempts and wait a second before
                // the next greeting.
                if(recv==0){
                    attempts++;
                    Thread.Sleep(1000);
                }

            }
            // From here on, wm_OnWiimoteChanged stops returning early and starts sending.
            handshakeDone = true;


            // Keeps Main and the process alive, since reports are sent by the event handlers.
            while (true)
            { Thread.Sleep(1000); }
        }



        /// <summary>
        /// With an extension present, the report type includes extension data so the nunchuk and
        /// classic controller groups receive values; on removal it returns to the report type set
        /// in Main.
        /// </summary>
        static void wm_OnWiimoteExtensionChanged(object sender, WiimoteExtensionChangedEventArgs args)
        {
            if (args.Inserted)
                wm.SetReportType(InputReport.IRExtensionAccel, true);
            else
                wm.SetReportType(InputReport.IRAccel, true);
        }

        /// <summary>
        /// Runs for every report from the remote once the handshake is done. Each block compares
        /// one input group with the last values sent and sends a single line when it differs.
        /// Formats: "&lt;sensor 0-3&gt; &lt;found&gt; &lt;x&gt; &lt;y&gt;", "a x y z", "b" with
        /// eleven 0/1 flags, "n x y z", "j x y c z", "c" with thirteen 0/1 flags, and "t l r".
        /// </summary>
        static void wm_OnWiimoteChanged(object sender, WiimoteChangedEventArgs args)
        {
            // Reports arriving before the handshake are dropped without touching the stored
            // values.
            if (!handshakeDone)
                return;
            WiimoteState ws = args.WiimoteState;
            string output;

            // Same pattern for every group: compare with the stored values, store the new ones,
            // format and send; for example stored false at (0,0) and a report with Found true at
            // (512,384) sends "0 True 512 384".
            if (found1 != ws.IRState.IRSensors[0].Found || Math.Abs( x1 - ws.IRState.IRSensors[0].RawPosition.X) > threshold || Math.Abs(y1 - ws.IRState.IRSensors[0].RawPosition.Y) > threshold)
            {
                found1 = ws.IRState.IRSensors[0].Found;
                x1 = ws.IRState.IRSensors[0].RawPosition.X;
                y1 = ws.IRState.IRSensors[0].RawPosition.Y;
                // String.Format writes the bool as True or False and the floats in the current
                // culture's number format.
                output = String.Format("0 {0} {1} {2}", found1, x1, y1);
                outData = Encoding.ASCII.GetBytes(output);

                // Shares the socket and outData with every other block.
                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);
            }

            // Same as the sensor 0 block, for sensor index 1 with its own stored fields.
            if (found2 != ws.IRState.IRSensors[1].Found || Math.Abs(x2 - ws.IRState.IRSensors[1].RawPosition.X) > threshold || Math.Abs(y2 - ws.IRState.IRSensors[1].RawPosition.Y) > threshold)
            {
                found2 = ws.IRState.IRSensors[1].Found;
                x2 = ws.IRState.IRSensors[1].RawPosition.X;
                y2 = ws.IRState.IRSensors[1].RawPosition.Y;
                output = String.Format("1 {0} {1} {2}", found2, x2, y2);
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);

            }

            // Same as the sensor 0 block, for sensor index 2.
            if (found3 != ws.IRState.IRSensors[2].Found || Math.Abs(x3 - ws.IRState.IRSensors[2].RawPosition.X) > threshold || Math.Abs(y3 - ws.IRState.IRSensors[2].RawPosition.Y) > threshold)
            {
                found3 = ws.IRState.IRSensors[2].Found;
                x3 = ws.IRState.IRSensors[2].RawPosition.X;
                y3 = ws.IRState.IRSensors[2].RawPosition.Y;
                output = String.Format("2 {0} {1} {2}", found3, x3, y3);
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);

            }

            // Same as the sensor 0 block, for sensor index 3.
            if (found4 != ws.IRState.IRSensors[3].Found || Math.Abs(x4 - ws.IRState.IRSensors[3].RawPosition.X) > threshold || Math.Abs(y4 - ws.IRState.IRSensors[3].RawPosition.Y) > threshold)
            {
                found4 = ws.IRState.IRSensors[3].Found;
                x4 = ws.IRState.IRSensors[3].RawPosition.X;
                y4 = ws.IRState.IRSensors[3].RawPosition.Y;
                output = String.Format("3 {0} {1} {2}", found4, x4, y4);
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);

            }

            // A change above the threshold on any one axis sends all three axes together as "a x y
            // z".
            if (Math.Abs(ax - ws.AccelState.RawValues.X) > threshold || Math.Abs(ay - ws.AccelState.RawValues.Y) > threshold || Math.Abs(az - ws.AccelState.RawValues.Z) > threshold)
            {
                ax = ws.AccelState.RawValues.X;
                ay = ws.AccelState.RawValues.Y;
                az = ws.AccelState.RawValues.Z;

                output = String.Format("a {0} {1} {2}", ax, ay, az);
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);

            }

            // Any single button change sends the full state of all eleven buttons.
            if ((a != ws.ButtonState.A) || (b != ws.ButtonState.B) || (up != ws.ButtonState.Up) || (left != ws.ButtonState.Left) || (down != ws.ButtonState.Down) || (right != ws.ButtonState.Right) || (one != ws.ButtonState.One) || (two != ws.ButtonState.Two) || (plus != ws.ButtonState.Plus) || (minus != ws.ButtonState.Minus) || (home != ws.ButtonState.Home))
            {
                a = ws.ButtonState.A;
                b = ws.ButtonState.B;
                up = ws.ButtonState.Up;
                left = ws.ButtonState.Left;
                down = ws.ButtonState.Down;
                right = ws.ButtonState.Right;
                one = ws.ButtonState.One;
                two = ws.ButtonState.Two;
                plus = ws.ButtonState.Plus;
                minus = ws.ButtonState.Minus;
                home = ws.ButtonState.Home;

                // Flags follow the order A, B, Up, Left, Down, Right, One, Two, Plus, Minus, Home;
                // each is followed by a space, so the line ends with one.
                output = "b ";
                if (a)
                    output += "1 ";
                else
                    output += "0 ";
                if (b)
                    output += "1 ";
                else
                    output += "0 ";
                if (up)
                    output += "1 ";
                else
                    output += "0 ";
                if (left)
                    output += "1 ";
                else
                    output += "0 ";
                if (down)
                    output += "1 ";
                else
                    output += "0 ";
                if (right)
                    output += "1 ";
                else
                    output += "0 ";
                if (one)
                    output += "1 ";
                else
                    output += "0 ";
                if (two)
                    output += "1 ";
                else
                    output += "0 ";
                if (plus)
                    output += "1 ";
                else
                    output += "0 ";
                if (minus)
                    output += "1 ";
                else
                    output += "0 ";
                if (home)
                    output += "1 ";
                else
                    output += "0 ";
                
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);
            }

            // Runs on every report, with or without a nunchuk, comparing whatever nunchuk
            // accelerometer state the report carries.
            if (Math.Abs(nax - ws.NunchukState.AccelState.RawValues.X) > threshold || Math.Abs(nay - ws.NunchukState.AccelState.RawValues.Y) > threshold || Math.Abs(naz - ws.NunchukState.AccelState.RawValues.Z) > threshold)
            {
                nax = ws.NunchukState.AccelState.RawValues.X;
                nay = ws.NunchukState.AccelState.RawValues.Y;
                naz = ws.NunchukState.AccelState.RawValues.Z;

                output = String.Format("n {0} {1} {2}", nax, nay, naz);
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);
            }

            // Joystick axes use the threshold while the two buttons use exact comparison, and any
            // of the four changing sends all of them.
            if (Math.Abs(nx - ws.NunchukState.Joystick.X) > threshold || Math.Abs(ny - ws.NunchukState.Joystick.Y) > threshold || nc != ws.NunchukState.C || nz != ws.NunchukState.Z)
            {
                nx = ws.NunchukState.Joystick.X;
                ny = ws.NunchukState.Joystick.Y;
                nc = ws.NunchukState.C;
                nz = ws.NunchukState.Z;

                // Unlike the "b" and "c" lines, C and Z are written as True or False here, not 1
                // or 0.
                output = String.Format("j {0} {1} {2} {3}", nx, ny, nc, nz);
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);
            }

            // Runs on every report like the nunchuk blocks; any one of the thirteen buttons
            // changing sends all of them.
            if ((ca != ws.ClassicControllerState.ButtonState.A) || (cb != ws.ClassicControllerState.ButtonState.B) || (cx != ws.ClassicControllerState.ButtonState.X) || (cy != ws.ClassicControllerState.ButtonState.Y) || (cup != ws.ClassicControllerState.ButtonState.Up) || (cleft != ws.ClassicControllerState.ButtonState.Left) || (cdown != ws.ClassicControllerState.ButtonState.Down) || (cright != ws.ClassicControllerState.ButtonState.Right) || (czl != ws.ClassicControllerState.ButtonState.ZL) || (czr != ws.ClassicControllerState.ButtonState.ZR) || (cplus != ws.ClassicControllerState.ButtonState.Plus) || (cminus != ws.ClassicControllerState.ButtonState.Minus) || (chome != ws.ClassicControllerState.ButtonState.Home))
            {
                ca = ws.ClassicControllerState.ButtonState.A;
                cb = ws.ClassicControllerState.ButtonState.B;
                cx = ws.ClassicControllerState.ButtonState.X;
                cy = ws.ClassicControllerState.ButtonState.Y;
                cup = ws.ClassicControllerState.ButtonState.Up;
                cleft = ws.ClassicControllerState.ButtonState.Left;
                cdown = ws.ClassicControllerState.ButtonState.Down;
                cright = ws.ClassicControllerState.ButtonState.Right;
                czl = ws.ClassicControllerState.ButtonState.ZL;
                czr = ws.ClassicControllerState.ButtonState.ZR;
                cplus = ws.ClassicControllerState.ButtonState.Plus;
                cminus = ws.ClassicControllerState.ButtonState.Minus;
                chome = ws.ClassicControllerState.ButtonState.Home;

                // Flags follow the order A, B, X, Y, Up, Left, Down, Right, ZL, ZR, Plus, Minus,
                // Home, each followed by a space.
                output = "c ";
                if (ca)
                    output += "1 ";
                else
                    output += "0 ";
                if (cb)
                    output += "1 ";
                else
                    output += "0 ";
                if (cx)
                    output += "1 ";
                else
                    output += "0 ";
                if (cy)
                    output += "1 ";
                else
                    output += "0 ";
                if (cup)
                    output += "1 ";
                else
                    output += "0 ";
                if (cleft)
                    output += "1 ";
                else
                    output += "0 ";
                if (cdown)
                    output += "1 ";
                else
                    output += "0 ";
                if (cright)
                    output += "1 ";
                else
                    output += "0 ";
                if (czl)
                    output += "1 ";
                else
                    output += "0 ";
                if (czr)
                    output += "1 ";
                else
                    output += "0 ";
                if (cplus)
                    output += "1 ";
                else
                    output += "0 ";
                if (cminus)
                    output += "1 ";
                else
                    output += "0 ";
                if (chome)
                    output += "1 ";
                else
                    output += "0 ";
                
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);
            }

            // Either trigger moving by more than the threshold sends both values together.
            if (Math.Abs(ctriggerl - ws.ClassicControllerState.TriggerL) > threshold || Math.Abs(ctriggerr - ws.ClassicControllerState.TriggerR) > threshold)
            {
                ctriggerl =ws.ClassicControllerState.TriggerL;
                ctriggerr =ws.ClassicControllerState.TriggerR;

                // Produces "t l r", with both floats in the current culture's number format.
                output = String.Format("t {0} {1}",ctriggerl,ctriggerr);
                outData = Encoding.ASCII.GetBytes(output);

                server.SendTo(outData, outData.Length, SocketFlags.None, serverEp);
            }


        }
    }
}
