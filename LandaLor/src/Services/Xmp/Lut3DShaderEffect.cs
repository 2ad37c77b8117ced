/*
 * Wraps a compiled pixel shader as a WPF effect that colour-grades its input through a
 * lookup-table image, with adjustable strength. The shader is loaded once in the static
 * constructor and shared by every instance. IsSupported combines that load result with the
 * hardware's ps_3_0 support. CreateFromLutStrip returns null whenever the effect cannot be used,
 * leaving callers to render without it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace LandaLor.Services.Xmp;

// ══════════════════════════════════════════════════════════════════════════════
//  3D LUT SHADER — WPF ShaderEffect HLSL (ps_3_0)
// ══════════════════════════════════════════════════════════════════════════════

public sealed class Lut3DShaderEffect : ShaderEffect
{
    /// <summary>
    /// Frozen so that a single instance can be shared by every effect.
    /// </summary>
    private static readonly PixelShader? SharedShader;
    private static readonly bool ShaderAvailable;

    /// <summary>
    /// Sampler register 0 carries the element's own rendering. LutTexture uses register 1 with
    /// bilinear sampling, which interpolates between table entries.
    /// </summary>
    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(Lut3DShaderEffect), 0);

    public static readonly DependencyProperty LutTextureProperty =
        RegisterPixelShaderSamplerProperty("LutTexture", typeof(Lut3DShaderEffect), 1,
            SamplingMode.Bilinear);

    /// <summary>
    /// Changes are pushed to shader constant register c0.
    /// </summary>
    public static readonly DependencyProperty IntensityProperty =
        DependencyProperty.Register(nameof(Intensity), typeof(double), typeof(Lut3DShaderEffect),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(0)));

    static Lut3DShaderEffect()
    {
        try
        {
            // Any exception while building the shader is caught, which leaves the effect
            // unsupported instead of failing the type initialiser.
            var ps = new PixelShader
            {
                UriSource = new Uri("pack://application:,,,/LandaLor;component/Shaders/Lut3D.ps", UriKind.Absolute)
            };
            ps.Freeze();
            SharedShader = ps;
            ShaderAvailable = true;
        }
        catch
        {
            SharedShader = null;
            ShaderAvailable = false;
        }
    }

    public static bool IsSupported =>
        ShaderAvailable && RenderCapability.IsPixelShaderVersionSupported(3, 0);

    public Lut3DShaderEffect()
    {
        // Without a loaded shader the instance has no pixel shader. Otherwise each property's
        // current value is pushed to the shader once it is assigned.
        if (SharedShader != null)
        {
            PixelShader = SharedShader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(LutTextureProperty);
            UpdateShaderValue(IntensityProperty);
        }
    }

    public Brush? Input
    {
        get => (Brush?)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public Brush? LutTexture
    {
        get => (Brush?)GetValue(LutTextureProperty);
        set => SetValue(LutTextureProperty, value);
    }

    /// <summary>
    /// Độ sâu tác động: 0 = gốc · 1 = full preset.
    /// </summary>
    public double Intensity
    {
        get => (double)GetValue(IntensityProperty);
        // Only assignments through this property are clamped; SetValue or a binding on
        // IntensityProperty passes the value through unchanged.
        set => SetValue(IntensityProperty, Math.Clamp(value, 0.0, 1.0));
    }

    public static Lut3DShaderEffect? CreateFromLutStrip(
        System.Windows.Media.Imaging.BitmapSource lutStrip,
        double intensity)
    {
        if (!IsSupported || lutStrip == null)
            return null;

        try
        {
            // Fill stretches the strip across the sampler area without tiling, and freezing lets
            // the brush be shared.
            var brush = new ImageBrush(lutStrip)
            {
                Stretch = Stretch.Fill,
                TileMode = TileMode.None
            };
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.LowQuality);
            brush.Freeze();

            return new Lut3DShaderEffect
            {
                LutTexture = brush,
                Intensity = Math.Clamp(intensity, 0.0, 1.0)
            };
        }
        catch
        {
            return null;
        }
    }
}
