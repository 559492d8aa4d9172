/*
 * URL-keyed cache of reference-type objects, with an optional time to live per entry, removal of
 * single entries and full invalidation.
 */
using System;

namespace ValdaTec.Abstract.WebComms
{
	public interface IWebRequestCache
	{
		void AddUpdateCache<T>(string url, T data, TimeSpan? ttl) where T : class;
		T GetFromCache<T>(string url) where T : class;
		void RemoveFromCache(string url);
		void InvalidateCache();
	}
}
