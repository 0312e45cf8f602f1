/*
 * Holds a named MLTThresholds set that ThresholdAxis.SetProfile can apply as a profile.
 */
using QuadaRio.Utils;

namespace QuadaRio.Views.Address.Config
{
    public class Profile
    {
        public string Name { get; set; }
        public MLTThresholds Data { get; set; }
    }
}
