/*
 * Describes a regular latitude/longitude grid of ice cells and converts between 1-based cell
 * numbers, row/column positions and coordinates. Cells are numbered row by row from the top-left
 * node, with rows going south by Dy and columns going east by Dx. A grid running past 180° is
 * split by the constructor into two longitude bands in SubZones. The lookup methods wrap
 * longitudes across 180 by adding or subtracting 360.
 */
using System;

namespace webBoreas
{
    /// <summary>
    /// Информация о регулярной сетке (зоне ледокольных данных)
    /// </summary>
    public class GridZoneInfo
    {
        /// <summary>
        /// One longitude band of grid columns, given by its first longitude and its column count.
        /// </summary>
        public struct XDiscr
        {
            public int Cols;

            /// <summary>
            /// Левая координата/долгота
            /// </summary>
            public double Lon0;
            
            public double Lon1(double dx)
            {
                return Lon0 + (Cols - 1) * dx;
            }

            public XDiscr(double lonLeftUp, int cols)
            {
                Cols = cols;
                Lon0 = lonLeftUp;
            }
        }

        public void Clear()
        {
            SubZones = null;
        }

        public bool SingleZone => SubZones.Length == 1;

        public int ID;

        public string Name;

        /// <summary>
        /// Шаг по варианту 0 - 360, град.
        /// </summary>
        public double Dx;
        public double Dy;

        /// <summary>
        /// Самая верхняя координата/широта
        /// </summary>
        public double Lat0;

        /// <summary>
        /// Самая левая координата/долгота.
        /// В случае, если координаты устанавливаются как [-180, 180] в базе данных этот параметр может быть "больше" Lon1
        /// </summary>
        public double Lon0;

        public double Lat1 => Lat0 - ((Rows - 1) * Dy);

        /// <summary>
        /// Unwrapped longitude of the last column, so it can exceed 180 for a grid that crosses
        /// that line.
        /// </summary>
        public double Lon1 => Lon0 + ((Cols - 1) * Dx);

        public int Rows;
        public int Cols;

        public XDiscr[] SubZones;
        

        public GridZoneInfo(double lonLeftUp, double latLeftUp, double dx, double dy, int cols, int rows)
        {
            Dx = dx;
            Dy = dy;

            Rows = rows;
            Cols = cols;

            Lat0 = latLeftUp;
            Lon0 = lonLeftUp;
            double lon2 = Lon1;

            //Ни одна из сеток не пересекает 180 параллель
            if (lonLeftUp >= 0 && (lon2) <= 180)
            {
                SubZones = new[] {new XDiscr(lonLeftUp, cols)};
                return;
            }

            //Координаты Лево и Право не пересекаются такой сетки в природе нет - только для красоты
            if (lonLeftUp >= 0 && (lon2) > 180)
            {
                // Counts the columns west of 180 and moves Lon0 so that a column lands exactly on
                // 180. For example, Lon0 170.3 with dx 0.5 gives ceil(19.4)=20 columns and Lon0
                // 170, which makes the bands (170, 20) and (-180, cols-20).
                int xcols = (int) System.Math.Ceiling((180 - lonLeftUp) / dx);

                Lon0 = 180 - xcols * dx;

                SubZones = new[]
                {
                    new XDiscr(Lon0, xcols), 
                    new XDiscr(-180, cols - xcols),
                };
                return;
            }
        }

        /// <summary>
        /// Ids are 1-based and row-major. With Cols 41, id 43 is row 1, column 1: one Dy south and
        /// one Dx east of the top-left node.
        /// </summary>
        public void GetCoordsByIceSquareNumber(long id, out double lat, out double lon)
        {
            long id2 = id - 1;
            int rowBegin = (int)(id2 / Cols);
            int col = (int)(id2 % Cols);

            lat = Lat0 - rowBegin * Dy;
            lon = Lon0 + col * Dx;
            if (lon >= 180)
                lon -= 360;
        }

        public long GetSquareNumberByCoords(double lat, double lon)
        {
            // Rounds to the nearest node and returns -1 for a row or column outside the grid.
            long row = (long) Math.Round((Lat0 - lat) / Dy);
            if ((row < 0) || (row > (Rows - 1) )) return -1;

            // Shifts negative longitudes into 180..360 so a grid crossing 180 is measured
            // continuously. For example, -179.5 becomes 180.5, which is column 21 from Lon0 170
            // with Dx 0.5.
            if (lon < 0)
                lon += 360;
            long col = (long)Math.Round((lon - Lon0) / Dx);
            if ((col < 0) || (col > (Cols - 1))) return -1;

            return row * Cols + col + 1;
        }

        /// <summary>
        /// Returns true when the column's wrapped longitude is 0 or more, which for a split grid
        /// means the band west of 180.
        /// </summary>
        public bool GetPositionBySquareNumber(long id_square, out int nRow, out int nCol)
        {
            long rowBegin = Math.DivRem(id_square - 1, Cols, out long col);

            double lon= Lon0 + col * Dx;
            if (lon >= 180)
                lon -= 360;

            bool rs = lon >= 0;
            nRow = (int)rowBegin;
            nCol = (int) col;
            return rs;
        }
    }
}
