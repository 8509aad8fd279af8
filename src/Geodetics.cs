/*
 * Holds the position record used for both the ship fix and the USBL position, one shared geodesic
 * solver and a planar rotation helper.
 */
using System;

namespace NorleVik {
    static class Geodetics {
        public struct Position {
            public DateTime timeStamp;
            public double range, X, Y, elevation, easting, northing, lat, lon, bearing, heading;
            public string latString, lonString;
            public int zone;
            public bool northp;
        }

        public static NETGeographicLib.Geodesic geod = new NETGeographicLib.Geodesic();

        // Counterclockwise rotation by angle degrees.
        public static void rotateXY(double x, double y, double angle, ref double xOut, ref double yOut) {
            double a = angle * Math.PI / 180;
            // x and y are copies, so the outputs may be the caller's own inputs; an angle of 90
            // turns (1, 0) into about (0, 1).
            xOut = x * Math.Cos(a) - y * Math.Sin(a);
            yOut = x * Math.Sin(a) + y * Math.Cos(a);
        }
    }
}
