// Stand-in for GeographicLib's Windows-only .NET wrapper: UTM through ProjNET, a short-range geodesic.
using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace NETGeographicLib {
    public static class UTMUPS {
        static MathTransform toUTM(int zone, bool northp) {
            return new CoordinateTransformationFactory().CreateFromCoordinateSystems(
                GeographicCoordinateSystem.WGS84, ProjectedCoordinateSystem.WGS84_UTM(zone, northp)).MathTransform;
        }

        public static void Forward(double lat, double lon, out int zone, out bool northp, out double x, out double y) {
            // GeographicLib also handles the Svalbard zones and polar UPS; this stub does not.
            zone = lat >= 56 && lat < 64 && lon >= 3 && lon < 12 ? 32 : (int)Math.Floor((lon + 180) / 6) % 60 + 1;
            northp = lat >= 0;
            (x, y) = toUTM(zone, northp).Transform(lon, lat);
        }

        public static void Reverse(int zone, bool northp, double x, double y, out double lat, out double lon, bool mgrslimits) {
            MathTransform fromUTM = toUTM(zone, northp);
            fromUTM.Invert();
            (lon, lat) = fromUTM.Transform(x, y);
        }
    }

    public class Geodesic {
        const double a = 6378137, f = 1 / 298.257223563, e2 = f * (2 - f), deg2rad = Math.PI / 180;

        public void Inverse(double lat1, double lon1, double lat2, double lon2, out double s12, out double azi1, out double azi2) {
            double phi = (lat1 + lat2) / 2 * deg2rad, w = 1 - e2 * Math.Pow(Math.Sin(phi), 2);
            double north = (lat2 - lat1) * deg2rad * a * (1 - e2) / Math.Pow(w, 1.5);
            double east = (lon2 - lon1) * deg2rad * a / Math.Sqrt(w) * Math.Cos(phi);
            s12 = Math.Sqrt(north * north + east * east);
            // GeographicLib solves this exactly; this flat short-range approximation sets azi2
            // equal to azi1.
            azi1 = azi2 = Math.Atan2(east, north) / deg2rad;
        }
    }
}
