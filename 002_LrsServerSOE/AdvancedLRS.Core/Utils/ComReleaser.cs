using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// Releases the objects it manages (cursors and the like) when it is disposed, last managed first.
  /// </summary>
  public sealed class ComReleaser : IDisposable
  {
    private readonly List<object> _objects = new List<object>();

    public void ManageLifetime(object obj)
    {
      // Null is ignored, so callers can pass the result of a lookup without checking it.
      if (obj != null) _objects.Add(obj);
    }

    public void Dispose()
    {
      // Released in reverse order, so objects managed later are released before the objects
      // managed earlier.
      for (int i = _objects.Count - 1; i >= 0; i--)
      {
        ReleaseCOMObject(_objects[i]);
      }
      // Cleared, so a second Dispose releases nothing twice.
      _objects.Clear();
    }

    /// <summary>
    /// Releases the object now: disposes it when it holds resources, or releases it when it is a COM object.
    /// </summary>
    public static void ReleaseCOMObject(object obj)
    {
      // IDisposable comes first: an object that is both disposable and a COM object is only
      // disposed. ReleaseComObject lowers the wrapper's reference count by one.
      if (obj is IDisposable disposable) disposable.Dispose();
      else if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
    }
  }
}
