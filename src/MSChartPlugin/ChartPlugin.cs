using SMath.Controls;
using SMath.Manager;

namespace MSChartPlugin
{
    /// <summary>
    /// The class the host loads: makes a new chart region on the worksheet.
    /// </summary>
    public class ChartPlugin : IRegionPlugin
    {
        public RegionBase CreateRegion(SessionProfile sessionProfile)
        {
            return new ChartBase(sessionProfile);
        }
    }
}
