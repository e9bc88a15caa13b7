using System;
using System.ComponentModel.Design;

namespace MSChartPlugin
{
    /// <summary>
    /// Edits the chart's Series and ChartAreas from the property grid.
    /// </summary>
    public class MyCollectionEditor : CollectionEditor
    {
        public MyCollectionEditor(Type type)
            : base(type)
        {
        }
    }
}
