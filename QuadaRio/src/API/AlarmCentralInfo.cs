/*
 * Holds an alarm central's ID, its name and whether it requires 2FV.
 */
using System;

namespace QuadaRio.API
{
    [Serializable]
    public class AlarmCentralInfo
    {
        public int ID { get; set; }
        public bool Require2FV { get; set; }
        public string Name { get; set; }
    }
}
