/*
 * Caches the last document found for a window and counts failed jump-list file checks. A cached
 * entry is returned only while it is up to date, belongs to the same window handle and matches the
 * application. Any mismatch drops the entry and resets the retry counter.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	public class RecentFileCache
	{
		CachedDocumentEntry _cache;
		public int _retryCount;

		public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
		{
			_cache = new CachedDocumentEntry(applicationInfo, documentInfo,
				DocumentCacheOption.UpdateUntilApplicationInfoChanged);
		}

		public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
		{
			if (_cache == null)
				return null;

			if (_cache.MatchesApplication(applicationInfo))
				return _cache.Document;

			// A different window or application starts fresh, so failures counted for the old one
			// no longer apply.
			_cache = null;

			_retryCount = 0;

			return null;
		}

		/// <summary>
		/// Passing false only reads the limit, without dropping the cache or counting another
		/// attempt.
		/// </summary>
		public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
		{
			if (incrementCounter)
			{
				_cache = null;
				_retryCount += 1;
			}

			// Strictly greater: if the limit were 3, the fourth counted attempt is the first to
			// report exceeded.
			return _retryCount > Constants.FileCheckRetryCount;
		}

		internal class CachedDocumentEntry : DocumentCache
		{
			public IntPtr CachedWindowHandle { get; set; }

			public CachedDocumentEntry(ApplicationInfo applicationInfo, DocumentInfo documentInfo,
				DocumentCacheOption option) : base(applicationInfo, documentInfo, option)
			{
				CachedWindowHandle = applicationInfo.WindowHandle;
			}

			public bool MatchesApplication(ApplicationInfo applicationInfo)
			{
				if (IsUpToDate())
				{
					// The window handle is compared first, so the same application in another
					// window never reuses the entry.
					if (applicationInfo.WindowHandle.Equals(CachedWindowHandle)) return base.IsMatch(applicationInfo);
				}

				return false;
			}
		}
	}
}
