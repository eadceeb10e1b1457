// Stand-in for the Microcharts package: the chart data types only (nothing is drawn).
using System.Collections.Generic;
using SkiaSharp;

namespace Microcharts
{
    public enum Orientation
    {
        Horizontal,
        Vertical
    }

    /// <summary>One value of a chart, with its labels and colours.</summary>
    public class ChartEntry
    {
        public ChartEntry(float value)
        {
            Value = value;
        }

        public float Value { get; }

        public string Label { get; set; }

        public string ValueLabel { get; set; }

        public SKColor Color { get; set; }

        public SKColor ValueLabelColor { get; set; }
    }

    /// <summary>A chart's entries and look.</summary>
    public abstract class Chart
    {
        public IEnumerable<ChartEntry> Entries { get; set; }

        public SKColor BackgroundColor { get; set; }

        public SKColor LabelColor { get; set; }

        public float LabelTextSize { get; set; }
    }

    /// <summary>A chart of vertical bars.</summary>
    public class BarChart : Chart
    {
        public Orientation LabelOrientation { get; set; }

        public Orientation ValueLabelOrientation { get; set; }
    }
}
