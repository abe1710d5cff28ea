namespace webBoreas
{
    /// <summary>
    /// Строка таблицы результата маршрута (свойства - для DataGrid)
    /// </summary>
    public class RespTabInfo
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
    }
}
