namespace webBoreas
{
    /// <summary>
    /// Заявка на расчёт маршрута
    /// </summary>
    public class RouteSourceDataInfo
    {
        /// <summary>
        /// Точки маршрута, каждая [долгота, широта]
        /// </summary>
        public float[][] RoutePoints;
    }
}
