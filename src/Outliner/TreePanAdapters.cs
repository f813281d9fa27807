/*
 * Chooses how a tree view supports pointer panning: a macOS adapter only for the macOS Eto
 * backend, otherwise a do-nothing shared instance.
 */
using System;
using Eto.Forms;

namespace ObjectManager.Outliner
{
  internal sealed class NullTreePanAdapter : ITreePanAdapter, IDisposable
  {
    private NullTreePanAdapter()
    {
    }

    public static readonly NullTreePanAdapter Instance = new NullTreePanAdapter();

    public bool HandlesPointerInput
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Always false, so no pan ever begins through this adapter.
    /// </summary>
    public bool TryBegin()
    {
      return false;
    }

    public void Pan(float horizontalDrag, float verticalDrag)
    {
    }

    public void End()
    {
    }

    public void Dispose()
    {
    }
  }

  internal static class TreePanAdapterFactory
  {
    public static ITreePanAdapter Create(TreeGridView tree, Action panStarted, Action panEnded)
    {
      // A null tree or handler, any other backend, or a failed macOS creation all fall back to the
      // shared null adapter.
      var handler = tree?.Handler;
      if (handler != null &&
          string.Equals(
            handler.GetType().Assembly.GetName().Name,
            "Eto.macOS",
            StringComparison.Ordinal))
      {
        var macAdapter = MacTreePanAdapter.TryCreate(handler, panStarted, panEnded);
        if (macAdapter != null) return macAdapter;
      }
      return NullTreePanAdapter.Instance;
    }
  }
}
