/*
 * Builds a due-north route by hand and checks that resampling it at a fixed step gives points on
 * the route at each step from departure, plus the route end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Geojson;
using webBoreas;
using Xunit;

namespace webBoreas.Tests
{
    public class TrackTests
    {
        /// <summary>
        /// A route due north along 30E from 70N, legs of the given hours at 10 knots
        /// </summary>
        internal static RouteResult NorthRoute(params double[] legHours)
        {
            var rr = new RouteResult { Departure = new DateTime(2026, 3, 1), features = new List<Feature>() };
            double lat = 70;
            for (int i = 0; i <= legHours.Length; i++)
            {
                // The first point has period 0, since each feature holds the time from the point
                // before.
                double hours = i == 0 ? 0 : legHours[i - 1];
                // At 10 knots an hour covers 10 nautical miles, about 10 minutes of latitude, so
                // 1.5 hours moves the point 0.25°.
                lat += hours * 10 / 60.0;
                rr.features.Add(new Feature
                {
                    geometry = new Geometry { coordinates = new[] { 30f, (float)lat } },
                    properties = new Properties2 { Velocity = 10, Period = hours, Status = -1 }
                });
            }
            return rr;
        }

        [Fact]
        public void EqualPeriodPointsLieEveryDtHoursOnTheGeodesicAndEndAtTheRouteEnd()
        {
            var rr = NorthRoute(1.5, 1, 1);

            var points = new Track(rr).CalcEqualPeriodPoints(1);

            var end = rr.features.Last().geometry.coordinates;
            // Legs of 1.5, 1 and 1 hours total 3.5, so a 1-hour step gives 0 to 3 and then the
            // route end at 3.5.
            Assert.Equal(new[] { 0, 1, 2, 3, 3.5 }, points.Select(p => Math.Round((p.Date - rr.Departure).TotalHours, 3)));
            Assert.All(points, p => Assert.Equal(30, p.Lon, 3));
            Assert.Equal(end[1], points.Last().Lat, 4);
            for (int i = 1; i < points.Count; i++)
            {
                double nm = Track.GeodesicDistance(points[i - 1].Lat, points[i - 1].Lon, points[i].Lat, points[i].Lon) / 1852;
                // Compared in whole miles only, as the legs were laid out in minutes of latitude
                // rather than in exact 1852 m miles.
                Assert.Equal((points[i].Date - points[i - 1].Date).TotalHours * 10, nm, 0);
            }
        }
    }
}
