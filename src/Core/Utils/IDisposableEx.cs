using System;

namespace Quarelix.Core.Utils
{
	public static class IDisposableEx
	{
		/// <summary>
		/// Always returns null, so x = x.Dispose&lt;T&gt;() disposes and clears a field in one
		/// step.
		/// </summary>
		public static T Dispose<T>(this IDisposable item) where T : class
		{
			if (item != null)
				item.Dispose();
			return null;
		}
	}
}
