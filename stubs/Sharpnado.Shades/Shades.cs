// Stand-in for the Sharpnado.Shades package: a Shadows content view, its shades and the start-up initializer.
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XmlnsDefinition("http://sharpnado.com", "Sharpnado.Shades")]

namespace Sharpnado.Shades
{
    /// <summary>Start-up call of the package; nothing needs setting up here.</summary>
    public static class Initializer
    {
        public static void Initialize(bool loggerEnable, bool debugLogEnable, string tag = null, string[] filter = null)
        {
        }
    }

    /// <summary>One shadow drawn under a view.</summary>
    public class Shade
    {
        public Color Color { get; set; }

        public double Opacity { get; set; }

        public Point Offset { get; set; }
    }

    /// <summary>XAML markup for a single shade: {sh:SingleShade Color=..., Opacity=..., Offset='x,y'}.</summary>
    public class SingleShadeExtension : IMarkupExtension<IEnumerable<Shade>>
    {
        public Color Color { get; set; } = Color.Black;

        public double Opacity { get; set; }

        public Point Offset { get; set; }

        public IEnumerable<Shade> ProvideValue(IServiceProvider serviceProvider) =>
            new[] { new Shade { Color = Color, Opacity = Opacity, Offset = Offset } };

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }

    /// <summary>A content view drawn with shadows under it.</summary>
    public class Shadows : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(
            nameof(CornerRadius), typeof(int), typeof(Shadows), 0);

        public static readonly BindableProperty ShadesProperty = BindableProperty.Create(
            nameof(Shades), typeof(IEnumerable<Shade>), typeof(Shadows), null);

        public int CornerRadius
        {
            get => (int)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public IEnumerable<Shade> Shades
        {
            get => (IEnumerable<Shade>)GetValue(ShadesProperty);
            set => SetValue(ShadesProperty, value);
        }
    }
}
