/*
 * Solves the two geodesic problems on the WGS84 ellipsoid by Vincenty's iterative method: distance
 * and initial azimuth between two points, and the point reached from a start along an azimuth.
 * Angle keeps degrees and converts them to radians, GlobalCoordinates pairs two angles, and
 * GeodeticCurve carries the inverse result. Both public methods map latitudes onto the auxiliary
 * sphere as reduced latitudes. They then iterate until a step changes by at most 1e-12 radians or
 * 200 rounds pass, sharing the Coefficients, LambdaCorrection and DeltaSigma series. Nothing is
 * stored between calls.
 */
using System;

namespace webBoreas
{
    public struct Angle
    {
        public double Degrees;

        public Angle(double degrees)
        {
            Degrees = degrees;
        }

        /// <summary>
        /// For example, 90 degrees gives about 1.5708.
        /// </summary>
        public double Radians => Degrees * Math.PI / 180;
    }

    public struct GlobalCoordinates
    {
        public Angle Latitude;
        public Angle Longitude;

        public GlobalCoordinates(Angle latitude, Angle longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    public struct GeodeticCurve
    {
        /// <summary>
        /// Расстояние по эллипсоиду, м
        /// </summary>
        public double EllipsoidalDistance;

        /// <summary>
        /// Начальный азимут
        /// </summary>
        public Angle Azimuth;
    }

    /// <summary>
    /// Геодезические задачи на эллипсоиде WGS84 (формулы Винсенти)
    /// </summary>
    public static class GeoCalculator
    {
        /// <summary>
        /// Semi-major axis A in metres and flattening F; B, the semi-minor axis, comes to about
        /// 6356752.314 m.
        /// </summary>
        private const double A = 6378137;
        private const double F = 1 / 298.257223563;
        private const double B = A * (1 - F);

        /// <summary>
        /// Обратная задача: расстояние и начальный азимут от start до end
        /// </summary>
        public static GeodeticCurve CalculateGeodeticCurve(GlobalCoordinates start, GlobalCoordinates end)
        {
            // The longitude difference is not wrapped: going from 170 to -170 gives -340 degrees,
            // which has the same sine and cosine as +20 degrees, so the result is unchanged.
            double l = end.Longitude.Radians - start.Longitude.Radians;
            // Reduced latitude, tan u = (1 - F) tan φ, places each point on the auxiliary sphere.
            double u1 = Math.Atan((1 - F) * Math.Tan(start.Latitude.Radians));
            double u2 = Math.Atan((1 - F) * Math.Tan(end.Latitude.Radians));
            double sinU1 = Math.Sin(u1), cosU1 = Math.Cos(u1), sinU2 = Math.Sin(u2), cosU2 = Math.Cos(u2);

            double lambda = l, prev, sigma, sinSigma, cosSigma, cos2SigmaM, cosSqAlpha;
            int iterations = 0;
            // lambda starts as the ellipsoid's longitude difference and is refined by the
            // correction until it settles.
            do
            {
                double sinLambda = Math.Sin(lambda), cosLambda = Math.Cos(lambda);
                sinSigma = Math.Sqrt(Math.Pow(cosU2 * sinLambda, 2) + Math.Pow(cosU1 * sinU2 - sinU1 * cosU2 * cosLambda, 2));
                // A zero sinSigma, as for coincident points, returns the default curve at once,
                // with distance 0 and azimuth 0, before any division by it.
                if (sinSigma == 0)
                    return new GeodeticCurve();
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                // cosSqAlpha is 0 for a geodesic along the equator; this guard avoids dividing by
                // it there.
                cos2SigmaM = cosSqAlpha == 0 ? 0 : cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha;
                prev = lambda;
                lambda = l + LambdaCorrection(cosSqAlpha, sinAlpha, sigma, sinSigma, cosSigma, cos2SigmaM);
            }
            while (Math.Abs(lambda - prev) > 1e-12 && ++iterations < 200);

            double a, b;
            Coefficients(cosSqAlpha, out a, out b);
            // s = B·A·(σ − Δσ): the spherical arc, corrected and scaled to metres on the
            // ellipsoid.
            double s = B * a * (sigma - DeltaSigma(b, sinSigma, cosSigma, cos2SigmaM));
            double azimuth = Math.Atan2(cosU2 * Math.Sin(lambda), cosU1 * sinU2 - sinU1 * cosU2 * Math.Cos(lambda));
            // atan2 gives -180..180; adding 360 and taking % 360 maps the azimuth into [0, 360),
            // so -90 becomes 270.
            return new GeodeticCurve { EllipsoidalDistance = s, Azimuth = new Angle((azimuth * 180 / Math.PI + 360) % 360) };
        }

        /// <summary>
        /// Прямая задача: точка на расстоянии distance (м) от start по начальному азимуту
        /// </summary>
        public static GlobalCoordinates CalculateEndingGlobalCoordinates(GlobalCoordinates start, Angle startBearing, double distance)
        {
            // alpha1 is the initial azimuth at start, measured like the inverse method's result.
            double alpha1 = startBearing.Radians, sinAlpha1 = Math.Sin(alpha1), cosAlpha1 = Math.Cos(alpha1);
            double tanU1 = (1 - F) * Math.Tan(start.Latitude.Radians);
            double cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1), sinU1 = tanU1 * cosU1;
            // sigma1 is the angular distance on the sphere from the equator to start along the
            // geodesic.
            double sigma1 = Math.Atan2(tanU1, cosAlpha1);
            double sinAlpha = cosU1 * sinAlpha1;
            double cosSqAlpha = 1 - sinAlpha * sinAlpha;
            double a, b;
            Coefficients(cosSqAlpha, out a, out b);

            // The first guess treats the distance as an arc on a sphere of radius B·A; each round
            // adds DeltaSigma at the latest sigma.
            double sigma = distance / (B * a), prev, sinSigma, cosSigma, cos2SigmaM;
            int iterations = 0;
            do
            {
                cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                prev = sigma;
                sigma = distance / (B * a) + DeltaSigma(b, sinSigma, cosSigma, cos2SigmaM);
            }
            while (Math.Abs(sigma - prev) > 1e-12 && ++iterations < 200);

            // The loop's sines and cosines belong to the sigma before its last update, so they are
            // recomputed for the final sigma.
            sinSigma = Math.Sin(sigma);
            cosSigma = Math.Cos(sigma);
            cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
            double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
            double lat = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1, (1 - F) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
            double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
            // lambda is the longitude change on the sphere; subtracting the correction gives it on
            // the ellipsoid.
            double l = lambda - LambdaCorrection(cosSqAlpha, sinAlpha, sigma, sinSigma, cosSigma, cos2SigmaM);
            // Adding 540, taking % 360 and subtracting 180 wraps the longitude into [-180, 180):
            // start 170 plus l of 20 degrees gives (730 % 360) − 180 = −170.
            double lon = (start.Longitude.Degrees + l * 180 / Math.PI + 540) % 360 - 180;
            return new GlobalCoordinates(new Angle(lat * 180 / Math.PI), new Angle(lon));
        }

        private static void Coefficients(double cosSqAlpha, out double a, out double b)
        {
            // uSq is cos²α times the second eccentricity squared, (A² − B²)/B²; a and b are
            // Vincenty's series in it.
            double uSq = cosSqAlpha * (A * A - B * B) / (B * B);
            a = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            b = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
        }

        /// <summary>
        /// Разность долготы на эллипсоиде и на вспомогательной сфере
        /// </summary>
        private static double LambdaCorrection(double cosSqAlpha, double sinAlpha, double sigma, double sinSigma, double cosSigma, double cos2SigmaM)
        {
            // c weights the higher-order terms; it is 0 when cosSqAlpha is 0, leaving (1 −
            // 0)·F·sinα·σ.
            double c = F / 16 * cosSqAlpha * (4 + F * (4 - 3 * cosSqAlpha));
            return (1 - c) * F * sinAlpha * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
        }

        /// <summary>
        /// Δσ, the difference between the arc on the auxiliary sphere and the scaled ellipsoidal
        /// distance, which both public methods use.
        /// </summary>
        private static double DeltaSigma(double b, double sinSigma, double cosSigma, double cos2SigmaM)
        {
            return b * sinSigma * (cos2SigmaM + b / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                   - b / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
        }
    }
}
