/*
 * Builds and caches the 16-pixel icons an outliner tree and its toolbar show, covering layer
 * colours, object kinds, layer-state toggles, isolate markers, swatches and toolbar buttons. Each
 * public getter turns its arguments into a string cache key and hands a factory to the shared
 * cache. On a miss, the factory first tries an icon the host application ships, either a
 * layer-state resource or an embedded SVG asset, and draws a vector fallback with Eto graphics
 * only if that load returns null. All entries live in one dictionary for the life of the factory,
 * and RefreshTheme empties it when the host switches between light and dark mode, so later calls
 * rebuild every icon for the new theme.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Rhino;

namespace ObjectManager.Outliner;

/// <summary>
/// Keeps one image per distinct key, so repeated rows and columns share the same Image instance
/// instead of drawing or loading it again.
/// </summary>
internal sealed class OutlinerIconFactory
{
    /// <summary>
    /// Width and height in pixels of every generated bitmap, and the size passed when loading SVG
    /// assets and when scaling images into composites.
    /// </summary>
    private const int IconSize = 16;
    /// <summary>
    /// Theme seen at construction or at the last RefreshTheme; object icon keys include it, and the
    /// curve icon picks its asset from it.
    /// </summary>
    private bool _darkMode;
    /// <summary>
    /// Keys are prefixed by family ("layer:", "object:", "state:", "toolbar:", "swatch:",
    /// "material:", "relationship:") so different getters never collide on the same flag text.
    /// </summary>
    private readonly Dictionary<string, Image> _cache = new();

    /// <summary>
    /// Captures the current theme so the first RefreshTheme call reports a change only if the host
    /// theme differs from this starting value.
    /// </summary>
    public OutlinerIconFactory()
    {
        _darkMode = Rhino.Runtime.HostUtils.RunningInDarkMode;
    }

    /// <summary>
    /// Returns true only when the dark-mode flag changed since the last check; in that case every
    /// cached icon is dropped, so callers that hold images should fetch them again. Returns false
    /// and keeps the cache when the theme is unchanged.
    /// </summary>
    public bool RefreshTheme()
    {
        var darkMode = Rhino.Runtime.HostUtils.RunningInDarkMode;
        if (_darkMode == darkMode)
            return false;

        _darkMode = darkMode;
        // Clearing everything, not just theme-dependent keys, means loaded assets and drawn
        // fallbacks are all rebuilt under the new theme.
        _cache.Clear();
        return true;
    }

    /// <summary>
    /// Keyed by the packed ARGB value, so two System.Drawing colours with equal components share
    /// one entry even if one is a named colour. The fallback is a filled 12x10 rectangle with a
    /// grey border.
    /// </summary>
    public Image GetLayerIcon(System.Drawing.Color layerColor)
    {
        var key = "layer:" + layerColor.ToArgb();
        if (_cache.TryGetValue(key, out var cached))
            return cached;
        // Converts from System.Drawing to Eto by passing the byte components through unchanged,
        // alpha included, so a translucent layer colour gives a translucent fill.
        var image = CreateLayerIcon(Color.FromArgb(
            layerColor.R,
            layerColor.G,
            layerColor.B,
            layerColor.A));
        _cache.Add(key, image);
        return image;
    }

    /// <summary>
    /// Looks up the host SVG for the object kind first and draws a coloured glyph only if no asset
    /// loads; muted dims either result, the asset by alpha scaling and the glyph by lower alpha
    /// colours.
    /// </summary>
    public Image GetObjectIcon(OutlinerIconKind kind, bool muted)
    {
        var key = $"object:{kind}:{muted}:{_darkMode}";
        if (_cache.TryGetValue(key, out var cached))
            return cached;
        // The dark-mode flag is passed in because the curve asset has a separate dark-mode file;
        // other kinds use one file for both themes.
        var image = LoadRhinoObjectIcon(kind, muted, _darkMode) ?? CreateObjectIcon(kind, muted);
        _cache.Add(key, image);
        return image;
    }

    public Image GetGroupIcon() =>
        GetOrCreate("relationship:group", () => LoadRhinoAssetIcon("Rhino.UI.Resources.svg.ObjectManager_Group.svg") ?? CreateGroupIcon());

    public Image GetFavoriteIcon(bool favorite, bool disabled = false) =>
        GetOrCreate($"state:favorite:{favorite}:{disabled}", () => CreateFavoriteIcon(favorite, disabled));

    public Image GetCurrentLayerIcon() =>
        GetOrCreate("state:current", () => LoadOfficialIcon("current") ?? CreateCurrentLayerIcon());

    /// <summary>
    /// Picks the layer-state resource from two flags: not visible always gives "hidden" whatever
    /// inheritedHidden is, visible but hidden by a parent gives "visible_gray", otherwise
    /// "visible". Both flags stay in the key, so (false, true) and (false, false) are separate
    /// cache entries with the same picture.
    /// </summary>
    public Image GetVisibilityIcon(bool visible, bool inheritedHidden = false)
    {
        var resourceName = !visible
            ? "hidden"
            : inheritedHidden
                ? "visible_gray"
                : "visible";

        return GetOrCreate(
            $"state:visible:{visible}:{inheritedHidden}",
            () => LoadOfficialIcon(resourceName) ?? CreateVisibilityIcon(visible));
    }

    /// <summary>
    /// Uses the layer-state resources for the new-detail column, falling back to a plus sign inside
    /// viewport corner brackets, coloured when visible and grey when not.
    /// </summary>
    public Image GetNewDetailVisibilityIcon(bool visible) =>
        GetOrCreate(
            $"state:new-detail-visible:{visible}",
            () => LoadOfficialIcon(visible
                   ? "new_detail_on"
                   : "new_detail_off")
               ?? CreateNewDetailVisibilityIcon(visible));

    /// <summary>
    /// Follows the same three-way choice as GetVisibilityIcon: not visible gives "model_off",
    /// visible but inherited hidden gives "model_visible_persist", otherwise "model_on".
    /// </summary>
    public Image GetModelVisibilityIcon(bool visible, bool inheritedHidden = false)
    {
        var resourceName = !visible
            ? "model_off"
            : inheritedHidden
                ? "model_visible_persist"
                : "model_on";

        return GetOrCreate(
            $"state:model-visible:{visible}:{inheritedHidden}",
            () => LoadOfficialIcon(resourceName) ?? CreateModelVisibilityIcon(visible));
    }

    /// <summary>
    /// The isolate icons have no resource of their own; they are always composed by
    /// CreateIsolateIcon and CreateIsolateLockIcon from a state icon plus corner brackets.
    /// </summary>
    public Image GetIsolateTargetIcon() =>
        GetOrCreate("state:isolate:target", () => CreateIsolateIcon(true));

    public Image GetIsolateSuppressedIcon() =>
        GetOrCreate("state:isolate:suppressed", () => CreateIsolateIcon(false));

    public Image GetIsolateLockTargetIcon() =>
        GetOrCreate("state:isolate-lock:target", () => CreateIsolateLockIcon(true));

    public Image GetIsolateLockSuppressedIcon() =>
        GetOrCreate("state:isolate-lock:suppressed", () => CreateIsolateLockIcon(false));

    /// <summary>
    /// An inherited lock only changes the picture when the item itself is unlocked; if locked is
    /// true the plain locked icon wins and inheritedLocked is ignored. Example: (false, true) gives
    /// the grey persist icon, (true, true) gives the same entry as (true, false).
    /// </summary>
    public Image GetLockIcon(bool locked, bool inheritedLocked = false)
    {
        if (inheritedLocked && !locked)
            return GetOrCreate("state:locked:inherited", CreateInheritedLockIcon);

        return GetOrCreate(
            $"state:locked:{locked}",
            () => LoadOfficialIcon(locked ? "locked" : "unlocked") ?? CreateLockIcon(locked));
    }

    /// <summary>
    /// Draws a circle that is light grey when a material is assigned and white when not; no host
    /// asset is tried.
    /// </summary>
    public Image GetMaterialSwatch(bool assigned) =>
        GetOrCreate($"material:{assigned}", () => CreateMaterialSwatch(assigned));

    /// <summary>
    /// Shares the ARGB keying of GetLayerIcon but under its own prefix, because the swatch is a
    /// square with no anti-aliasing and a different inset.
    /// </summary>
    public Image GetColorSwatch(System.Drawing.Color layerColor) =>
        GetOrCreate($"swatch:{layerColor.ToArgb()}", () => CreateColorSwatch(Color.FromArgb(
            layerColor.R,
            layerColor.G,
            layerColor.B,
            layerColor.A)));

    /// <summary>
    /// The add-layer asset is a composite of two SVGs, built by LoadRhinoAddLayerIcon.
    /// </summary>
    public Image GetAddLayerIcon() =>
        GetOrCreate("toolbar:add-layer", () => LoadRhinoAddLayerIcon() ?? CreateAddLayerIcon());

    public Image GetAddSublayerIcon() =>
        GetOrCreate("toolbar:add-sublayer", () => LoadRhinoAssetIcon("Rhino.UI.Resources.LayerSubLayer.svg") ?? CreateAddSublayerIcon());

    public Image GetDeleteLayerIcon() =>
        GetOrCreate("toolbar:delete-layer", () => LoadRhinoAssetIcon("Rhino.UI.Resources.svg.named_item_delete_hot.svg") ?? CreateDeleteLayerIcon());

    public Image GetColumnChooserIcon() =>
        GetOrCreate("toolbar:columns", () => LoadRhinoAssetIcon("Rhino.UI.Resources.LayoutMenu.svg") ?? CreateColumnChooserIcon());

    /// <summary>
    /// Falls back to the curve object icon, which is itself cached under its own "object:" key, so
    /// this key and that one may end up holding the same Image.
    /// </summary>
    public Image GetHistoryStackIcon() =>
        GetOrCreate("toolbar:history-stack", () => LoadRhinoAssetIcon("Rhino.UI.Resources.svg.History.svg") ?? GetObjectIcon(OutlinerIconKind.Curve, false));

    public Image GetDisplayModeIcon(OutlinerDisplayMode mode) =>
        GetOrCreate($"toolbar:display-mode:{mode}", () => CreateDisplayModeIcon(mode));

    /// <summary>
    /// Both filter buttons use the same host SVG choice, so they look alike whenever the assets
    /// load; includeLayers only matters for the drawn fallback.
    /// </summary>
    public Image GetLayerFilterIcon(bool active, bool alert = false) =>
        GetOrCreate($"toolbar:layer-filter:{active}:{alert}", () => LoadRhinoFilterIcon(active, alert) ?? CreateFilterIcon(true, active, alert));

    public Image GetObjectFilterIcon(bool active, bool alert = false) =>
        GetOrCreate($"toolbar:object-filter:{active}:{alert}", () => LoadRhinoFilterIcon(active, alert) ?? CreateFilterIcon(false, active, alert));

    /// <summary>
    /// Common cache path: on a hit the factory is never called; on a miss it runs once and its
    /// result is stored. Add runs only after TryGetValue missed, so a key is never inserted twice
    /// by this method.
    /// </summary>
    private Image GetOrCreate(string key, System.Func<Image> factory)
    {
        if (_cache.TryGetValue(key, out var cached))
            return cached;
        var image = factory();
        _cache.Add(key, image);
        return image;
    }

    /// <summary>
    /// Returns null for any short name not listed in GetOfficialResourceBaseName, which sends the
    /// caller to its drawn fallback.
    /// </summary>
    private static Image? LoadOfficialIcon(string name)
    {
        var resourceName = GetOfficialResourceBaseName(name);
        return resourceName == null
            ? null
            : RhinoStandardIconProvider.LoadLayerStateIcon(resourceName);
    }

    /// <summary>
    /// Loads an embedded SVG by its full resource name at IconSize; a null result is what triggers
    /// each caller's fallback drawing.
    /// </summary>
    private static Image? LoadRhinoAssetIcon(string resourceName) =>
        RhinoStandardIconProvider.LoadAssetIcon(resourceName, IconSize);

    /// <summary>
    /// Alert takes priority over active: alert gives the red asset, otherwise active gives green
    /// and inactive gives blue.
    /// </summary>
    private static Image? LoadRhinoFilterIcon(bool active, bool alert) =>
        LoadRhinoAssetIcon(alert
            ? "Rhino.UI.Resources.FilterMenuRed.svg"
            : active
                ? "Rhino.UI.Resources.FilterMenuGreen.svg"
                : "Rhino.UI.Resources.FilterMenuBlue.svg");

    /// <summary>
    /// Returns null only when the tab background is missing; if only the plus overlay is missing,
    /// the background alone is returned rather than falling back to the drawn icon.
    /// </summary>
    private static Image? LoadRhinoAddLayerIcon()
    {
        var background = LoadRhinoAssetIcon("Rhino.UI.Resources.tabs.TabLayers.svg");
        if (background == null)
            return null;

        var overlay = LoadRhinoAssetIcon("Rhino.UI.Resources.svg.Plus_overlay_for_panels.svg");
        return overlay == null ? background : CreateCompositeImage(background, overlay);
    }

    /// <summary>
    /// Resolves the asset for the kind and, when muted, replaces it with a faded copy; an unmuted
    /// or missing image is passed through as is.
    /// </summary>
    private static Image? LoadRhinoObjectIcon(OutlinerIconKind kind, bool muted, bool darkMode)
    {
        var resourceName = GetRhinoObjectResourceName(kind, darkMode);
        if (resourceName == null)
            return null;
        var image = LoadRhinoAssetIcon(resourceName);
        return image == null || !muted ? image : CreateMutedImage(image);
    }

    /// <summary>
    /// Every kind not listed, including any value added to OutlinerIconKind later, maps to the
    /// generic object asset rather than to null.
    /// </summary>
    private static string? GetRhinoObjectResourceName(OutlinerIconKind kind, bool darkMode) =>
        kind switch
        {
            OutlinerIconKind.Point => "Rhino.UI.Resources.svg.ObjectManager_Point.svg",
            OutlinerIconKind.PointCloud => "Rhino.UI.Resources.svg.ObjectManager_Point_set.svg",
            OutlinerIconKind.Curve => darkMode
                ? "Rhino.UI.Resources.svg.Curve_small_auto-darkmode.svg"
                : "Rhino.UI.Resources.svg.Curve_small.svg",
            OutlinerIconKind.Surface => "Rhino.UI.Resources.svg.ObjectManager_Surface.svg",
            OutlinerIconKind.Polysurface => "Rhino.UI.Resources.svg.ObjectManager_Polysurface.svg",
            OutlinerIconKind.Extrusion => "Rhino.UI.Resources.svg.ObjectManager_Extrusion.svg",
            OutlinerIconKind.Mesh => "Rhino.UI.Resources.svg.ObjectManager_Mesh.svg",
            OutlinerIconKind.SubD => "Rhino.UI.Resources.svg.ObjectManager_SubD.svg",
            OutlinerIconKind.Block => "Rhino.UI.Resources.svg.ObjectManager_BlockInstance.svg",
            OutlinerIconKind.Annotation => "Rhino.UI.Resources.svg.ObjectManager_Text.svg",
            OutlinerIconKind.Light => "Rhino.UI.Resources.svg.ObjectManager_Light.svg",
            OutlinerIconKind.Hatch => "Rhino.UI.Resources.svg.ObjectManager_Hatch.svg",
            _ => "Rhino.UI.Resources.svg.ObjectManager_Object.svg",
        };

    /// <summary>
    /// Returns a new bitmap and leaves the source image unchanged. The source is first scaled onto
    /// a transparent 16x16 bitmap so every asset ends up the same size.
    /// </summary>
    private static Image CreateMutedImage(Image source)
    {
        var bitmap = NewBitmap();
        // The block scope ends the Graphics before the pixel loop below reads and writes the
        // bitmap directly.
        using (var graphics = new Graphics(bitmap))
        {
            graphics.Clear(Colors.Transparent);
            graphics.DrawImage(source, new RectangleF(0, 0, IconSize, IconSize));
        }

        // Eto colour channels are floats from 0 to 1, so each is scaled back to 0–255 for
        // FromArgb. Colour is kept and only alpha is scaled by 0.42; for example a fully opaque
        // pixel with alpha 1.0 becomes round(255 × 0.42) = round(107.1) = 107, and a transparent
        // pixel stays 0.
        for (var y = 0; y < IconSize; y++)
        {
            for (var x = 0; x < IconSize; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                bitmap.SetPixel(x, y, Color.FromArgb(
                    (int)System.Math.Round(pixel.R * 255),
                    (int)System.Math.Round(pixel.G * 255),
                    (int)System.Math.Round(pixel.B * 255),
                    (int)System.Math.Round(pixel.A * 255 * 0.42f)));
            }
        }

        return bitmap;
    }

    /// <summary>
    /// Same name mapping as LoadOfficialIcon, but asks for a Bitmap at scale 1 so the result can be
    /// drawn into a composite and then disposed.
    /// </summary>
    private static Bitmap? LoadOfficialBitmap(string name)
    {
        var resourceName = GetOfficialResourceBaseName(name);
        return resourceName == null
            ? null
            : RhinoStandardIconProvider.LoadLayerStateBitmap(resourceName, 1);
    }

    /// <summary>
    /// Maps the short state names used by the getters to resource base names; the mapping is not
    /// one-to-one by suffix, for example "visible_gray" maps to "layer_visible_persist" and
    /// "locked_gray" to "layer_unlocked_persist".
    /// </summary>
    private static string? GetOfficialResourceBaseName(string name) => name switch
    {
        "current" => "layer_current",
        "visible" => "layer_visible",
        "hidden" => "layer_hidden",
        "visible_gray" => "layer_visible_persist",
        "locked" => "layer_locked",
        "unlocked" => "layer_unlocked",
        "locked_gray" => "layer_unlocked_persist",
        "new_detail_on" => "layer_new_detail_on",
        "new_detail_off" => "layer_new_detail_off",
        "model_on" => "layer_model_on",
        "model_off" => "layer_model_off",
        "model_visible_persist" => "layer_model_visible_persist",
        _ => null,
    };

    /// <summary>
    /// Falls back to the locked drawing when the grey resource is missing, so the inherited state
    /// then looks like a direct lock.
    /// </summary>
    private static Image CreateInheritedLockIcon()
    {
        return LoadOfficialIcon("locked_gray") ?? CreateLockIcon(true);
    }

    /// <summary>
    /// The rectangle is inset by 2 pixels horizontally and 3 vertically, leaving a transparent
    /// margin around a 12x10 colour block.
    /// </summary>
    private static Image CreateLayerIcon(Color color)
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.35f, 1f), 1);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.FillRectangle(color, 2, 3, 12, 10);
        graphics.DrawRectangle(pen, 2, 3, 12, 10);
        return bitmap;
    }

    /// <summary>
    /// Line and fill are the same category hue at different alpha: 230 and 70 normally, 120 and 30
    /// when muted, so a muted glyph keeps its hue but fades.
    /// </summary>
    private static Image CreateObjectIcon(OutlinerIconKind kind, bool muted)
    {
        var color = GetCategoryColor(kind, muted ? 120 : 230);
        var fill = GetCategoryColor(kind, muted ? 30 : 70);
        var bitmap = NewBitmap();

        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(color, 1.4f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);

        // Each case draws within the 16x16 canvas; the default case draws a ring with a small
        // centre dot for kinds that have no glyph of their own.
        switch (kind)
        {
            case OutlinerIconKind.Point:
                graphics.FillEllipse(color, 5, 5, 6, 6);
                break;
            case OutlinerIconKind.PointCloud:
                DrawPointCloud(graphics, color);
                break;
            case OutlinerIconKind.Curve:
                graphics.DrawLines(pen,
                    new PointF(2, 11),
                    new PointF(5, 5),
                    new PointF(9, 4),
                    new PointF(14, 10));
                break;
            case OutlinerIconKind.Surface:
                DrawSurface(graphics, pen, fill);
                break;
            case OutlinerIconKind.Polysurface:
                DrawPolysurface(graphics, pen, fill);
                break;
            case OutlinerIconKind.Extrusion:
                DrawExtrusion(graphics, pen, fill);
                break;
            case OutlinerIconKind.Mesh:
                DrawMesh(graphics, pen, fill);
                break;
            case OutlinerIconKind.SubD:
                graphics.FillEllipse(fill, 2, 3, 12, 10);
                graphics.DrawEllipse(pen, 2, 3, 12, 10);
                graphics.DrawLine(pen, 4, 11, 12, 5);
                break;
            case OutlinerIconKind.Block:
                graphics.DrawRectangle(pen, 2, 5, 8, 8);
                graphics.DrawRectangle(pen, 6, 2, 8, 8);
                break;
            case OutlinerIconKind.Annotation:
                graphics.DrawLine(pen, 3, 4, 13, 4);
                graphics.DrawLine(pen, 3, 8, 11, 8);
                graphics.DrawLine(pen, 3, 12, 9, 12);
                break;
            case OutlinerIconKind.Light:
                graphics.DrawEllipse(pen, 5, 5, 6, 6);
                graphics.FillEllipse(fill, 6, 6, 4, 4);
                graphics.DrawLine(pen, 8, 1, 8, 3);
                graphics.DrawLine(pen, 8, 13, 8, 15);
                graphics.DrawLine(pen, 1, 8, 3, 8);
                graphics.DrawLine(pen, 13, 8, 15, 8);
                break;
            case OutlinerIconKind.Hatch:
                graphics.DrawRectangle(pen, 2, 2, 12, 12);
                graphics.DrawLine(pen, 2, 7, 7, 2);
                graphics.DrawLine(pen, 2, 13, 13, 2);
                graphics.DrawLine(pen, 8, 14, 14, 8);
                break;
            default:
                graphics.DrawEllipse(pen, 3, 3, 10, 10);
                graphics.FillEllipse(color, 7, 7, 2, 2);
                break;
        }

        return bitmap;
    }

    /// <summary>
    /// Draws three connected nodes in a triangle; the connecting lines are drawn before the nodes
    /// so each node's filled circle sits over the line ends.
    /// </summary>
    private static Image CreateGroupIcon()
    {
        var bitmap = NewBitmap();
        var line = Color.FromGrayscale(0.55f, 0.95f);
        var fill = Color.FromGrayscale(0.55f, 0.22f);

        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(line, 1.2f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawLine(pen, 4.5f, 5.5f, 11.5f, 5.5f);
        graphics.DrawLine(pen, 4.5f, 5.5f, 8, 11.5f);
        graphics.DrawLine(pen, 11.5f, 5.5f, 8, 11.5f);
        DrawGroupNode(graphics, pen, fill, 4.5f, 5.5f);
        DrawGroupNode(graphics, pen, fill, 11.5f, 5.5f);
        DrawGroupNode(graphics, pen, fill, 8, 11.5f);
        return bitmap;
    }

    /// <summary>
    /// Colour depends on both flags: disabled is always grey, with a denser fill when favourite;
    /// enabled favourite is amber; enabled non-favourite is a grey outline with an almost clear
    /// fill.
    /// </summary>
    private static Image CreateFavoriteIcon(bool favorite, bool disabled)
    {
        var bitmap = NewBitmap();
        var line = disabled
            ? Color.FromGrayscale(0.55f, 0.7f)
            : favorite
                ? Color.FromArgb(181, 112, 0, 255)
                : Color.FromGrayscale(0.48f, 0.9f);
        var fill = disabled
            ? Color.FromGrayscale(0.6f, favorite ? 0.35f : 0.08f)
            : favorite
                ? Color.FromArgb(255, 184, 32, 255)
                : Color.FromGrayscale(0.6f, 0.08f);
        // Builds a five-pointed star from ten points around centre (8, 8), starting straight up at
        // -π/2 and stepping π/5 (36°). Even indices use the outer radius 6 and odd ones the inner
        // radius 2.7; for example point 0 is (8, 2) and point 1 at -54° is about (9.59, 5.82).
        var points = new PointF[10];
        for (var i = 0; i < points.Length; i++)
        {
            var angle = -System.Math.PI / 2 + i * System.Math.PI / 5;
            var radius = i % 2 == 0 ? 6f : 2.7f;
            points[i] = new PointF(8 + (float)System.Math.Cos(angle) * radius, 8 + (float)System.Math.Sin(angle) * radius);
        }

        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(line, 1.1f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.FillPolygon(fill, points);
        graphics.DrawPolygon(pen, points);
        return bitmap;
    }

    /// <summary>
    /// Fills before outlining so the pen edge stays visible over the fill; the 4.4-pixel circle is
    /// centred on the given point.
    /// </summary>
    private static void DrawGroupNode(
        Graphics graphics,
        Pen pen,
        Color fill,
        float centerX,
        float centerY)
    {
        graphics.FillEllipse(fill, centerX - 2.2f, centerY - 2.2f, 4.4f, 4.4f);
        graphics.DrawEllipse(pen, centerX - 2.2f, centerY - 2.2f, 4.4f, 4.4f);
    }

    /// <summary>
    /// Every generated icon starts from this 32-bit RGBA bitmap, so transparency is kept after the
    /// Clear calls.
    /// </summary>
    private static Bitmap NewBitmap() =>
        new(IconSize, IconSize, PixelFormat.Format32bppRgba);

    private static Image CreateCurrentLayerIcon()
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.16f, 1f), 1.8f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawLines(pen,
            new PointF(3, 8),
            new PointF(6.5f, 11.5f),
            new PointF(13, 4));
        return bitmap;
    }

    /// <summary>
    /// The fallback bulb is drawn in amber with a filled centre when visible, and in grey with a
    /// diagonal slash when hidden.
    /// </summary>
    private static Image CreateVisibilityIcon(bool visible)
    {
        var bitmap = NewBitmap();
        var line = visible
            ? Color.FromArgb(238, 190, 28, 255)
            : Color.FromGrayscale(0.55f, 1f);
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(line, 1.2f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawEllipse(pen, 4, 2, 8, 9);
        graphics.DrawLine(pen, 6, 12, 10, 12);
        graphics.DrawLine(pen, 6.5f, 14, 9.5f, 14);
        if (visible)
            graphics.FillEllipse(Color.FromArgb(255, 214, 48, 255), 6, 4, 4, 5);
        else
            graphics.DrawLine(pen, 2, 14, 14, 2);
        return bitmap;
    }

    private static Image CreateNewDetailVisibilityIcon(bool visible)
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(visible
            ? Color.FromArgb(238, 190, 28, 255)
            : Color.FromGrayscale(0.55f, 1f), 1.2f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawLine(pen, 5, 8, 11, 8);
        graphics.DrawLine(pen, 8, 5, 8, 11);
        graphics.DrawLine(pen, 3.5f, 3.5f, 5.5f, 5.5f);
        graphics.DrawLine(pen, 10.5f, 10.5f, 12.5f, 12.5f);
        DrawViewportFrame(graphics, pen);
        return bitmap;
    }

    /// <summary>
    /// Same colour rule as the new-detail icon: amber pen when visible, grey when not, around a
    /// bulb outline inside viewport corner brackets.
    /// </summary>
    private static Image CreateModelVisibilityIcon(bool visible)
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(visible
            ? Color.FromArgb(238, 190, 28, 255)
            : Color.FromGrayscale(0.55f, 1f), 1.1f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawEllipse(pen, 5, 3, 6, 7);
        graphics.DrawLine(pen, 6.5f, 11, 9.5f, 11);
        graphics.DrawLine(pen, 7, 13, 9, 13);
        DrawViewportFrame(graphics, pen);
        return bitmap;
    }

    /// <summary>
    /// Draws eight short segments forming an L-shaped bracket at each corner, on half-pixel
    /// coordinates so the 1-pixel lines land on pixel centres.
    /// </summary>
    private static void DrawViewportFrame(Graphics graphics, Pen pen)
    {
        graphics.DrawLine(pen, 1.5f, 4.5f, 1.5f, 1.5f);
        graphics.DrawLine(pen, 1.5f, 1.5f, 4.5f, 1.5f);
        graphics.DrawLine(pen, 11.5f, 1.5f, 14.5f, 1.5f);
        graphics.DrawLine(pen, 14.5f, 1.5f, 14.5f, 4.5f);
        graphics.DrawLine(pen, 1.5f, 11.5f, 1.5f, 14.5f);
        graphics.DrawLine(pen, 1.5f, 14.5f, 4.5f, 14.5f);
        graphics.DrawLine(pen, 11.5f, 14.5f, 14.5f, 14.5f);
        graphics.DrawLine(pen, 14.5f, 11.5f, 14.5f, 14.5f);
    }

    /// <summary>
    /// Both images are scaled to the full icon size and drawn in order, so the overlay sits on top
    /// of the background.
    /// </summary>
    private static Image CreateCompositeImage(Image background, Image overlay)
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        graphics.Clear(Colors.Transparent);
        graphics.DrawImage(background, new RectangleF(0, 0, IconSize, IconSize));
        graphics.DrawImage(overlay, new RectangleF(0, 0, IconSize, IconSize));
        return bitmap;
    }

    /// <summary>
    /// The target picture starts from the "visible" state bitmap and the suppressed one from
    /// "visible_gray", falling back to the drawn visible or hidden bulb. Corner brackets are then
    /// added in orange for the target and grey for the suppressed item.
    /// </summary>
    private static Image CreateIsolateIcon(bool target)
    {
        var visibility = LoadOfficialBitmap(target ? "visible" : "visible_gray")
                         ?? CreateVisibilityIcon(target) as Bitmap;
        var bitmap = NewBitmap();
        // The base bitmap is disposed when the method returns because its pixels have already been
        // copied into the new bitmap.
        using var disposableIcon = visibility;
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(target
            ? Color.FromArgb(235, 126, 24, 255)
            : Color.FromGrayscale(0.48f, 1f), 1.2f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        if (disposableIcon != null)
            graphics.DrawImage(disposableIcon, new RectangleF(0, 0, IconSize, IconSize));
        // These eight segments match DrawViewportFrame's coordinates but are drawn with this
        // method's own pen.
        graphics.DrawLine(pen, 1.5f, 4.5f, 1.5f, 1.5f);
        graphics.DrawLine(pen, 1.5f, 1.5f, 4.5f, 1.5f);
        graphics.DrawLine(pen, 11.5f, 1.5f, 14.5f, 1.5f);
        graphics.DrawLine(pen, 14.5f, 1.5f, 14.5f, 4.5f);
        graphics.DrawLine(pen, 1.5f, 11.5f, 1.5f, 14.5f);
        graphics.DrawLine(pen, 1.5f, 14.5f, 4.5f, 14.5f);
        graphics.DrawLine(pen, 11.5f, 14.5f, 14.5f, 14.5f);
        graphics.DrawLine(pen, 14.5f, 11.5f, 14.5f, 14.5f);
        return bitmap;
    }

    /// <summary>
    /// A closed shackle is the upper half of an ellipse centred over the body; the unlocked version
    /// shifts the arc left and adds a short vertical line so the shackle looks open.
    /// </summary>
    private static Image CreateLockIcon(bool locked)
    {
        var bitmap = NewBitmap();
        var line = locked
            ? Color.FromArgb(225, 169, 19, 255)
            : Color.FromGrayscale(0.48f, 1f);
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(line, 1.3f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawRectangle(pen, 4, 7, 9, 7);
        if (locked)
            graphics.DrawArc(pen, 5.5f, 2, 6, 8, 180, 180);
        else
        {
            graphics.DrawArc(pen, 1.5f, 2, 7, 8, 180, 180);
            graphics.DrawLine(pen, 1.5f, 6, 1.5f, 8);
        }
        return bitmap;
    }

    /// <summary>
    /// Inverts the lock state for the base: a target uses the "unlocked" state, with the drawn
    /// unlocked padlock as fallback, while a suppressed item uses "locked_gray", with the drawn
    /// locked padlock as fallback. Brackets and disposal follow the same pattern as
    /// CreateIsolateIcon.
    /// </summary>
    private static Image CreateIsolateLockIcon(bool target)
    {
        var lockIcon = LoadOfficialBitmap(target ? "unlocked" : "locked_gray")
                       ?? CreateLockIcon(!target) as Bitmap;
        var bitmap = NewBitmap();
        using var disposableIcon = lockIcon;
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(target
            ? Color.FromArgb(235, 126, 24, 255)
            : Color.FromGrayscale(0.48f, 1f), 1.2f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        if (disposableIcon != null)
            graphics.DrawImage(disposableIcon, new RectangleF(0, 0, IconSize, IconSize));
        graphics.DrawLine(pen, 1.5f, 4.5f, 1.5f, 1.5f);
        graphics.DrawLine(pen, 1.5f, 1.5f, 4.5f, 1.5f);
        graphics.DrawLine(pen, 11.5f, 1.5f, 14.5f, 1.5f);
        graphics.DrawLine(pen, 14.5f, 1.5f, 14.5f, 4.5f);
        graphics.DrawLine(pen, 1.5f, 11.5f, 1.5f, 14.5f);
        graphics.DrawLine(pen, 1.5f, 14.5f, 4.5f, 14.5f);
        graphics.DrawLine(pen, 11.5f, 14.5f, 14.5f, 14.5f);
        graphics.DrawLine(pen, 14.5f, 11.5f, 14.5f, 14.5f);
        return bitmap;
    }

    /// <summary>
    /// No anti-aliasing is set, so the square's edges stay pixel-sharp.
    /// </summary>
    private static Image CreateColorSwatch(Color color)
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.35f, 1f), 1);
        graphics.Clear(Colors.Transparent);
        graphics.FillRectangle(color, 2, 2, 12, 12);
        graphics.DrawRectangle(pen, 2, 2, 12, 12);
        return bitmap;
    }

    private static Image CreateMaterialSwatch(bool assigned)
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.45f, 1f), 1);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.FillEllipse(
            assigned ? Color.FromGrayscale(0.72f, 1f) : Colors.White,
            2, 2, 12, 12);
        graphics.DrawEllipse(pen, 2, 2, 12, 12);
        return bitmap;
    }

    private static Image CreateAddLayerIcon()
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.25f, 1f), 1.4f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawRectangle(pen, 2, 7, 8, 6);
        graphics.DrawLine(pen, 12, 2, 12, 8);
        graphics.DrawLine(pen, 9, 5, 15, 5);
        return bitmap;
    }

    private static Image CreateAddSublayerIcon()
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.25f, 1f), 1.3f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawLine(pen, 2, 3, 2, 12);
        graphics.DrawLine(pen, 2, 7, 6, 7);
        graphics.DrawRectangle(pen, 6, 9, 7, 5);
        graphics.DrawLine(pen, 11, 1, 11, 7);
        graphics.DrawLine(pen, 8, 4, 14, 4);
        return bitmap;
    }

    private static Image CreateDeleteLayerIcon()
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.3f, 1f), 1.3f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawLine(pen, 4, 5, 12, 5);
        graphics.DrawLine(pen, 6, 3, 10, 3);
        graphics.DrawRectangle(pen, 5, 6, 6, 8);
        graphics.DrawLine(pen, 7, 8, 7, 12);
        graphics.DrawLine(pen, 9, 8, 9, 12);
        return bitmap;
    }

    /// <summary>
    /// Draws a 3x3 grid of 3-pixel squares on a 4-pixel pitch, so columns and rows start at 2, 6
    /// and 10.
    /// </summary>
    private static Image CreateColumnChooserIcon()
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.3f, 1f), 1);
        graphics.Clear(Colors.Transparent);
        for (var y = 0; y < 3; y++)
        {
            for (var x = 0; x < 3; x++)
                graphics.DrawRectangle(pen, 2 + x * 4, 2 + y * 4, 3, 3);
        }
        return bitmap;
    }

    /// <summary>
    /// Adds rows cumulatively: LayersOnly stops after the square-and-line row, Structure also adds
    /// the circle row, and any other mode adds a third plain line.
    /// </summary>
    private static Image CreateDisplayModeIcon(OutlinerDisplayMode mode)
    {
        var bitmap = NewBitmap();
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(Color.FromGrayscale(0.3f, 1f), 1.2f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        graphics.DrawRectangle(pen, 1.5f, 2f, 3f, 3f);
        graphics.DrawLine(pen, 6, 3.5f, 14, 3.5f);
        if (mode == OutlinerDisplayMode.LayersOnly)
            return bitmap;
        graphics.DrawEllipse(pen, 4.5f, 7, 3, 3);
        graphics.DrawLine(pen, 9, 8.5f, 14, 8.5f);
        if (mode == OutlinerDisplayMode.Structure)
            return bitmap;
        graphics.DrawLine(pen, 8, 13, 14, 13);
        return bitmap;
    }

    /// <summary>
    /// includeLayers draws three short lines on the left and moves the funnel's left corner 3
    /// pixels right to make room for them. The outline is drawn as a closed sequence of line
    /// segments because the last point repeats the first.
    /// </summary>
    private static Image CreateFilterIcon(bool includeLayers, bool active, bool alert)
    {
        var bitmap = NewBitmap();
        var color = active
            ? Color.FromArgb(235, 126, 24, 255)
            : Color.FromGrayscale(0.35f, 1f);
        using var graphics = new Graphics(bitmap);
        using var pen = new Pen(color, 1.4f);
        graphics.AntiAlias = true;
        graphics.Clear(Colors.Transparent);
        var funnelShift = includeLayers ? 3f : 0f;
        if (includeLayers)
        {
            graphics.DrawLine(pen, 1, 3, 5, 3);
            graphics.DrawLine(pen, 1, 7, 5, 7);
            graphics.DrawLine(pen, 1, 11, 5, 11);
        }
        graphics.DrawLines(pen,
            new PointF(2 + funnelShift, 2),
            new PointF(14, 2),
            new PointF(10, 7),
            new PointF(10, 13),
            new PointF(7, 15),
            new PointF(7, 7),
            new PointF(2 + funnelShift, 2));
        if (alert)
            graphics.FillEllipse(Color.FromArgb(235, 126, 24, 255), 11, 11, 5, 5);
        return bitmap;
    }

    /// <summary>
    /// RGB is fixed per kind and only alpha varies with the caller's request; kinds not listed get
    /// a neutral grey.
    /// </summary>
    private static Color GetCategoryColor(OutlinerIconKind kind, int alpha) => kind switch
    {
        OutlinerIconKind.Point => Color.FromArgb(222, 172, 46, alpha),
        OutlinerIconKind.PointCloud => Color.FromArgb(32, 157, 146, alpha),
        OutlinerIconKind.Curve => Color.FromArgb(45, 132, 197, alpha),
        OutlinerIconKind.Surface => Color.FromArgb(53, 154, 91, alpha),
        OutlinerIconKind.Polysurface => Color.FromArgb(224, 126, 44, alpha),
        OutlinerIconKind.Extrusion => Color.FromArgb(213, 84, 73, alpha),
        OutlinerIconKind.Mesh => Color.FromArgb(103, 116, 130, alpha),
        OutlinerIconKind.SubD => Color.FromArgb(173, 79, 146, alpha),
        OutlinerIconKind.Block => Color.FromArgb(64, 103, 187, alpha),
        OutlinerIconKind.Annotation => Color.FromArgb(185, 74, 74, alpha),
        OutlinerIconKind.Light => Color.FromArgb(218, 167, 34, alpha),
        OutlinerIconKind.Hatch => Color.FromArgb(105, 117, 91, alpha),
        _ => Color.FromArgb(112, 112, 112, alpha),
    };

    private static void DrawPointCloud(Graphics graphics, Color color)
    {
        graphics.FillEllipse(color, 2, 3, 3, 3);
        graphics.FillEllipse(color, 9, 2, 3, 3);
        graphics.FillEllipse(color, 6, 7, 3, 3);
        graphics.FillEllipse(color, 11, 11, 3, 3);
        graphics.FillEllipse(color, 2, 11, 3, 3);
    }

    private static void DrawSurface(Graphics graphics, Pen pen, Color fill)
    {
        var points = new[] { new PointF(2, 5), new PointF(12, 2), new PointF(14, 11), new PointF(4, 14) };
        graphics.FillPolygon(fill, points);
        graphics.DrawPolygon(pen, points);
    }

    /// <summary>
    /// The right face is drawn first so the left face, drawn second, overlaps the shared edge at x
    /// = 9 and reads as the front face.
    /// </summary>
    private static void DrawPolysurface(Graphics graphics, Pen pen, Color fill)
    {
        var left = new[] { new PointF(2, 6), new PointF(9, 4), new PointF(9, 12), new PointF(2, 14) };
        var right = new[] { new PointF(7, 3), new PointF(14, 1), new PointF(14, 9), new PointF(9, 12), new PointF(9, 4) };
        graphics.FillPolygon(fill, right);
        graphics.DrawPolygon(pen, right);
        graphics.FillPolygon(fill, left);
        graphics.DrawPolygon(pen, left);
    }

    /// <summary>
    /// The front square is filled and the back square is only outlined; the three diagonals join
    /// matching corners to suggest depth.
    /// </summary>
    private static void DrawExtrusion(Graphics graphics, Pen pen, Color fill)
    {
        graphics.FillRectangle(fill, 2, 6, 8, 8);
        graphics.DrawRectangle(pen, 2, 6, 8, 8);
        graphics.DrawRectangle(pen, 6, 2, 8, 8);
        graphics.DrawLine(pen, 2, 6, 6, 2);
        graphics.DrawLine(pen, 10, 6, 14, 2);
        graphics.DrawLine(pen, 10, 14, 14, 10);
    }

    /// <summary>
    /// The triangle is filled first, then split by one horizontal and one vertical line from the
    /// apex to suggest mesh faces.
    /// </summary>
    private static void DrawMesh(Graphics graphics, Pen pen, Color fill)
    {
        var points = new[] { new PointF(2, 13), new PointF(8, 2), new PointF(14, 13) };
        graphics.FillPolygon(fill, points);
        graphics.DrawPolygon(pen, points);
        graphics.DrawLine(pen, 5, 8, 11, 8);
        graphics.DrawLine(pen, 8, 2, 8, 13);
    }
}
