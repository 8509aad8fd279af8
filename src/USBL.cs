/*
 * Drives a USBL positioning head over a serial port: it builds a position-request command from an
 * ID, sends it, and turns each text reply into a Geodetics.Position passed to Form1. Replies come
 * in two ways. The port's DataReceived handler collects ASCII text until a newline. sendCommand
 * also composes a reply itself, with a moving angle and a falling depth, and parses it directly.
 * processIUSBL splits a reply into range and X/Y/Z offsets, places them around the GPS ship
 * position, and recomputes range and bearing. openSerialPort must run before sendCommand. Form1's
 * reply flag is cleared on each send and set again after a reply.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace NorleVik {
    class USBL {
        private delegate void SetTextCallback(string msgString);
        /// <summary>
        /// Each value indexes CommandStrings, and numCommands follows the last command, so it
        /// equals their count.
        /// </summary>
        public enum Commands {
            POS = 0,
            numCommands
        }
        private SerialPort usblSerialPort = new SerialPort();
        private string[] CommandStrings;
        /// <summary>
        /// Static, and null until openSerialPort sizes it to the port's read buffer, so one Read
        /// never overruns it.
        /// </summary>
        private static byte[] usblMsgBuffer;
        private Form1 form1;
        public bool headInstalledBackwards;
        private const double deg2rad = Math.PI / 180;
        private StringBuilder sbTemp = new StringBuilder(128);
        private double depth = 0;
        /// <summary>
        /// Angle, range and depth feed the reply composed in sendCommand: each call adds 5 degrees
        /// to angle and subtracts 1 from depth, while range stays at 100.
        /// </summary>
        private double angle = 45;
        private double range = 100;
        /// <summary>
        /// Holds received text across DataReceived events until a newline arrives.
        /// </summary>
        private string iusblInString = string.Empty;

        public USBL(Form1 f1, string ID, bool headBackwards)
        {
            CommandStrings = new string[] {
                "POS V",
            };
            form1 = f1;
            // Appends the second ID character's code minus 44 as a number, then the first
            // character; for ID "B2", '2' is 50, giving "POS V6,B\r\n". ID needs at least two
            // characters or the indexing throws.
            CommandStrings[(int)Commands.POS] += (ID[1] - 44) + "," + ID[0] + "\r\n";
            headInstalledBackwards = headBackwards;
        }

        public void openSerialPort() {
            usblSerialPort.BaudRate = 9600;
            usblSerialPort.DataBits = 8;
            usblSerialPort.Handshake = Handshake.None;
            usblSerialPort.Parity = Parity.None;
            usblSerialPort.PortName = "COM1";
            usblSerialPort.StopBits = StopBits.One;

            usblMsgBuffer = new byte[usblSerialPort.ReadBufferSize];
            // The handler is attached before Open, and after opening both buffers are emptied so
            // stale bytes are not parsed.
            usblSerialPort.DataReceived += new SerialDataReceivedEventHandler(usblSerialPort_DataReceived);
            usblSerialPort.Open();
            usblSerialPort.DiscardInBuffer();
            usblSerialPort.DiscardOutBuffer();

        }

        public void closeSerialPort() {
            if( usblSerialPort.IsOpen)
                usblSerialPort.Close();
        }

        /// <summary>
        /// SerialPort.Write throws if the port is not open, so openSerialPort must have succeeded
        /// first.
        /// </summary>
        public void sendCommand(Commands command) {
            usblSerialPort.Write(CommandStrings[(int)command]);
            if (command == Commands.POS)
                form1.setUSBLReply(false);

            // simulated reply
            double x = double.NaN;
            double y = double.NaN;
            depth--;
            // On the first call, angle 45 and range 100 give X = Y = 70.71 and depth -1, so the
            // reply is "POS V6,4 R100.0,X70.71,Y70.71,Z-1.00\r\n".
            x = range * Math.Sin(angle * deg2rad);
            y = range * Math.Cos(angle * deg2rad);
            angle += 5;
            sbTemp.Clear();
            sbTemp.Append("POS V6,4 R");
            sbTemp.Append(range.ToString("F1", CultureInfo.InvariantCulture));
            sbTemp.Append(",X");
            sbTemp.Append(x.ToString("f2", CultureInfo.InvariantCulture));
            sbTemp.Append(",Y");
            sbTemp.Append(y.ToString("f2", CultureInfo.InvariantCulture));
            sbTemp.Append(",Z");
            sbTemp.Append(depth.ToString("f2", CultureInfo.InvariantCulture));
            sbTemp.Append("\r\n");
            processIUSBL(sbTemp.ToString());
            // Blocks the caller for 500 ms before the reply flag is set again.
            System.Threading.Thread.Sleep(500);
            form1.setUSBLReply(true);
        }


        /// <summary>
        /// SerialPort raises this on a worker thread; it reads whatever is available and appends it
        /// as ASCII.
        /// </summary>
        void usblSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            int bytesRead = usblSerialPort.Read(usblMsgBuffer, 0, usblMsgBuffer.Length);
            iusblInString += Encoding.ASCII.GetString(usblMsgBuffer, 0, bytesRead);
            // Once a newline is present, the whole accumulated text is parsed, any parse exception
            // is dropped, and the buffer is cleared so the next reply starts fresh.
            if (iusblInString.Contains("\n")) {
                try {
                    processIUSBL(iusblInString);
                }
                catch (Exception) { }
                iusblInString = string.Empty;
                form1.setUSBLReply(true);
            }
        }

        private void processIUSBL(string inString) {
            Geodetics.Position usblPos = default(Geodetics.Position);
            Geodetics.Position shipPos = GPS.shipPosition;
            double x = double.NaN;
            double y = double.NaN;
            double azimuth2 = double.NaN;

            usblPos.timeStamp = DateTime.Now;
            Console.WriteLine("Received: " + inString);
            // Splitting "POS V6,4 R100.0,X70.71,Y70.71,Z-1.00\r\n" on these characters puts range
            // at index 2, X at 4, Y at 6 and Z at 8, with empty strings in between; double.Parse
            // accepts the trailing \r\n as whitespace.
            string[] fields = inString.Split(new char[] { ',', 'R', 'X', 'Y', 'Z' });
            usblPos.range = double.Parse(fields[2], CultureInfo.InvariantCulture);
            // More than five fields means X, Y and Z are present; otherwise the position values
            // become NaN.
            if (fields.Length > 5) {
                usblPos.X = double.Parse(fields[4], CultureInfo.InvariantCulture);
                usblPos.Y = double.Parse(fields[6], CultureInfo.InvariantCulture);
                // Negating both offsets turns them 180 degrees when the head is flagged as
                // installed backwards.
                if (headInstalledBackwards) {
                    usblPos.X = -1 * usblPos.X;
                    usblPos.Y = -1 * usblPos.Y;
                }
                usblPos.elevation = double.Parse(fields[8], CultureInfo.InvariantCulture);
                // A zero ship latitude skips placing the USBL on the map, leaving easting,
                // northing, lat, lon and bearing at zero and range as parsed.
                if (shipPos.lat != 0) {
                    // The head offsets are rotated by 360 minus the ship heading and then added to
                    // the ship's UTM easting and northing.
                    Geodetics.rotateXY(usblPos.X, usblPos.Y, 360 - shipPos.heading, ref x, ref y);
                    Console.WriteLine("Rotated X = " + x.ToString("f1") + "   Y = " + y.ToString("f1"));
                    usblPos.easting = shipPos.easting + x;
                    usblPos.northing = shipPos.northing + y;
                    Console.WriteLine("USBL Northing = " + usblPos.northing.ToString("f1") + "   Easting = " + usblPos.easting.ToString("f1"));
                    // Converts the result back to latitude and longitude in the ship's UTM zone
                    // and hemisphere.
                    NETGeographicLib.UTMUPS.Reverse(shipPos.zone, shipPos.northp, usblPos.easting, usblPos.northing, out usblPos.lat, out usblPos.lon, true);

                    // Formats degrees and decimal minutes; for example, lat -12.5 gives "12
                    // 30.0000 S".
                    long degrees = (long)Math.Abs(usblPos.lat);
                    usblPos.latString = degrees.ToString("F0") + " " + ((Math.Abs(usblPos.lat) - degrees) * 60).ToString("F4");
                    if (usblPos.lat >= 0)
                        usblPos.latString += " N";
                    else
                        usblPos.latString += " S";

                    degrees = (long)Math.Abs(usblPos.lon);
                    usblPos.lonString = degrees.ToString("F0") + " " + ((Math.Abs(usblPos.lon) - degrees) * 60).ToString("F4");
                    if (usblPos.lon >= 0)
                        usblPos.lonString += " E";
                    else
                        usblPos.lonString += " W";

                    Console.WriteLine("USBL Lat = " + usblPos.lat.ToString("f6") + "   Lon = " + usblPos.lon.ToString("f6"));
                    // Replaces range with the geodesic distance from ship to USBL and sets bearing
                    // to the azimuth at the ship.
                    Geodetics.geod.Inverse(shipPos.lat, shipPos.lon, usblPos.lat, usblPos.lon, out usblPos.range, out usblPos.bearing, out azimuth2);
                }
            }
            else {
                usblPos.easting = double.NaN;
                usblPos.northing = double.NaN;
                usblPos.elevation = double.NaN;
                usblPos.range = double.NaN;
                usblPos.bearing = double.NaN;
            }
            // Form1 receives the position even when its values are NaN or zero.
            form1.updateUSBLPosition(usblPos);
            form1.updateRangeBearing(usblPos.bearing, usblPos.range);
            form1.setUSBLReply(true);
        }
    }
}
