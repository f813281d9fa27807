/*
 * Pans the Mac outliner table by reflecting on the Eto handler's public ScrollView property, then
 * moving the native clip view to a starting origin offset by the drag. TryBegin resolves the clip
 * view, its scroll and constrain methods and the point type, and records the starting origin. Pan
 * then scrolls to that origin minus the cumulative drag and keeps any table header level
 * horizontally, and End releases the resolved views. When a pan gesture recognizer can be built
 * from the loaded macOS assembly, it is attached at construction and drives the same begin, pan
 * and end sequence itself, swapping the cursor and raising the started and ended callbacks.
 */
namespace ObjectManager.Outliner;

using System.Linq;
using System.Reflection;

/// <summary>
/// Binds the Mac table scroller through Eto's native view accessor.
/// </summary>
internal sealed class MacTreePanAdapter : ITreePanAdapter
{
    /// <summary>
    /// Recognizer state values compared with the State property in HandleNativePanGesture: Began
    /// binds and starts a pan, Changed moves it, and the remaining three all finish it the same
    /// way.
    /// </summary>
    const int GestureBegan = 1;
    const int GestureChanged = 2;
    const int GestureEnded = 3;
    const int GestureCancelled = 4;
    const int GestureFailed = 5;
    readonly object _handler;
    readonly PropertyInfo _scrollViewProperty;
    /// <summary>
    /// Argument arrays reused across reflective invokes: _pointArguments feeds the point
    /// constructor, _singleArgument the one-parameter clip and scroll calls, and _viewArgument the
    /// translation query. ReleaseNativeViews clears the two view-holding slots so they drop their
    /// view references once a pan ends.
    /// </summary>
    readonly object?[] _pointArguments = new object?[2];
    readonly object?[] _singleArgument = new object?[1];
    readonly object?[] _viewArgument = new object?[1];
    /// <summary>
    /// Raised only for pans driven by the native recognizer, not for pans begun by an outside
    /// caller through TryBegin.
    /// </summary>
    readonly Action _panStarted;
    readonly Action _panEnded;
    /// <summary>
    /// Set by TryBegin and cleared by ReleaseNativeViews; Pan and TryScrollTo do nothing while
    /// either is null, so together they show whether a pan is currently bound.
    /// </summary>
    object? _scrollView;
    object? _clipView;
    object? _headerClipView;
    /// <summary>
    /// The scroll view the recognizer is attached to; unlike _scrollView it outlives a single pan,
    /// because Dispose removes the recognizer from it and translation is measured in it.
    /// </summary>
    object? _gestureHost;
    object? _gestureRecognizer;
    Action? _gestureAction;
    MethodInfo? _constrainScrollPoint;
    MethodInfo? _scrollToPoint;
    MethodInfo? _headerScrollToPoint;
    MethodInfo? _reflectScrolledClipView;
    MethodInfo? _translationInView;
    ConstructorInfo? _pointConstructor;
    PropertyInfo? _boundsProperty;
    PropertyInfo? _boundsLocationProperty;
    PropertyInfo? _pointXProperty;
    PropertyInfo? _pointYProperty;
    PropertyInfo? _gestureStateProperty;
    /// <summary>
    /// Converts the native float type of point coordinates to double; ReadCoordinate depends on it,
    /// so BindPointMembers fails when it cannot be found.
    /// </summary>
    MethodInfo? _nativeFloatToDouble;
    Type? _cursorType;
    object? _previousCursor;
    object? _closedHandCursor;
    object? _arrowCursor;
    bool _panningCursorActive;
    /// <summary>
    /// Clip view origin captured by TryBegin; each Pan subtracts the total drag from it, so drag
    /// values are measured from the start of the pan, not from the previous call.
    /// </summary>
    double _originX;
    double _originY;
    /// <summary>
    /// Header clip view y captured at bind time and passed back unchanged, so the header follows
    /// only horizontal scrolling.
    /// </summary>
    double _headerOriginY;
    bool _nativeGestureActive;
    bool _disposed;

    /// <summary>
    /// Installs the recognizer immediately; if that fails, HandlesPointerInput stays false and the
    /// caller must drive TryBegin, Pan and End itself.
    /// </summary>
    MacTreePanAdapter(
        object handler,
        PropertyInfo scrollViewProperty,
        Action panStarted,
        Action panEnded)
    {
        _handler = handler;
        _scrollViewProperty = scrollViewProperty;
        _panStarted = panStarted;
        _panEnded = panEnded;
        TryInstallNativeGestureRecognizer();
    }

    /// <summary>
    /// True once a recognizer was built and attached, meaning pointer drags are turned into pans
    /// here rather than by the caller.
    /// </summary>
    public bool HandlesPointerInput => _gestureRecognizer != null;

    /// <summary>
    /// Returns null when there is no handler or its type has no public instance ScrollView
    /// property; otherwise the adapter is created even if no native gesture could be installed.
    /// </summary>
    public static MacTreePanAdapter? TryCreate(
        object? handler,
        Action panStarted,
        Action panEnded)
    {
        if (handler == null)
            return null;
        var scrollViewProperty = handler.GetType().GetProperty(
            "ScrollView",
            BindingFlags.Instance | BindingFlags.Public);
        return scrollViewProperty == null ? null :
            new MacTreePanAdapter(
                handler,
                scrollViewProperty,
                panStarted,
                panEnded);
    }

    /// <summary>
    /// Walks scroll view, ContentView and DocumentView; a missing link means there is nothing to
    /// scroll, so it returns false without binding methods.
    /// </summary>
    public bool TryBegin()
    {
        if (_disposed)
            return false;
        try
        {
            _scrollView = _scrollViewProperty.GetValue(_handler);
            if (_scrollView == null)
                return false;
            var scrollType = _scrollView.GetType();
            _clipView = scrollType.GetProperty(
                    "ContentView",
                    BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(_scrollView);
            if (_clipView == null)
                return false;
            var clipType = _clipView.GetType();
            var documentView = clipType.GetProperty(
                    "DocumentView",
                    BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(_clipView);
            if (documentView == null)
                return false;
            // All three methods and Bounds are required by TryScrollTo; if any is absent the views
            // are released so Pan stays inert.
            _boundsProperty = clipType.GetProperty(
                "Bounds",
                BindingFlags.Instance | BindingFlags.Public);
            _constrainScrollPoint = FindPublicInstanceMethod(
                clipType,
                "ConstrainScrollPoint",
                1);
            _scrollToPoint = FindPublicInstanceMethod(
                clipType,
                "ScrollToPoint",
                1);
            _reflectScrolledClipView = FindPublicInstanceMethod(
                scrollType,
                "ReflectScrolledClipView",
                1);
            if (_boundsProperty == null ||
                _constrainScrollPoint == null ||
                _scrollToPoint == null ||
                _reflectScrolledClipView == null)
            {
                ReleaseNativeViews();
                return false;
            }
            // Binding the point members from the clip view's own Bounds.Location type makes
            // CreatePoint and ReadCoordinate match the point type these methods take and return.
            var bounds = _boundsProperty.GetValue(_clipView);
            _boundsLocationProperty = bounds?.GetType().GetProperty(
                "Location",
                BindingFlags.Instance | BindingFlags.Public);
            var origin = _boundsLocationProperty?.GetValue(bounds);
            if (origin == null || !BindPointMembers(origin.GetType()))
            {
                ReleaseNativeViews();
                return false;
            }
            _originX = ReadCoordinate(origin, _pointXProperty);
            _originY = ReadCoordinate(origin, _pointYProperty);
            BindHeaderClipView();
            // FlashScrollers is optional and only invoked when the scroll view type offers a
            // parameterless method of that name.
            FindPublicInstanceMethod(scrollType, "FlashScrollers", 0)
                ?.Invoke(_scrollView, null);
            return true;
        }
        catch
        {
            // Any exception while resolving leaves no partly bound views behind.
            ReleaseNativeViews();
            return false;
        }
    }

    /// <summary>
    /// Example: with a starting origin of (0, 200) and a drag of (30, -50), the requested point is
    /// (-30, 250), which TryScrollTo then passes through ConstrainScrollPoint so the clip view can
    /// clamp it to its scrollable range.
    /// </summary>
    public void Pan(float horizontalDrag, float verticalDrag)
    {
        if (_scrollView == null || _clipView == null)
            return;
        TryScrollTo(
            _originX - horizontalDrag,
            _originY - verticalDrag,
            out _,
            out _);
    }

    /// <summary>
    /// Needs _cursorType, which is found only while installing the recognizer. A second call during
    /// an active pan just sets the closed hand again; otherwise the current cursor is saved for
    /// EndPanningCursor, and any failure clears every cursor field so nothing is restored later.
    /// </summary>
    void BeginPanningCursor()
    {
        if (_disposed || _cursorType == null)
            return;
        if (_panningCursorActive)
        {
            ReapplyPanningCursor();
            return;
        }
        try
        {
            _closedHandCursor = GetCursor("ClosedHandCursor");
            _arrowCursor = GetCursor("ArrowCursor");
            _previousCursor = _cursorType.GetProperty(
                    "CurrentCursor",
                    BindingFlags.Static | BindingFlags.Public)
                ?.GetValue(null);
            _panningCursorActive = TrySetCursor(_closedHandCursor);
        }
        catch
        {
            _previousCursor = null;
            _closedHandCursor = null;
            _arrowCursor = null;
            _panningCursorActive = false;
        }
    }

    /// <summary>
    /// Called on each Changed event so the closed hand is set again for as long as the drag
    /// continues.
    /// </summary>
    void ReapplyPanningCursor()
    {
        if (_panningCursorActive)
            TrySetCursor(_closedHandCursor);
    }

    /// <summary>
    /// Restores the saved cursor, or else the arrow, looking the arrow up afresh when none was
    /// cached. State is cleared before the set, so a failed set still leaves the cursor marked
    /// inactive; it also runs when no pan was active.
    /// </summary>
    void EndPanningCursor()
    {
        var cursor = _previousCursor ?? _arrowCursor ?? GetCursor("ArrowCursor");
        _previousCursor = null;
        _closedHandCursor = null;
        _arrowCursor = null;
        _panningCursorActive = false;
        TrySetCursor(cursor);
    }

    object? GetCursor(string propertyName)
    {
        return _cursorType?.GetProperty(
                propertyName,
                BindingFlags.Static | BindingFlags.Public)
            ?.GetValue(null);
    }

    /// <summary>
    /// Invokes the cursor's parameterless Set; returns false for a null cursor, a type with no Set,
    /// or a call that throws.
    /// </summary>
    static bool TrySetCursor(object? cursor)
    {
        if (cursor == null)
            return false;
        try
        {
            var set = FindPublicInstanceMethod(
                cursor.GetType(),
                "Set",
                0);
            if (set == null)
                return false;
            set.Invoke(cursor, null);
            return true;
        }
        catch
        {
            // A stale native cursor reference must not abort tree panning.
            return false;
        }
    }

    /// <summary>
    /// The flag is read and cleared before anything else, so _panEnded fires at most once and never
    /// for pans begun by an outside caller.
    /// </summary>
    public void End()
    {
        var wasNativeGesture = _nativeGestureActive;
        _nativeGestureActive = false;
        EndPanningCursor();
        ReleaseNativeViews();
        if (wasNativeGesture)
            _panEnded?.Invoke();
    }

    /// <summary>
    /// End runs first so the cursor is restored and any native pan is finished; marking the adapter
    /// disposed afterward makes later recognizer callbacks and TryBegin return early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        End();
        _disposed = true;
        if (_gestureHost != null && _gestureRecognizer != null)
        {
            try
            {
                var remove = FindPublicInstanceMethod(
                    _gestureHost.GetType(),
                    "RemoveGestureRecognizer",
                    1);
                remove?.Invoke(_gestureHost, new[] { _gestureRecognizer });
            }
            catch
            {
                // Public handler teardown remains authoritative if Eto has
                // already disposed the native scroll view.
            }
        }
        if (_gestureRecognizer is IDisposable disposable)
            disposable.Dispose();
        _gestureRecognizer = null;
        _gestureHost = null;
        _gestureAction = null;
    }

    /// <summary>
    /// Looks for the Microsoft.macOS assembly among those loaded, then along the host type's base
    /// types, and builds an NSPanGestureRecognizer through its Action constructor. Any missing
    /// piece leaves _gestureRecognizer null.
    /// </summary>
    void TryInstallNativeGestureRecognizer()
    {
        try
        {
            _gestureHost = _scrollViewProperty.GetValue(_handler);
            if (_gestureHost == null)
                return;
            var appKit = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => string.Equals(
                    assembly.GetName().Name,
                    "Microsoft.macOS",
                    StringComparison.Ordinal)) ??
                FindAssemblyInTypeHierarchy(
                    _gestureHost.GetType(),
                    "Microsoft.macOS");
            var recognizerType = appKit?.GetType(
                "AppKit.NSPanGestureRecognizer",
                false);
            _cursorType = appKit?.GetType("AppKit.NSCursor", false);
            var constructor = recognizerType?.GetConstructor(
                new[] { typeof(Action) });
            if (constructor == null)
                return;
            // Held in a field so the delegate stays reachable from the adapter for as long as the
            // recognizer uses it.
            _gestureAction = HandleNativePanGesture;
            _gestureRecognizer = constructor.Invoke(new object?[] { _gestureAction });
            // ButtonMask and DelaysOtherMouseButtonEvents are set only when those properties
            // exist; their absence does not stop installation.
            recognizerType!.GetProperty(
                    "ButtonMask",
                    BindingFlags.Instance | BindingFlags.Public)
                ?.SetValue(_gestureRecognizer, new UIntPtr(4));
            recognizerType.GetProperty(
                    "DelaysOtherMouseButtonEvents",
                    BindingFlags.Instance | BindingFlags.Public)
                ?.SetValue(_gestureRecognizer, true);
            _gestureStateProperty = recognizerType.GetProperty(
                "State",
                BindingFlags.Instance | BindingFlags.Public);
            _translationInView = FindPublicInstanceMethod(
                recognizerType,
                "TranslationInView",
                1);
            var addRecognizer = FindPublicInstanceMethod(
                _gestureHost.GetType(),
                "AddGestureRecognizer",
                1);
            // State and TranslationInView are read on every callback, and AddGestureRecognizer is
            // needed to attach it, so without them the recognizer is disposed and
            // HandlesPointerInput stays false.
            if (_gestureStateProperty == null || _translationInView == null ||
                addRecognizer == null)
            {
                DisposeGestureRecognizer();
                _gestureRecognizer = null;
                return;
            }
            addRecognizer.Invoke(_gestureHost, new[] { _gestureRecognizer });
        }
        catch
        {
            // A failure at any step leaves no recognizer, host or delegate, so Dispose has nothing
            // to remove.
            DisposeGestureRecognizer();
            _gestureRecognizer = null;
            _gestureHost = null;
            _gestureAction = null;
        }
    }

    void HandleNativePanGesture()
    {
        if (_disposed || _gestureRecognizer == null)
            return;
        try
        {
            // The state is read on every callback rather than cached, because a single action
            // delegate serves every phase.
            var state = Convert.ToInt32(
                _gestureStateProperty!.GetValue(_gestureRecognizer));
            switch (state)
            {
                case GestureBegan:
                    // If binding fails, _nativeGestureActive stays false, so later Changed events
                    // are ignored until a new gesture begins.
                    if (!TryBegin())
                        return;
                    _nativeGestureActive = true;
                    _panStarted?.Invoke();
                    BeginPanningCursor();
                    break;
                case GestureChanged:
                    if (!_nativeGestureActive)
                        return;
                    if (ReadGesturePoint(
                        _translationInView,
                        out var x,
                        out var y))
                    {
                        // Translation is cumulative from the gesture start, matching Pan's
                        // origin-relative contract. It is read in the unflipped scroll view, whose
                        // y grows upward, so it is negated for the flipped clip view.
                        Pan((float)x, (float)-y);
                    }
                    ReapplyPanningCursor();
                    break;
                // Ended, Cancelled and Failed all finish the pan the same way.
                case GestureEnded:
                    CompleteNativeGesture();
                    break;
                case GestureCancelled:
                case GestureFailed:
                    CompleteNativeGesture();
                    break;
            }
        }
        catch
        {
            // Restore Eto's ownership of an in-progress native table gesture
            // rather than leaving this adapter marked as active.
            CompleteNativeGesture();
        }
    }

    /// <summary>
    /// With no pan active, only the cursor is restored. Otherwise the flag is cleared first, so a
    /// later End or Dispose does not raise _panEnded again, and the views are released last so the
    /// callback still runs while they are bound.
    /// </summary>
    void CompleteNativeGesture()
    {
        if (!_nativeGestureActive)
        {
            EndPanningCursor();
            return;
        }
        _nativeGestureActive = false;
        EndPanningCursor();
        _panEnded?.Invoke();
        ReleaseNativeViews();
    }

    /// <summary>
    /// Measures the translation in the gesture host; when the returned point type differs from the
    /// bound one, BindPointMembers rebinds, which also replaces the constructor and converter used
    /// by CreatePoint.
    /// </summary>
    bool ReadGesturePoint(
        MethodInfo? method, out double x, out double y)
    {
        x = y = 0;
        if (method == null || _gestureHost == null)
            return false;
        _viewArgument[0] = _gestureHost;
        var point = method.Invoke(_gestureRecognizer, _viewArgument);
        if (point == null)
            return false;
        if (_pointXProperty == null || _pointXProperty.DeclaringType !=
            point.GetType())
        {
            if (!BindPointMembers(point.GetType()))
                return false;
        }
        x = ReadCoordinate(point, _pointXProperty);
        y = ReadCoordinate(point, _pointYProperty);
        return true;
    }

    /// <summary>
    /// Follows Table, HeaderView and Superview to reach the header's clip view. A break anywhere,
    /// or an unreadable origin, leaves the header unsynchronized while table panning still works.
    /// </summary>
    void BindHeaderClipView()
    {
        _headerClipView = null;
        _headerScrollToPoint = null;
        _headerOriginY = 0;
        try
        {
            var table = _handler.GetType().GetProperty(
                    "Table",
                    BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(_handler);
            var header = table?.GetType().GetProperty(
                    "HeaderView",
                    BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(table);
            _headerClipView = header?.GetType().GetProperty(
                    "Superview",
                    BindingFlags.Instance | BindingFlags.Public)
                ?.GetValue(header);
            if (_headerClipView == null)
                return;
            _headerScrollToPoint = FindPublicInstanceMethod(
                _headerClipView.GetType(),
                "ScrollToPoint",
                1);
            if (!TryReadViewOrigin(
                _headerClipView,
                out _,
                out _headerOriginY))
            {
                _headerClipView = null;
                _headerScrollToPoint = null;
            }
        }
        catch
        {
            _headerClipView = null;
            _headerScrollToPoint = null;
        }
    }

    /// <summary>
    /// Order matters: the point is constrained first, the clip view is scrolled to the constrained
    /// point, the header is moved to the same x, and ReflectScrolledClipView then updates the
    /// scroll view's scrollers to match the clip view. Any exception returns false with zeroed
    /// outputs.
    /// </summary>
    bool TryScrollTo(
        double requestedX,
        double requestedY,
        out double actualX,
        out double actualY)
    {
        actualX = actualY = 0;
        if (_scrollView == null || _clipView == null)
            return false;
        try
        {
            _singleArgument[0] = CreatePoint(requestedX, requestedY);
            var actual = _constrainScrollPoint!.Invoke(_clipView, _singleArgument);
            if (actual == null)
                return false;
            actualX = ReadCoordinate(actual, _pointXProperty);
            actualY = ReadCoordinate(actual, _pointYProperty);
            _singleArgument[0] = actual;
            _scrollToPoint!.Invoke(_clipView, _singleArgument);
            SynchronizeHeader(actualX);
            _singleArgument[0] = _clipView;
            _reflectScrolledClipView!.Invoke(_scrollView, _singleArgument);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Example: a constrained x of 120 with a stored header y of 0 scrolls the header clip view to
    /// (120, 0).
    /// </summary>
    void SynchronizeHeader(double x)
    {
        if (_headerClipView == null || _headerScrollToPoint == null)
            return;
        _singleArgument[0] = CreatePoint(x, _headerOriginY);
        _headerScrollToPoint.Invoke(_headerClipView, _singleArgument);
    }

    /// <summary>
    /// Uses the point properties already bound from the table's clip view, so it assumes the
    /// header's Bounds.Location has the same point type; TryBegin binds those first.
    /// </summary>
    bool TryReadViewOrigin(object? view, out double x, out double y)
    {
        x = y = 0;
        if (view == null)
            return false;
        var bounds = view.GetType().GetProperty(
                "Bounds",
                BindingFlags.Instance | BindingFlags.Public)
            ?.GetValue(view);
        var location = bounds?.GetType().GetProperty(
                "Location",
                BindingFlags.Instance | BindingFlags.Public)
            ?.GetValue(bounds);
        if (location == null)
            return false;
        x = ReadCoordinate(location, _pointXProperty);
        y = ReadCoordinate(location, _pointYProperty);
        return true;
    }

    /// <summary>
    /// Requires a successful BindPointMembers; the argument array is shared, so the point must be
    /// built before the next call reuses it.
    /// </summary>
    object CreatePoint(double x, double y)
    {
        _pointArguments[0] = x;
        _pointArguments[1] = y;
        return _pointConstructor!.Invoke(_pointArguments);
    }

    /// <summary>
    /// Binds the two-double constructor, the X and Y properties and an implicit conversion from X's
    /// type to double; all four are required, and a false result leaves the members bound as far as
    /// they got.
    /// </summary>
    bool BindPointMembers(Type pointType)
    {
        _pointConstructor = pointType.GetConstructor(
            new[] { typeof(double), typeof(double) });
        _pointXProperty = pointType.GetProperty(
            "X",
            BindingFlags.Instance | BindingFlags.Public);
        _pointYProperty = pointType.GetProperty(
            "Y",
            BindingFlags.Instance | BindingFlags.Public);
        var nativeFloatType = _pointXProperty?.PropertyType;
        _nativeFloatToDouble = nativeFloatType?
            .GetMethods(BindingFlags.Static | BindingFlags.Public)
            .FirstOrDefault(method =>
                method.Name == "op_Implicit" &&
                method.ReturnType == typeof(double) &&
                method.GetParameters().Length == 1 &&
                method.GetParameters()[0].ParameterType == nativeFloatType);
        return _pointConstructor != null &&
            _pointXProperty != null &&
            _pointYProperty != null &&
            _nativeFloatToDouble != null;
    }

    /// <summary>
    /// Reads the native coordinate value and converts it with the bound implicit operator, so it
    /// assumes the point's type matches the one last bound.
    /// </summary>
    double ReadCoordinate(object point, PropertyInfo? coordinateProperty)
    {
        var value = coordinateProperty!.GetValue(point);
        return (double)_nativeFloatToDouble!.Invoke(null, new[] { value })!;
    }

    /// <summary>
    /// Method handles and point members stay bound; TryBegin looks them up again on the next pan.
    /// </summary>
    void ReleaseNativeViews()
    {
        _scrollView = null;
        _clipView = null;
        _headerClipView = null;
        _singleArgument[0] = null;
        _viewArgument[0] = null;
    }

    /// <summary>
    /// Returns the first public instance method with the given name and parameter count; among
    /// overloads of the same count, whichever reflection lists first is chosen.
    /// </summary>
    static MethodInfo? FindPublicInstanceMethod(
        Type type, string name, int parameterCount)
    {
        return type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(method =>
                method.Name == name &&
                method.GetParameters().Length == parameterCount);
    }

    /// <summary>
    /// Walks the type and its base types and returns the first assembly whose simple name matches
    /// exactly.
    /// </summary>
    static Assembly? FindAssemblyInTypeHierarchy(Type? type, string assemblyName)
    {
        while (type != null)
        {
            var assembly = type.Assembly;
            if (string.Equals(
                assembly.GetName().Name,
                assemblyName,
                StringComparison.Ordinal))
            {
                return assembly;
            }
            type = type.BaseType;
        }
        return null;
    }

    /// <summary>
    /// Only disposes; callers clear _gestureRecognizer themselves.
    /// </summary>
    void DisposeGestureRecognizer()
    {
        if (_gestureRecognizer is IDisposable disposable)
            disposable.Dispose();
    }
}
