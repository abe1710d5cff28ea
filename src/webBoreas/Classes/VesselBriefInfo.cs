/*
 * Plain data holder for a vessel: an ID, Name, IMO_ID, an isIceBreaker flag, and arrays of States
 * strings and Resources numbers.
 */
using System;

namespace webBoreas
{
    public class VesselBriefInfo
    {
        public UInt32 ID;
        public string Name;
        public UInt32 IMO_ID;
        public bool isIceBreaker;
        public string[] States;
        public UInt32[] Resources;
    }
}
