/*
 * Loads Rhino's own icon images by reflecting into the Rhino.UI assembly, which is located once
 * and then cached. Asset icons come from a TryGet(string, Size) method reached through a chain of
 * properties, and results are cached per name and size. Layer state images are first looked up as
 * static properties of a layer image type, using a base-name-to-property mapping. When that fails,
 * they are loaded from embedded PNG resources named by base name and scale. Reflection failures
 * are swallowed and yield null, so every result is optional.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Eto.Drawing;

namespace ObjectManager.Outliner
{
  /// <summary>
  /// Retrieves Rhino's own themed assets through Rhino.UI's resource provider.
  /// </summary>
  internal static class RhinoStandardIconProvider
  {
    const string AssemblyName = "Rhino.UI";
    const string AssetsTypeName = "Rhino.Resources.Assets";
    const string LayerImageTypeName = "Rhino.UI.DialogPanels.LayerImage";
    const string ResourcePrefix = "Rhino.UI.Resources.";
    /// <summary>
    /// Separate locks guard the assembly lookup, the asset-icon cache with its reflection setup,
    /// and the layer-image cache with its type lookup.
    /// </summary>
    static readonly object AssemblyLock = new object();
    static readonly object AssetIconLock = new object();
    static readonly object LayerImageLock = new object();
    static readonly Dictionary<string, Image> AssetIcons =
      new Dictionary<string, Image>(StringComparer.Ordinal);
    /// <summary>
    /// Keys are resource base names, compared ignoring case.
    /// </summary>
    static readonly Dictionary<string, Image> LayerImages =
      new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
    static Assembly _rhinoUiAssembly;
    static bool _assemblyResolved;
    static object _assetIconCache;
    static MethodInfo _assetIconTryGet;
    static bool _assetIconCacheResolved;
    static Type _layerImageType;
    static bool _layerImageTypeResolved;

    public static Image LoadAssetIcon(string resourceName, int size = 16)
    {
      // Blank names and sizes below 1 return null without touching the cache.
      if (string.IsNullOrWhiteSpace(resourceName) || size < 1) return null;
      // The key combines name and pixel size, so each size is cached separately; name x at size 24
      // gives x:24.
      var key = resourceName + ":" + size;
      lock (AssetIconLock)
      {
        Image cached;
        if (AssetIcons.TryGetValue(key, out cached)) return cached;
        // Reflection setup runs inside this lock, and if it failed, calls return null.
        if (!ResolveAssetIconCache()) return null;
        try
        {
          var icon = _assetIconTryGet.Invoke(
            _assetIconCache,
            new object[] { resourceName, new Size(size, size) }) as Image;
          // Only hits are cached, so a miss invokes TryGet again on the next request.
          if (icon != null) AssetIcons[key] = icon;
          return icon;
        }
        catch { return null; }
      }
    }

    /// <summary>
    /// Prefers the layer panel image; otherwise returns an Icon built from whichever of the 1x, 2x
    /// and 3x resource frames exist, or null when none do.
    /// </summary>
    public static Image LoadLayerStateIcon(string resourceBaseName)
    {
      var panelImage = LoadLayerPanelImage(resourceBaseName);
      if (panelImage != null) return panelImage;
      var assembly = GetRhinoUiAssembly();
      if (assembly == null || string.IsNullOrWhiteSpace(resourceBaseName)) return null;
      try
      {
        var frames = new List<IconFrame>();
        for (var scale = 1; scale <= 3; scale++)
        {
          var name = GetResourceName(resourceBaseName, scale);
          if (HasResource(assembly, name))
            frames.Add(IconFrame.FromResource(scale, name, assembly));
        }
        return frames.Count == 0 ? null : new Icon(frames);
      }
      catch { return null; }
    }

    public static Bitmap LoadLayerStateBitmap(string resourceBaseName, int scale = 1)
    {
      var panelImage = LoadLayerPanelImage(resourceBaseName);
      if (panelImage != null)
      {
        // The panel image is drawn into a transparent square of 16 pixels per scale step: scale 2
        // gives 32 by 32, and a scale of 0 or below is treated as 1.
        var pixelSize = 16 * Math.Max(1, scale);
        Bitmap bitmap = null;
        try
        {
          bitmap = new Bitmap(pixelSize, pixelSize, PixelFormat.Format32bppRgba);
          using (var graphics = new Graphics(bitmap))
          {
            graphics.Clear(Colors.Transparent);
            graphics.DrawImage(panelImage, new RectangleF(0, 0, pixelSize, pixelSize));
          }
          return bitmap;
        }
        catch { bitmap?.Dispose(); }
      }
      // Reached when there is no panel image or drawing it threw; any partly built bitmap was
      // disposed, and the embedded resource for this scale is tried instead.
      var assembly = GetRhinoUiAssembly();
      if (assembly == null || string.IsNullOrWhiteSpace(resourceBaseName)) return null;
      var name = GetResourceName(resourceBaseName, scale);
      try
      {
        // A missing resource yields a null stream and therefore a null result.
        using (var stream = assembly.GetManifestResourceStream(name))
          return stream == null ? null : new Bitmap(stream);
      }
      catch { return null; }
    }

    static Image LoadLayerPanelImage(string resourceBaseName)
    {
      if (string.IsNullOrWhiteSpace(resourceBaseName)) return null;
      lock (LayerImageLock)
      {
        Image cached;
        // Only found images are cached, so unmapped or missing names are looked up again on each
        // call.
        if (LayerImages.TryGetValue(resourceBaseName, out cached)) return cached;
        var propertyName = GetLayerImagePropertyName(resourceBaseName);
        var layerImageType = GetLayerImageType();
        if (propertyName == null || layerImageType == null) return null;
        try
        {
          // Looks for a static property of any visibility; a missing property makes the
          // null-conditional chain yield null.
          var image = layerImageType.GetProperty(
            propertyName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            ?.GetValue(null, null) as Image;
          if (image != null) LayerImages[resourceBaseName] = image;
          return image;
        }
        catch { return null; }
      }
    }

    static Type GetLayerImageType()
    {
      // Called only from LoadLayerPanelImage, under LayerImageLock. When the assembly is missing,
      // it returns before setting the flag, so the lookup is retried later.
      if (_layerImageTypeResolved) return _layerImageType;
      var assembly = GetRhinoUiAssembly();
      if (assembly == null) return null;
      _layerImageType = assembly.GetType(LayerImageTypeName, false, false);
      _layerImageTypeResolved = true;
      return _layerImageType;
    }

    static bool ResolveAssetIconCache()
    {
      // Once the flag is set, the outcome is fixed, including failure, because the flag is set
      // even after an exception; only a missing assembly returns early and leaves it unset.
      if (_assetIconCacheResolved) return _assetIconCache != null && _assetIconTryGet != null;
      var assembly = GetRhinoUiAssembly();
      if (assembly == null) return false;
      try
      {
        var flags = BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Static | BindingFlags.Instance;
        var assetsType = assembly.GetType(AssetsTypeName, false, false);
        // Walks the static Rhino property of Assets, then an Eto property, then Icons on that
        // object; any missing link leaves the cache null.
        var rhinoAssets = assetsType?.GetProperty("Rhino", flags)?.GetValue(null, null);
        var etoAssets = assetsType == null ? null : assetsType.GetProperty("Eto", flags)
          ?.GetValue(rhinoAssets, null);
        _assetIconCache = etoAssets?.GetType().GetProperty("Icons", flags)
          ?.GetValue(etoAssets, null);
        if (_assetIconCache != null)
          foreach (var method in _assetIconCache.GetType().GetMethods(flags))
          {
            // Takes the first TryGet overload whose two parameters are exactly a string and an Eto
            // Size, matching the arguments LoadAssetIcon passes.
            if (!string.Equals(method.Name, "TryGet", StringComparison.Ordinal)) continue;
            var parameters = method.GetParameters();
            if (parameters.Length != 2 || parameters[0].ParameterType != typeof(string) ||
                parameters[1].ParameterType != typeof(Size)) continue;
            _assetIconTryGet = method;
            break;
          }
      }
      catch
      {
        _assetIconCache = null;
        _assetIconTryGet = null;
      }
      _assetIconCacheResolved = true;
      return _assetIconCache != null && _assetIconTryGet != null;
    }

    static string GetLayerImagePropertyName(string resourceBaseName)
    {
      // Unmapped base names return null, which sends callers to the embedded resource fallback.
      switch (resourceBaseName)
      {
        case "layer_current": return "Current";
        case "layer_visible": return "On";
        case "layer_hidden": return "Off";
        case "layer_visible_persist": return "OffPersist";
        case "layer_locked": return "Lock";
        case "layer_unlocked": return "Unlock";
        case "layer_unlocked_persist": return "LockPersist";
        case "layer_new_detail_on": return "NewDetailOn";
        case "layer_new_detail_off": return "NewDetailOff";
        case "layer_model_on": return "ViewportOn";
        case "layer_model_off": return "ViewportOff";
        case "layer_model_visible_persist": return "ViewportOffPersist";
        default: return null;
      }
    }

    static Assembly GetRhinoUiAssembly()
    {
      // Double-checked lookup: the unlocked read is a fast path, and the check repeats inside the
      // lock so only one thread performs the search.
      if (_assemblyResolved) return _rhinoUiAssembly;
      lock (AssemblyLock)
      {
        if (_assemblyResolved) return _rhinoUiAssembly;
        // Already loaded assemblies are searched by simple name, ignoring case, before
        // Assembly.Load is tried; a null result is cached too, so a failed load is not retried.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
          if (string.Equals(
            assembly.GetName().Name,
            AssemblyName,
            StringComparison.OrdinalIgnoreCase))
          {
            _rhinoUiAssembly = assembly;
            break;
          }
        if (_rhinoUiAssembly == null)
        {
          try { _rhinoUiAssembly = Assembly.Load(AssemblyName); }
          catch { _rhinoUiAssembly = null; }
        }
        _assemblyResolved = true;
        return _rhinoUiAssembly;
      }
    }

    static bool HasResource(Assembly assembly, string resourceName)
    {
      try { return assembly.GetManifestResourceInfo(resourceName) != null; }
      catch { return false; }
    }

    static string GetResourceName(string resourceBaseName, int scale)
    {
      var suffix = scale <= 1 ? string.Empty : "@" + scale + "x";
      return ResourcePrefix + resourceBaseName + suffix + ".png";
    }
  }
}
