/*
 * Holds an ID, FDate and an hour Shift, and derives DDate by subtracting Shift from FDate.
 */
using System;

namespace webBoreas
{
    public class FrcInfo
    {
        public int ID;
        public DateTime FDate;
        public int Shift;

        /// <summary>
        /// Newtonsoft skips this computed value when serializing, so FDate 12:00 with Shift 3 gives
        /// 09:00 only in code.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime DDate => FDate.AddHours(-Shift);
    }
}
