namespace webBoreas
{
    /// <summary>
    /// Состояние расчёта маршрута: точки [x, y] или [x, y, категория]
    /// </summary>
    public class TaskStateClient
    {
        public float[][] Front;
        public float[][] Sausage;
        public float[][] RudeRoute;
        public float[][] Rpi;
    }
}
