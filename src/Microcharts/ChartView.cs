using Xamarin.Forms;

namespace Microcharts
{
    /// <summary>
    /// View that holds a chart. Nothing draws it here: whoever shows the page reads the chart's
    /// entries.
    /// </summary>
    public class ChartView : View
    {
        #region property_chart
        public static readonly BindableProperty ChartProperty = BindableProperty.Create(
            nameof(Chart), typeof(Chart), typeof(ChartView), null);

        public Chart Chart
        {
            get => (Chart)GetValue(ChartProperty);
            set => SetValue(ChartProperty, value);
        }
        #endregion
    }
}
