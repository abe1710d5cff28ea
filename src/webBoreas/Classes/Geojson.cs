using System;
using System.Collections.Generic;

namespace Geojson
{
    /// <summary>
    /// Результат расчёта маршрута: точки маршрута от отхода до прихода
    /// </summary>
    public class RouteResult
    {
        public List<Feature> features;
        public DateTime Departure;
    }

    public class Feature
    {
        public Properties2 properties;
        public Geometry geometry;
    }

    public class Geometry
    {
        /// <summary>
        /// [долгота, широта]
        /// </summary>
        public float[] coordinates;
    }

    public class Properties2
    {
        public float Velocity;

        /// <summary>
        /// Время перехода от предыдущей точки, ч.
        /// </summary>
        public double Period;
        public float Distance;
        public int Status;
        public int Backward;
    }
}
