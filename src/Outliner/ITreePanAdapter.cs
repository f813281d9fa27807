namespace ObjectManager.Outliner;

/// <summary>
/// Platform-specific panning of the outliner tree.
/// </summary>
internal interface ITreePanAdapter : IDisposable
{
    bool HandlesPointerInput { get; }

    /// <summary>
    /// Returns false when panning cannot start; Pan is then a no-op until a later successful begin.
    /// </summary>
    bool TryBegin();

    /// <summary>
    /// Values are total drag since TryBegin, not per-event deltas.
    /// </summary>
    void Pan(float horizontalDrag, float verticalDrag);

    void End();
}
