using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Molds.Desktop.Controls;

/// <summary>
/// One layer of the brand-intro theatre. Light is built from three primitives: a linear
/// "edge" a DIP or two tall, a soft radial exposure behind it, and soft radial glows.
/// Nothing is blurred at run time.
/// <para>
/// Two layers. The <see cref="IntroStageLayer.Back"/> layer paints the backplate light,
/// the ignition point, the blade and the scan lines behind the mark; the
/// <see cref="IntroStageLayer.Front"/> layer paints sparks, rings, the flare, embers and
/// the loader over it.
/// </para>
/// <para>
/// The stage draws into its own bounds. Place one under the mark for the back layer and one
/// over it for the front layer. Sparks and embers are pure functions of time, so a jump
/// of <see cref="Time"/> needs no catch-up.
/// </para>
/// <para>
/// Hit-testing is off and nothing is focusable; the host drives <see cref="Time"/> each
/// frame and the stage re-renders on every change.
/// </para>
/// </summary>
public sealed class MoldsIntroStage : FrameworkElement
{
    // Sparks and embers are pure functions of time, so the layer owns a fixed deterministic
    // set and no per-frame state survives a Time jump.
    private readonly record struct IntroSpark(
        double Birth,
        double Life,
        Point Origin,
        Vector Velocity,
        double Gravity,
        double Width)
    {
        /// <summary>
        /// Constant-acceleration motion in mark units: after 0.5 s a spark with velocity (10, −20)
        /// and gravity 48 sits at Origin + (5, −10 + 6).
        /// </summary>
        public Point At(double age)
            => new(Origin.X + (Velocity.X * age),
                Origin.Y + (Velocity.Y * age) + (0.5d * Gravity * age * age));
    }

    private readonly record struct IntroEmber(
        double X,
        double Y,
        double Rise,
        double Sway,
        double SwayPeriod,
        double Cycle,
        double Phase,
        double Radius,
        double Alpha,
        int Index)
    {
        // Rises in full cycles and fades over each one so the supply never empties.
        public (Point Centre, double Alpha) At(double time)
        {
            // With a non-negative time plus phase the remainder lies in [0, Cycle), so
            // sin(π·life/Cycle) is zero at both ends and each rise fades in and out without a pop.
            // Example: Cycle 6, Phase 2, time 10 gives life 0, alpha 0.
            double life = (time + Phase) % Cycle;
            // Index offsets the sway phase so embers sharing a period do not swing in step.
            double x = X + (Sway * Math.Sin((2d * Math.PI * time / SwayPeriod) + Index));
            // Starts 12 units below Y and climbs Rise units per second; a Rise of 4 over a 6 s
            // cycle lifts the ember 24 units before it fades.
            double y = Y + 12d - (Rise * life);
            return (new Point(x, y), Math.Sin(Math.PI * life / Cycle) * Alpha);
        }
    }

    // A fixed set built once from a seeded generator.
    private static readonly IntroSpark[] Sparks = CreateSparks();

    // 34 motes cycling every 5–9.5 s, so the supply never empties.
    private static readonly IntroEmber[] Embers = CreateEmbers();

    // A shared pen per (generation, alpha step, width) replaces a per-frame allocation each.
    private static readonly ConcurrentDictionary<int, Pen> SparkPens = new();

    private static readonly Brush EmberBrush = MoldsIntroMark.CreateRadial(
        MoldsIntroMark.HotIce,
        1,
        MoldsIntroMark.Ice,
        0);

    /// <summary>
    /// Thirteen brushes, index 0 to 12, so an alpha rounded to twelfths picks its brush directly
    /// and no brush is built per frame.
    /// </summary>
    private static readonly Brush[] EmberBrushes = Enumerable.Range(0, 13)
        .Select(step => MoldsIntroMark.CreateRadial(
            MoldsIntroMark.HotIce,
            step / 12d,
            MoldsIntroMark.Ice,
            0))
        .ToArray();

    // The switch-on bloom is a small point rather than a dot, so the cross reads as lit.
    private static readonly Brush PointBrush = MoldsIntroMark.CreateRadial(
        MoldsIntroMark.HotWhite,
        1,
        MoldsIntroMark.Ice,
        0);

    private static readonly Color Muted = Color.FromRgb(0x85, 0x92, 0xA0);
    private static readonly Color Track = Color.FromRgb(0x1B, 0x25, 0x30);
    private static readonly Brush TrackBrush = MoldsIntroMark.Fill(Track, 1);

    // Two waves, 0.12 s apart, the second fainter.
    private static readonly (double Birth, double Scale)[] RingWaves = [(0d, 0.40d), (0.12d, 0.18d)];

    // Segoe UI Variable Text, falling back to Segoe UI.
    private static readonly Typeface CaptionFace = new(
        new FontFamily("Segoe UI Variable Text, Segoe UI"),
        FontStyles.Normal,
        FontWeights.Normal,
        FontStretches.Normal);

    // The last FormattedText rendered, kept per thread: captions change rarely but are
    // rendered every frame.
    [ThreadStatic]
    private static FormattedText _captionText;

    [ThreadStatic]
    private static string _captionKey;

    /// <summary>
    /// The flat night backplate, a radial shading of the window's own dark stops. Never
    /// mutated; hosts fill it with a <see cref="RectangleGeometry"/> sized to the window.
    /// </summary>
    public static Brush BackdropBrush { get; } = CreateBackdrop();

    /// <summary>
    /// A tiled grain over the backplate. Tiled rather than stretched, so the 160-DIP
    /// texture repeats instead of blurring across a large window.
    /// </summary>
    public static Brush GrainBrush { get; } = CreateGrainBrush();

    /// <summary>Which half of the theatre this instance paints.</summary>
    public static readonly DependencyProperty LayerProperty = DependencyProperty.Register(
        nameof(Layer),
        typeof(IntroStageLayer),
        typeof(MoldsIntroStage),
        new FrameworkPropertyMetadata(
            IntroStageLayer.Back,
            FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Seconds from the intro's clock zero; the host drives this each frame.</summary>
    public static readonly DependencyProperty TimeProperty = DependencyProperty.Register(
        nameof(Time),
        typeof(double),
        typeof(MoldsIntroStage),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The clock second the handoff began at, or +∞ before any. Once set, it fades the
    /// stage's ambience, the back layer and the loader.
    /// </summary>
    public static readonly DependencyProperty HandoffStartProperty = DependencyProperty.Register(
        nameof(HandoffStart),
        typeof(double),
        typeof(MoldsIntroStage),
        new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Where the mark's seam centre should land, in this layer's coordinates.</summary>
    public static readonly DependencyProperty CentreProperty = DependencyProperty.Register(
        nameof(Centre),
        typeof(Point),
        typeof(MoldsIntroStage),
        new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Mark DIPs per chamfer-geometry unit, so the stage scales with the mark.</summary>
    public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
        nameof(Unit),
        typeof(double),
        typeof(MoldsIntroStage),
        new FrameworkPropertyMetadata(2d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The mandatory mold's build from 0 to 1, drawn as a light trough beneath the mark
    /// with <see cref="LoadCaptionProperty"/> in Muted beneath it; a NaN progress draws no
    /// loader. Fades as the handoff completes.
    /// </summary>
    public static readonly DependencyProperty LoadProgressProperty = DependencyProperty.Register(
        nameof(LoadProgress),
        typeof(double),
        typeof(MoldsIntroStage),
        new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Muted caption beneath the trough; written together with its progress.</summary>
    public static readonly DependencyProperty LoadCaptionProperty = DependencyProperty.Register(
        nameof(LoadCaption),
        typeof(string),
        typeof(MoldsIntroStage),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public MoldsIntroStage()
    {
        IsHitTestVisible = false;
        Focusable = false;
    }

    /// <summary>Which half of the theatre this instance paints.</summary>
    public IntroStageLayer Layer
    {
        get => (IntroStageLayer)GetValue(LayerProperty);
        set => SetValue(LayerProperty, value);
    }

    /// <summary>Seconds from the intro's clock zero; the host drives this each frame.</summary>
    public double Time
    {
        get => (double)GetValue(TimeProperty);
        set => SetValue(TimeProperty, value);
    }

    /// <summary>The clock second the handoff began at, or +∞ before any.</summary>
    public double HandoffStart
    {
        get => (double)GetValue(HandoffStartProperty);
        set => SetValue(HandoffStartProperty, value);
    }

    /// <summary>Where the mark's seam centre should land, in this layer's coordinates.</summary>
    public Point Centre
    {
        get => (Point)GetValue(CentreProperty);
        set => SetValue(CentreProperty, value);
    }

    /// <summary>Mark DIPs per chamfer-geometry unit, so the stage scales with the mark.</summary>
    public double Unit
    {
        get => (double)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    /// <summary>The mandatory mold's build from 0 to 1, or NaN for no loader.</summary>
    public double LoadProgress
    {
        get => (double)GetValue(LoadProgressProperty);
        set => SetValue(LoadProgressProperty, value);
    }

    /// <summary>Muted caption beneath the trough.</summary>
    public string LoadCaption
    {
        get => (string)GetValue(LoadCaptionProperty);
        set => SetValue(LoadCaptionProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (RenderSize.Width <= 0d || RenderSize.Height <= 0d)
        {
            return;
        }

        Draw(
            drawingContext,
            Layer,
            new Rect(RenderSize),
            Time,
            HandoffStart,
            Centre,
            Unit,
            LoadProgress,
            LoadCaption,
            IntroDpi.Of(this));
    }

    /// <summary>
    /// Paints one theatre layer into <paramref name="bounds"/> on <paramref name="time"/>'s
    /// clock. Stateless and time-driven, so a skip to the deadline needs no catch-up pass.
    /// </summary>
    public static void Draw(
        DrawingContext drawingContext,
        IntroStageLayer layer,
        Rect bounds,
        double time,
        double handoffStart,
        Point centre,
        double unit,
        double loadProgress,
        string loadCaption,
        double pixelsPerDip)
    {
        // -1 before any handoff, so every timing curve then reads its pre-handoff state.
        double handoff = double.IsFinite(handoffStart)
            ? Math.Max(0d, time - handoffStart)
            : -1d;
        // Idle effects such as the breath and the loader only start 2.6 s into the clock; before
        // that idle is 0.
        double idle = Math.Max(0d, time - 2.6d);
        // Ambience stays full until a handoff starts, then follows the handoff fade.
        double ambient = handoff < 0 ? 1d : BrandIntroTimeline.HandoffAmbient(handoff);

        // Everything is clipped to the layer's bounds so wide lights and the flare never paint
        // outside the element.
        drawingContext.PushClip(MoldsIntroMark.Frozen(new RectangleGeometry(bounds)));

        if (layer == IntroStageLayer.Back)
        {
            // The back layer fades out as the handoff reveals what lies beneath; before any
            // handoff it is fully opaque.
            double revealed = handoff < 0 ? 0d : BrandIntroTimeline.HandoffReveal(handoff);
            drawingContext.PushOpacity(1 - revealed);
            DrawBack(drawingContext, bounds, time, idle, ambient, centre, unit);
            drawingContext.Pop();
        }
        else
        {
            DrawFront(drawingContext, bounds, time, idle, handoff, ambient, centre, unit, loadProgress, loadCaption, pixelsPerDip);
        }

        // Pops the bounds clip pushed above; every push in this method is balanced before
        // returning.
        drawingContext.Pop();
    }

    /// <summary>
    /// Everything that renders behind the glyphs: the backplate's light, the ignition
    /// point, the blade and the scan lines.
    /// </summary>
    private static void DrawBack(DrawingContext drawingContext, Rect bounds, double t, double idle, double ambient, Point centre, double unit)
    {
        // The wash is the sum of four weighted curves and may exceed 1, so the alpha below is
        // clamped.
        double wash =
            0.110d * BrandIntroTimeline.StageLight(t) +
            0.070d * BrandIntroTimeline.IgnitePoint(t) +
            0.050d * BrandIntroTimeline.Breath(idle) * ambient +
            0.035d * BrandIntroTimeline.Window(t, 0.3, 1.2) * ambient;
        if (wash > 0d)
        {
            RadialGradientBrush glow = MoldsIntroMark.Frozen(new RadialGradientBrush(
                MoldsIntroMark.WithAlpha(MoldsIntroMark.IceDeep, Math.Min(1d, wash)),
                MoldsIntroMark.WithAlpha(MoldsIntroMark.IceDeep, 0d)));
            // The glow is offset right of centre by 35% of the distance from the seam to the
            // mark's right edge, in mark units.
            drawingContext.DrawEllipse(
                glow,
                null,
                centre + new Vector(((MoldsIntroMark.NaturalWidth / 2d) - 24d) * unit * 0.35d, 0d),
                150 * unit,
                88 * unit);
        }

        double point = BrandIntroTimeline.IgnitePoint(t);
        if (point > 0d)
        {
            drawingContext.PushOpacity(point);
            // The switch-on is a small lit point with a short cross of light.
            double dot = 3d + (20d * point);
            drawingContext.DrawEllipse(PointBrush, null, centre, dot, dot);
            DrawLight(
                drawingContext,
                new Point(centre.X - (70d * point), centre.Y),
                new Point(centre.X + (70d * point), centre.Y),
                0.9,
                1.2,
                6);
            LinearGradientBrush core = new() { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
            core.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0), 0));
            core.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.HotWhite, 0.8), 0.5));
            core.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0), 1));
            drawingContext.DrawRectangle(
                MoldsIntroMark.Frozen(core),
                null,
                new Rect(centre.X - 0.6, centre.Y - (26 * point), 1.2, 52 * point));
            drawingContext.DrawEllipse(Brushes.White, null, centre, 1.4, 1.4);
            drawingContext.Pop();
        }

        // The blade reaches out to 46% of the stage width on either side.
        double blade = BrandIntroTimeline.BladeOpacity(t);
        if (blade > 0d)
        {
            // Reach is a fraction of the stage width, not of the mark, so the blade spans the
            // window whatever the mark's scale.
            double reach = BrandIntroTimeline.BladeReach(t) * bounds.Width * 0.46d;
            DrawLight(
                drawingContext,
                new Point(centre.X - reach, centre.Y),
                new Point(centre.X + reach, centre.Y),
                blade,
                1.6,
                26);
        }

        double scan = BrandIntroTimeline.ScanOpacity(t);
        if (scan > 0d)
        {
            double lift = BrandIntroTimeline.ScanOpen(t) * 30d * unit;
            // The same right edge as the loader's, the mark's half width less 24 units, so the
            // scan lines and the trough line up.
            double right = centre.X + (((MoldsIntroMark.NaturalWidth / 2d) - 24d) * unit);
            double width = (MoldsIntroMark.NaturalWidth * unit / 2d) + 220d;
            double left = right - width;
            double flank = right + width;
            DrawLight(drawingContext, new Point(left, centre.Y - lift), new Point(flank, centre.Y - lift), scan * 0.85d, 1.1, 14);
            DrawLight(drawingContext, new Point(left, centre.Y + lift), new Point(flank, centre.Y + lift), scan * 0.85d, 1.1, 14);
        }
    }

    /// <summary>
    /// One hairline: a linear gradient transparent at both ends and brightest in the middle,
    /// with a wider soft radial of the same light behind it.
    /// </summary>
    private static void DrawLight(DrawingContext drawingContext, Point from, Point to, double opacity, double thickness, double glowHeight)
    {
        // Lights narrower than one DIP are skipped; this also covers a reversed pair of points,
        // which would otherwise give a negative rect width.
        if (to.X - from.X < 1d)
        {
            return;
        }

        LinearGradientBrush edge = new() { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        edge.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0), 0));
        edge.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.HotWhite, opacity), 0.5));
        edge.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0), 1));

        RadialGradientBrush exposure = MoldsIntroMark.Frozen(new RadialGradientBrush(
            MoldsIntroMark.WithAlpha(MoldsIntroMark.IceDeep, 0.3d * opacity),
            MoldsIntroMark.WithAlpha(MoldsIntroMark.IceDeep, 0d)));

        double width = to.X - from.X;
        Point middle = new(from.X + (width / 2d), from.Y);
        // The exposure is drawn before the edge so the sharp hairline stays on top of its own
        // glow.
        drawingContext.DrawEllipse(exposure, null, middle, width / 2d, glowHeight);
        drawingContext.DrawRectangle(
            MoldsIntroMark.Frozen(edge),
            null,
            new Rect(from.X, from.Y - (thickness / 2d), width, thickness));
    }

    /// <summary>
    /// Everything that composites over the mark: sparks, two rings, the flare, 34 embers
    /// and the loader.
    /// </summary>
    private static void DrawFront(
        DrawingContext drawingContext,
        Rect bounds,
        double t,
        double idle,
        double handoff,
        double ambient,
        Point centre,
        double unit,
        double loadProgress,
        string loadCaption,
        double pixelsPerDip)
    {
        DrawSparks(drawingContext, t, ambient, centre, unit);
        DrawRings(drawingContext, t, centre, unit);
        DrawFlare(drawingContext, bounds, t, centre);
        DrawEmbers(drawingContext, t, ambient, centre, unit);
        if (!double.IsNaN(loadProgress))
        {
            double settled = BrandIntroTimeline.LoaderOpacity(idle);
            double arrival = handoff < 0 ? 1d : BrandIntroTimeline.HandoffLoaderFade(handoff);
            DrawLoader(
                drawingContext,
                t,
                settled * arrival,
                centre,
                unit,
                BrandIntroTimeline.Clamp01(loadProgress),
                loadCaption ?? string.Empty,
                pixelsPerDip);
        }
    }

    /// <summary>
    /// Maps a mark-local point through the current placement, so positions are authored
    /// once in natural units and land wherever the host has placed the mark.
    /// </summary>
    private static Point ToStage(Point symbol, Point centre, double unit)
        => centre + ((symbol - MoldsIntroMark.SeamCentre) * unit);

    /// <summary>
    /// Each live spark is drawn as a short streak from its position 30 ms ago to now,
    /// fading as it ages.
    /// </summary>
    private static void DrawSparks(DrawingContext drawingContext, double t, double ambient, Point centre, double unit)
    {
        // No spark is born before 0.95 s, so earlier frames skip the loop entirely.
        if (ambient <= 0d || t < 0.95d)
        {
            return;
        }

        foreach (IntroSpark spark in Sparks)
        {
            double age = t - spark.Birth;
            // Sparks outside their life are skipped, which keeps the set stateless across any time
            // jump.
            if (age <= 0d || age >= spark.Life)
            {
                continue;
            }

            double life = age / spark.Life;
            Point head = ToStage(spark.At(age), centre, unit);
            // The tail is clamped to age 0 so a newborn spark never draws from before its birth.
            Point tail = ToStage(spark.At(Math.Max(0d, age - 0.03d)), centre, unit);
            double alpha = Math.Pow(1d - life, 1.4d) * ambient;
            Pen pen = SparkPen(life, alpha, Math.Max(0.8d, spark.Width * unit));
            drawingContext.DrawLine(pen, tail, head);
        }
    }

    /// <summary>
    /// The shared faded pen for a spark generation: HotWhite to HotIce to Ice to IceDeep
    /// across the quarters of its life, alpha in twelfths, width in quarter-DIPs. A handful
    /// of steps per variant, so the frame allocates nothing.
    /// </summary>
    private static Pen SparkPen(double life, double alpha, double width)
    {
        // Capped at 3 so a life of exactly 1 still maps to the last colour rather than a fifth
        // one.
        int generation = (int)Math.Min(3d, life * 4d);
        int step = (int)Math.Round(BrandIntroTimeline.Clamp01(alpha) * 12d);
        // Width is capped at 6 DIPs, so at most 24 quarters fit in the two-digit field of the key.
        int quarters = (int)Math.Round(Math.Min(width, 6d) * 4d);
        // Packs generation, alpha step and quarter-DIP width into one key; step tops out at 12 and
        // quarters at 24, both under 100, so the three fields never collide. Example: generation
        // 2, step 7, width 1.5 gives 20000 + 700 + 6 = 20706.
        int key = (generation * 10000) + (step * 100) + quarters;
        return SparkPens.GetOrAdd(key, packed =>
        {
            // The factory decodes the key it was given rather than the outer locals, so the lambda
            // captures nothing and any thread building the same key builds the same pen.
            Color light = (packed / 10000) switch
            {
                0 => MoldsIntroMark.HotWhite,
                1 => MoldsIntroMark.HotIce,
                2 => MoldsIntroMark.Ice,
                _ => MoldsIntroMark.IceDeep,
            };
            Pen pen = new(
                MoldsIntroMark.Fill(light, (packed / 100 % 100) / 12d),
                (packed % 100) / 4d)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();
            return pen;
        });
    }

    /// <summary>
    /// Two waves, each drawn as one radial gradient band stroked around the centre rather
    /// than a blurred stroke.
    /// </summary>
    private static void DrawRings(DrawingContext drawingContext, double t, Point centre, double unit)
    {
        foreach ((double birth, double scale) in RingWaves)
        {
            double age = t - birth;
            double radius = BrandIntroTimeline.Ring(age);
            double alpha = BrandIntroTimeline.RingOpacity(age) * scale;
            // A ring with no radius or no light yet, or one that has faded, draws nothing.
            if (radius <= 0d || alpha <= 0d)
            {
                continue;
            }

            double outer = (30d + (100d * radius)) * unit;
            double thickness = Math.Max(1.5, (6d - (4d * radius)) * unit);
            // The head fades the ring in over the first fifth of its growth so it does not appear
            // at full strength.
            double head = BrandIntroTimeline.SmoothStep(radius / 0.2d);
            double reach = outer + (thickness * 0.3d);

            RadialGradientBrush band = new()
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = centre,
                GradientOrigin = centre,
                RadiusX = reach,
                RadiusY = reach * 0.94d,
            };
            // Stops are fractions of reach; the inner stop is clamped at 0 because the band can be
            // thicker than the ring radius.
            band.GradientStops.Add(new GradientStop(
                MoldsIntroMark.WithAlpha(MoldsIntroMark.IceDeep, 0d),
                Math.Max(0d, (outer - thickness) / reach)));
            band.GradientStops.Add(new GradientStop(
                MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0.45d * alpha * head),
                (outer - (thickness * 0.25d)) / reach));
            band.GradientStops.Add(new GradientStop(
                MoldsIntroMark.WithAlpha(MoldsIntroMark.HotWhite, alpha * head),
                outer / reach));
            band.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0), 1));
            band.Freeze();

            Pen pen = MoldsIntroMark.Frozen(new Pen(band, thickness * 1.4d));
            // The pen is wider than the band and centred inside the outer radius so the whole
            // gradient falls under the stroke.
            drawingContext.DrawEllipse(null, pen, centre, outer - (thickness * 0.35d), (outer - (thickness * 0.35d)) * 0.94d);
        }
    }

    /// <summary>
    /// The radiance: one sharp linear gradient (Ice edges to HotWhite core) carries the
    /// horizontal extent, a soft radial carries the vertical mass and a small radial
    /// focuses the centre.
    /// </summary>
    private static void DrawFlare(DrawingContext drawingContext, Rect bounds, double t, Point centre)
    {
        double flare = BrandIntroTimeline.Flare(t);
        if (flare <= 0d)
        {
            return;
        }

        // The flare widens from 62% to 94% of the stage width as it peaks.
        double width = bounds.Width * (0.62d + (0.32d * flare));

        LinearGradientBrush core = new() { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        core.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0), 0));
        core.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0.3d * flare), 0.3d));
        core.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.HotWhite, 0.95d * flare), 0.5d));
        core.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0.3d * flare), 0.7d));
        core.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0), 1));

        RadialGradientBrush body = MoldsIntroMark.Frozen(new RadialGradientBrush(
            MoldsIntroMark.WithAlpha(MoldsIntroMark.IceDeep, 0.26d * flare),
            MoldsIntroMark.WithAlpha(MoldsIntroMark.IceDeep, 0d)));
        drawingContext.DrawEllipse(body, null, centre, width * 0.46d, 20d);
        drawingContext.DrawRectangle(
            MoldsIntroMark.Frozen(core),
            null,
            new Rect(centre.X - (width / 2d), centre.Y - 0.9d, width, 1.8d));

        RadialGradientBrush focus = MoldsIntroMark.Frozen(new RadialGradientBrush(
            MoldsIntroMark.WithAlpha(MoldsIntroMark.HotWhite, 0.14d * flare),
            MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 0)));
        drawingContext.DrawEllipse(focus, null, centre, 30, 30);
    }

    /// <summary>
    /// Each ember rises in full 5–9.5 s cycles and fades over each one, so the set never
    /// empties; drawn from a pool of HotIce-to-Ice radial brushes.
    /// </summary>
    private static void DrawEmbers(DrawingContext drawingContext, double t, double ambient, Point centre, double unit)
    {
        double fade = BrandIntroTimeline.Embers(t) * ambient;
        if (fade <= 0d)
        {
            return;
        }

        foreach (IntroEmber ember in Embers)
        {
            (Point point, double alpha) = ember.At(t);
            alpha *= fade;
            // Near-invisible embers are skipped to save draw calls.
            if (alpha <= 0.01d)
            {
                continue;
            }

            double radius = Math.Max(0.7, ember.Radius * unit);
            // The pool is stepped so the alpha is part of the frozen brush; twelve steps
            // keep the crossfade visually continuous.
            Brush brush = EmberBrushes[
                (int)Math.Round(BrandIntroTimeline.Clamp01(alpha) * (EmberBrushes.Length - 1))];
            drawingContext.DrawEllipse(brush, null, ToStage(point, centre, unit), radius * 2.2d, radius * 2.2d);
        }
    }

    /// <summary>
    /// The mandatory mold's build as a trough: a light rail, the built part as a
    /// blue-white bar with a sweeping glint and a glowing dot at its head, the caption
    /// beneath in Muted.
    /// </summary>
    private static void DrawLoader(
        DrawingContext drawingContext,
        double t,
        double opacity,
        Point centre,
        double unit,
        double progress,
        string caption,
        double pixelsPerDip)
    {
        if (opacity <= 0d)
        {
            return;
        }

        double right = centre.X + (((MoldsIntroMark.NaturalWidth / 2d) - 24d) * unit);
        // The trough sits 40 DIPs below mark row 48 and is rounded to whole DIPs so the 2-DIP rail
        // stays crisp.
        double y = centre.Y + ((48d - MoldsIntroMark.SeamCentre.Y) * unit) + 40;
        double x = Math.Round(right - 110d);
        y = Math.Round(y);

        drawingContext.PushOpacity(opacity);
        drawingContext.DrawRectangle(TrackBrush, null, new Rect(x, y, 220, 2));

        // The bar tracks the live progress.
        double built = 220d * progress;
        // Progress under half a DIP draws only the empty rail and no head dot.
        if (built > 0.5d)
        {
            LinearGradientBrush bar = MoldsIntroMark.Frozen(new LinearGradientBrush(
                MoldsIntroMark.WithAlpha(BrandGeometry.IceLowerRight, 1),
                MoldsIntroMark.WithAlpha(MoldsIntroMark.Ice, 1),
                0));
            drawingContext.DrawRectangle(bar, null, new Rect(x, y, built, 2));

            // Travel runs 0 to 1.25 every 1.25/0.65 ≈ 1.9 s; the part above 1 holds the glint past
            // the bar's end as a pause before the next sweep.
            double travel = (t * 0.65d) % 1.25d;
            double sweep = x - 50d + ((built + 50d) * Math.Min(1d, travel));
            LinearGradientBrush glint = new() { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            glint.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.HotWhite, 0), 0));
            glint.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.HotWhite, 0.7), 0.5));
            glint.GradientStops.Add(new GradientStop(MoldsIntroMark.WithAlpha(MoldsIntroMark.HotWhite, 0), 1));
            // The glint is clipped to the built part so it never shows on the empty rail.
            drawingContext.PushClip(MoldsIntroMark.Frozen(new RectangleGeometry(new Rect(x, y, built, 2))));
            drawingContext.DrawRectangle(MoldsIntroMark.Frozen(glint), null, new Rect(sweep, y, 50, 2));
            drawingContext.Pop();

            drawingContext.DrawEllipse(EmberBrush, null, new Point(x + built, y + 1), 5, 5);
        }

        // An empty caption draws no text and builds no FormattedText.
        if (caption.Length > 0)
        {
            // The key includes the DPI because FormattedText bakes pixelsPerDip in; a monitor
            // change with the same caption must still rebuild it.
            string key = caption + '|' + pixelsPerDip.ToString(CultureInfo.InvariantCulture);
            // The cache is per thread because the fields are ThreadStatic; each UI thread holds
            // its own last caption.
            if (_captionText is null || _captionKey != key)
            {
                _captionText = new FormattedText(
                    caption,
                    CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    CaptionFace,
                    12.5,
                    MoldsIntroMark.Fill(Muted, 1),
                    pixelsPerDip);
                _captionKey = key;
            }

            drawingContext.DrawText(
                _captionText,
                new Point(Math.Round(right - (_captionText.Width / 2d)), y + 14));
        }

        // Closes the loader's opacity push; the glint clip was popped already.
        drawingContext.Pop();
    }

    private static Brush CreateBackdrop()
    {
        RadialGradientBrush brush = new()
        {
            Center = new Point(0.5, 0.46),
            GradientOrigin = new Point(0.5, 0.46),
            RadiusX = 0.78,
            RadiusY = 0.92
        };
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x0B, 0x0E, 0x12), 0.45));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0x05, 0x07, 0x0A), 1));
        brush.Freeze();
        return brush;
    }

    private static Brush CreateGrainBrush()
    {
        // A fixed-seed grey speckle, identical on every run.
        Random random = new(0x4D4F4C44);
        byte[] bytes = new byte[160 * 160 * 4];
        for (int offset = 0; offset < bytes.Length; offset += 4)
        {
            byte value = (byte)random.Next(0, 256);
            bytes[offset] = value;
            bytes[offset + 1] = value;
            bytes[offset + 2] = value;
            // Pbgra32 is premultiplied, so equal grey and alpha bytes give a valid white speckle
            // of varying strength.
            bytes[offset + 3] = value;
        }

        BitmapSource source = BitmapSource.Create(
            160,
            160,
            96,
            96,
            PixelFormats.Pbgra32,
            null,
            bytes,
            160 * 4);
        source.Freeze();

        ImageBrush brush = new(source)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 160, 160)
        };
        brush.Freeze();
        return brush;
    }

    private static IntroSpark[] CreateSparks()
    {
        // A fixed seed keeps the spark set identical on every run, which is what lets a frame be
        // computed from time alone.
        Random random = new(0x4D4F4C44);
        List<IntroSpark> sparks = [];
        // The centre-line functions give each pour's surface height at a given x, peaking at x 24.
        AddPourSparks(random, sparks, BrandIntroTimeline.TopPourStart, BrandIntroTimeline.TopPourEnd, BrandIntroTimeline.PourTop, x => 20.5d - (0.5d * Math.Abs(x - 24d)));
        AddPourSparks(random, sparks, BrandIntroTimeline.LowerPourStart, BrandIntroTimeline.LowerPourEnd, BrandIntroTimeline.PourLower, x => 32.5d - (0.42d * Math.Abs(x - 24d)));

        // 56 landing motes thrown outward from the seam centre.
        for (int index = 0; index < 56; index++)
        {
            double azimuth = random.NextDouble() * Math.PI * 2d;
            double speed = 26d + (74d * random.NextDouble());
            sparks.Add(new IntroSpark(
                1.7d + (0.02d * random.NextDouble()),
                0.45d + (0.5d * random.NextDouble()),
                MoldsIntroMark.SeamCentre,
                new Vector(Math.Cos(azimuth) * speed, (Math.Sin(azimuth) * speed * 0.62d) - 10d),
                48,
                0.22d + (0.34d * random.NextDouble())));
        }

        // Laser motes follow the engraving beam across the wordmark.
        for (double birth = 1.88d; birth < 2.42d; birth += (0.7d + (0.6d * random.NextDouble())) / 58d)
        {
            double x = MoldsIntroMark.LaserX(BrandIntroTimeline.Engrave(birth));
            sparks.Add(new IntroSpark(
                birth,
                0.18d + (0.24d * random.NextDouble()),
                new Point(x, MoldsIntroMark.WordmarkTop + (MoldsIntroMark.WordmarkHeightUnits * random.NextDouble())),
                new Vector(-4d - (14d * random.NextDouble()), -6d - (22d * random.NextDouble())),
                60,
                0.14d + (0.18d * random.NextDouble())));
        }

        return [.. sparks];
    }

    private static void AddPourSparks(
        Random random,
        List<IntroSpark> sparks,
        double start,
        double end,
        Func<double, double> pour,
        Func<double, double> centreLine)
    {
        // The step averages 1/64 s with ±30% jitter, and each birth adds one spark per side.
        for (double birth = start + 0.03d; birth < end - 0.02d; birth += (0.7d + (0.6d * random.NextDouble())) / 64d)
        {
            double offset = MoldsIntroMark.FrontOffset(pour(birth));
            foreach (int side in (int[])[-1, 1])
            {
                // The two sides sit mirrored about x 24, and each spark's horizontal velocity
                // leans outward from that side.
                double x = 24d + (side * offset);
                double surface = centreLine(x) + ((random.NextDouble() - 0.5d) * 4d);
                sparks.Add(new IntroSpark(
                    birth,
                    0.3d + (0.38d * random.NextDouble()),
                    new Point(x, surface),
                    new Vector((-side * (6d + (18d * random.NextDouble()))) + ((random.NextDouble() - 0.5d) * 22d), -(16d + (42d * random.NextDouble()))),
                    85,
                    0.2d + (0.32d * random.NextDouble())));
            }
        }
    }

    private static IntroEmber[] CreateEmbers()
    {
        // A separate seed keeps the ember set fixed and independent of the spark set.
        Random random = new(0x0E4B3E52);
        return Enumerable.Range(0, 34)
            .Select(index =>
            {
                // Phase is drawn within each ember's own cycle so the embers start spread across
                // their lives rather than rising together.
                double cycle = 5d + (4.5d * random.NextDouble());
                return new IntroEmber(
                    -40d + (random.NextDouble() * (MoldsIntroMark.NaturalWidth + 80d)),
                    -6d + (random.NextDouble() * 64d),
                    2d + (4d * random.NextDouble()),
                    0.6d + (2d * random.NextDouble()),
                    2.2d + (2.6d * random.NextDouble()),
                    cycle,
                    random.NextDouble() * cycle,
                    0.22d + (0.4d * random.NextDouble()),
                    0.25d + (0.4d * random.NextDouble()),
                    index);
            })
            .ToArray();
    }
}
