using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365Authentication
	{
		private readonly Office365Credentials globalCredentials;
		private byte[] tokenCache;

		public Office365Authentication(Office365Credentials globalCredentials)
		{
			this.globalCredentials = globalCredentials;
		}

		#region Constants
		const string CacheFileName = "MsalV3";
		#endregion

		/// <summary>
		/// Gets a valid Azure AD token for the Microsoft Graph API by triggering the login window.
		/// </summary>
		public async Task AuthenticateAsync()
		{
			var publicClientApp = PublicClientApplicationBuilder
                .Create(Office365ClientCredentials.ClientID)
                .WithRedirectUri(Office365ClientCredentials.RedirectUrl).Build();
			
            publicClientApp.UserTokenCache.SetAfterAccess(this.HandleStateChange);
			var authenticationResult = await publicClientApp.AcquireTokenInteractive(new string[] { Office365ClientCredentials.AuthenticationScope }).ExecuteAsync();

			// tokenCache holds whatever HandleStateChange last serialized; if the cache never
			// changed, the value loaded by the caller is passed back.
			globalCredentials.SetGlobalCredentials(authenticationResult, this.tokenCache, "");

		}

		/// <summary>
		/// Gets a valid Azure AD token for the Microsoft Graph API, by triggering the login window when requested, otherwise silently from the stored token cache, falling back to the login window when user interaction is required.
		/// </summary>
		public async Task RefreshTokenSilentlyAsync(Boolean shouldAuthenticate)
		{
			// Loaded before any branch so that both the silent path and the interactive fallback
			// hand back the latest stored cache.
			tokenCache = this.globalCredentials.SerializedTokenCache;
			
			try
			{
				if (shouldAuthenticate)
				{
					await AuthenticateAsync().ConfigureAwait(false);
					return;
				}

				var publicClientApp = PublicClientApplicationBuilder
					.Create(Office365ClientCredentials.ClientID)
					.WithRedirectUri(Office365ClientCredentials.RedirectUrl)
					.Build();

				// The restore hook must be set before GetAccountsAsync, since that is the first
				// cache read that loads the saved state.
				publicClientApp.UserTokenCache.SetBeforeAccess(this.HandleStateRestore);
				var accounts = await publicClientApp.GetAccountsAsync().ConfigureAwait(false);
				publicClientApp.UserTokenCache.SetAfterAccess(this.HandleStateChange);
				// If no account was restored, FirstOrDefault yields null and MSAL throws
				// MsalUiRequiredException, which falls through to the login window below.
				var authenticationResult = await publicClientApp.AcquireTokenSilent(new string[] { Office365ClientCredentials.AuthenticationScope }, accounts.FirstOrDefault()).ExecuteAsync();
				globalCredentials.SetGlobalCredentials(authenticationResult, this.tokenCache, "");

			}
			catch (MsalUiRequiredException)
			{
				// Interactive sign-in here is not guarded, so an exception from it leaves this
				// method.
				await AuthenticateAsync().ConfigureAwait(false);

			}
			catch(Exception ex)
			{
				// Other failures are only logged; credentials stay as they were.
				ApplicationLog.WriteError(ex);
			}
		}


		

		#region Token Cache Persistence
		/// <summary>
		/// Occurs after the token cache was accessed; when its state has changed, the cache is serialized and kept.
		/// </summary>
		/// <param name="args">The token cache notification.</param>
		private void HandleStateChange(TokenCacheNotificationArgs args)
		{
			// Serializing only on change avoids overwriting the kept cache after read-only
			// accesses.
			if (args.HasStateChanged)
			{
				tokenCache = args.TokenCache.SerializeMsalV3();
			}
		}

		/// <summary>
		/// Occurs when the token cache needs to be restored from the serialized state.
		/// </summary>
		/// <param name="args">The token cache notification.</param>
		private void HandleStateRestore(TokenCacheNotificationArgs args)
		{
			if (tokenCache != null)
			{
				try
				{
					args.TokenCache.DeserializeMsalV3(tokenCache, false);
				}
				catch(Exception ex)
				{
					ApplicationLog.WriteError(ex);
					// When the bytes are not in the MsalV3 format, the older AdalV3 format is
					// tried; if that fails too, the cache stays empty.
					try
					{
						args.TokenCache.DeserializeAdalV3(tokenCache);
					}
					catch (Exception ex2)
					{
						ApplicationLog.WriteError(ex2);
					}
				}
			}
		}
		#endregion
	}
}
