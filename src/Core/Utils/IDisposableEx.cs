/*
 * Disposes a non-null item and returns null to clear references.
 */
using System;

namespace Quarelix.Core.Utils
{
	public static class IDisposableEx
	{
		public static T Dispose<T>(this T item) where T : class, IDisposable
		{
			if (item != null)
				item.Dispose();
			return null;
		}
	}
}
