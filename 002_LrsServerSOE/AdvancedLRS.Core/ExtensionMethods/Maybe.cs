using System;

namespace ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods
{
  /// <summary>
  /// Null-safe member access.
  /// </summary>
  public static class Maybe
  {
    /// <summary>
    /// The result of the function on the object, or the default of the result type when the object is null.
    /// </summary>
    public static TResult IfNotNull<T, TResult>(this T obj, Func<T, TResult> func) where T : class
    {
      return obj == null ? default(TResult) : func(obj);
    }

    /// <summary>
    /// The result of the function on the object, or <paramref name="defaultValue"/> when the object is null.
    /// </summary>
    public static TResult Select<T, TResult>(this T obj, Func<T, TResult> func, TResult defaultValue) where T : class
    {
      return obj == null ? defaultValue : func(obj);
    }
  }

  public static class MaybeExtensions
  {
    /// <summary>
    /// The result of the function on the object, or <paramref name="defaultValue"/> when the object is null.
    /// </summary>
    public static TResult Maybe<T, TResult>(this T obj, Func<T, TResult> func, TResult defaultValue) where T : class
    {
      return obj == null ? defaultValue : func(obj);
    }
  }
}
