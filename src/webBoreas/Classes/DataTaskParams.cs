/*
 * Carries one data task's inputs: a type code, the ID_Frc and ID_Vessel identifiers, a date and a
 * GridZoneInfo zone.
 */
using System;

namespace webBoreas
{
    public class DataTaskParams
    {
        public int DataType;

        public int ID_Frc;
        public UInt32 ID_Vessel;
        public DateTime FDate;

        public GridZoneInfo Zone;

        /// <summary>
        /// Copies each argument unchanged into its public field without any checks, so null zones
        /// are accepted.
        /// </summary>
        public DataTaskParams(int type, int id_frc, UInt32 id_vessel,
                              DateTime fdate, GridZoneInfo zone)
        {
            DataType = type;
            ID_Frc = id_frc;
            ID_Vessel = id_vessel;
            FDate = fdate;
            Zone = zone;
        }
    }
}
