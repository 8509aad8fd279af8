/*
 * Keeps the ship's latest position and heading in shipPosition by reading NMEA sentences on a
 * background thread. GGA latitude and longitude become degrees and UTM coordinates, and HDT
 * becomes the heading.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace NorleVik {
    // The ship's GPS on COM2: NMEA GGA gives the fix, HDT the true heading.
    static class GPS {
        public static Geodetics.Position shipPosition;
        internal static SerialPort gpsSerialPort = new SerialPort();

        public static void openSerialPort() {
            // Mono never raises DataReceived: a thread reads the port.
            SerialPort port = gpsSerialPort = new SerialPort("COM2", 4800) { ReadTimeout = 500 };
            port.Open();
            // With no data, ReadTimeout makes ReadLine throw every half second. The catch swallows
            // that and any malformed sentence, so the loop rechecks IsOpen and ends after Close.
            new Thread(() => {
                while (port.IsOpen)
                    try {
                        processNMEA(port.ReadLine().Trim().Split(','));
                    }
                    catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public static void closeSerialPort() {
            if (gpsSerialPort.IsOpen)
                gpsSerialPort.Close();
        }

        static void processNMEA(string[] fields) {
            // A copy is edited and stored at the end, so a sentence that fails to parse leaves
            // shipPosition untouched.
            Geodetics.Position pos = shipPosition;
            if (fields[0].EndsWith("GGA")) {
                pos.lat = degrees(fields[2], fields[3] == "S");
                pos.lon = degrees(fields[4], fields[5] == "W");
                NETGeographicLib.UTMUPS.Forward(pos.lat, pos.lon, out pos.zone, out pos.northp, out pos.easting, out pos.northing);
                pos.timeStamp = DateTime.Now;
            }
            else if (fields[0].EndsWith("HDT"))
                pos.heading = double.Parse(fields[1], CultureInfo.InvariantCulture);
            shipPosition = pos;
        }

        // ddmm.mmmm or dddmm.mmmm
        static double degrees(string value, bool negative) {
            double v = double.Parse(value, CultureInfo.InvariantCulture);
            // 3330.0000 becomes 33 + 30/60 = 33.5.
            v = Math.Floor(v / 100) + v % 100 / 60;
            return negative ? -v : v;
        }
    }
}
