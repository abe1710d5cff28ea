/*
 * Turns a route result into timed track points and resamples them at a fixed time step.
 * CreateTempTrack builds one point per route feature. CalcEqualPeriodPoints walks those points
 * segment by segment, placing a new point along the geodesic whenever the step is used up, then
 * appends the final route position. Dividing distances by 1852 gives nautical miles, so speeds are
 * in knots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace webBoreas
{
    public class TrackPoint
    {
        public float Lat;
        public float Lon;
        public float Path;
        public float Velocity;

        public DateTime Date;
        public bool inCaravan;
        public bool Stern;
        public double[] RCS;
        public double[] RCIB;

        public TrackPoint(double vel, DateTime date, double lat, double lon, double path, bool caravan, bool stern, double[] rcs , double[] rcib)
        {
            Lat = (float) lat;
            Lon = (float) lon;
            Path = (float) path;
            Velocity = (float)vel;

            Date = date;
            inCaravan = caravan;
            Stern = stern;

        }
    }


    public class Track
    {
        private Geojson.RouteResult rr;
        public Track(Geojson.RouteResult _rr)
        {
            rr = _rr;
        }

        /// <summary>
        /// Each Period, in hours, adds to a running total, so a point's Date is departure plus all
        /// periods up to its own. Longitude comes from coords[0] and latitude from coords[1]. Any
        /// Status other than -1 sets inCaravan.
        /// </summary>
        private List<TrackPoint> CreateTempTrack()
        {
            List<TrackPoint> rs = new List<TrackPoint>();
            double currentPeriod = 0;
            for (int i = 0; i < rr.features.Count; i++)
            {
                Geojson.Properties2 properties = rr.features[i].properties;
                float[] coords = rr.features[i].geometry.coordinates;
                currentPeriod += properties.Period;
                rs.Add(new TrackPoint(properties.Velocity, rr.Departure.AddHours(currentPeriod), 
                                      coords[1], coords[0], properties.Distance, properties.Status != -1, 
                                      properties.Backward == 1, null, null));
            }
            return rs;
        }


        /// <summary>
        /// Ellipsoidal distance between two points, which the callers treat as metres.
        /// </summary>
        public static double GeodesicDistance(double lat1, double lon1, double lat2, double lon2)
        {
            GlobalCoordinates gc1 = new GlobalCoordinates(new Angle(lat1), new Angle(lon1));
            GlobalCoordinates gc2 = new GlobalCoordinates(new Angle(lat2), new Angle(lon2));

            GeodeticCurve gcv = GeoCalculator.CalculateGeodeticCurve(gc1, gc2);
            return gcv.EllipsoidalDistance;
        }

        /// <summary>
        /// Path holds each interval's own distance rather than a running total, and Velocity holds
        /// the average speed up to the next point. An empty route makes First throw.
        /// </summary>
        public List<TrackPoint> CalcEqualPeriodPoints(double dt)
        {
            List<TrackPoint> source = CreateTempTrack();
            List<TrackPoint> result = new List<TrackPoint>();

            TrackPoint curPoint = source.First();
            result.Add(new TrackPoint(curPoint.Velocity, curPoint.Date, curPoint.Lat, curPoint.Lon, 0, curPoint.inCaravan, curPoint.Stern, curPoint.RCS, curPoint.RCIB));
            double crDt = dt;
            double tPath = 0;
            double tDt = 0;
            double crVel = 0;
            for (int i = 1; i < source.Count;)
            {
                TrackPoint nextPoint = source[i];
                double t_path_nm = GeodesicDistance(curPoint.Lat, curPoint.Lon, nextPoint.Lat, nextPoint.Lon) / 1852;
                double t_dt = (nextPoint.Date - curPoint.Date).TotalHours;
                crVel = t_path_nm / t_dt;

                // A segment with no distance gives speed 0, or NaN when it also has no duration,
                // and is skipped without using up any time.
                if (double.IsNaN(crVel) || crVel.Equals(0))
                {
                    curPoint = nextPoint;
                    i++;
                    continue;
                }

                // The next sample falls inside this segment. With dt 1 and 25 nm over 2.5 h at 10
                // kn, a point is placed 10 nm along and then another 10 nm on. The remaining 5 nm
                // over 0.5 h goes to the else branch.
                if (crDt <= t_dt)
                {
                    double t_path_dt = crVel * crDt;

                    tPath += t_path_dt;
                    tDt += crDt;

                    var gc1 = new GlobalCoordinates(new Angle(curPoint.Lat), new Angle(curPoint.Lon));
                    var gc2 = new GlobalCoordinates(new Angle(nextPoint.Lat), new Angle(nextPoint.Lon));

                    var gcv = GeoCalculator.CalculateGeodeticCurve(gc1, gc2);

                    // The new point lies on the azimuth toward nextPoint. Since curPoint becomes
                    // this point, the next pass measures the rest of the same segment.
                    var gc3 = GeoCalculator.CalculateEndingGlobalCoordinates(gc1, gcv.Azimuth, t_path_dt * 1852);

                    curPoint = new TrackPoint(0, curPoint.Date.AddHours(crDt), gc3.Latitude.Degrees, gc3.Longitude.Degrees, tPath, curPoint.inCaravan, curPoint.Stern, curPoint.RCS, curPoint.RCIB);
                    result.Last().Velocity = (float) (tPath / tDt);
                    result.Add(curPoint);

                    crDt = dt;
                    tPath = 0;
                    tDt = 0;
                    
                    // Landing exactly on the source point's time moves on, so the next pass never
                    // measures a zero-duration segment.
                    if (curPoint.Date == nextPoint.Date)
                    {
                        curPoint = nextPoint;
                        i++;
                        continue;
                    }
                     
                }
                else
                {
                    // The whole segment ends before the next sample, so its time and distance
                    // accumulate and the remaining time shrinks, for example from 1 to 0.5.
                    crDt -= t_dt;

                    tDt += t_dt;
                    tPath += t_path_nm;
                    
                    curPoint = nextPoint;
                    i++;
                }
            }

            TrackPoint lastPoint = result.Last();
            TrackPoint lastSource = source.Last();

            double last_path_nm = GeodesicDistance(lastPoint.Lat,
                                                   lastPoint.Lon,
                                                   lastSource.Lat,
                                                   lastSource.Lon) / 1852;
            // Appends the final route position at a time extrapolated from the last segment speed,
            // for example 0.3 h later for 3 nm at 10 kn.
            if (!last_path_nm.Equals(0) && !double.IsNaN(crVel) && !crVel.Equals(0))
            {
                double last_dt = last_path_nm / crVel;


                lastPoint.Velocity = (float)crVel;
                result.Add(new TrackPoint(0, lastPoint.Date.AddHours(last_dt), lastSource.Lat, lastSource.Lon, 
                                       last_path_nm, lastSource.inCaravan, 
                                       lastSource.Stern, lastSource.RCS, lastSource.RCIB));
            }

            source.Clear();
            return result;
        }
    }
}
