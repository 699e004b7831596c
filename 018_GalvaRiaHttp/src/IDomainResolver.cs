namespace GalvaRia.Http
{
	/// <summary>
	/// Implementations turn an original URL into its configured override and report diagnostics for
	/// both fetching and overriding.
	/// </summary>
	public interface IDomainResolver
	{

		/// <summary>
		/// Set host override enabled state
		/// </summary>
		void SetHostOverrideEnabledState(HostOverrideEnabledState hostOverrideEnabledState);


		/// <summary>
		/// Acquires host configuration file content from remote for specified context and updates the 
		/// local host overriding configuration.
		/// </summary>
		/// <param name="appId"></param>
		/// <param name="appVersion"></param>
		/// <param name="userId"></param>
		/// <returns></returns>
		AcquireHostConfigurationResult AcquireHostConfiguration(string appId, string appVersion, string userId);


		/// <summary>
		///  Acquire configured host address by original URL. Returns the original URL if not configured
		/// </summary>
		/// <param name="originalURL"></param>
		/// <returns></returns>
		string GetOverrideURL(string originalURL);

		/// <summary>
		/// Gets diagnostic message of acquisition operation
		/// </summary>
		/// <returns></returns>
		string GetAcquireDiagnostic();

		/// <summary>
		/// Gets diagnostic message of host overriding
		/// </summary>
		/// <returns></returns>
		string GetOverrideDiagnostic();

	}

	/// <summary>
	/// Only a manual enabled state exists; there is no automatically enabled value.
	/// </summary>
	public enum HostOverrideEnabledState
	{
		/// <summary>
		/// Disabled
		/// </summary>
		Disabled,
		/// <summary>
		/// Enabled from app.config
		/// </summary>
		EnabledManual,
	}

	/// <summary>
	/// Acquisition result
	/// </summary>
	public enum AcquireHostConfigurationResult
	{
		/// <summary>
		/// Error on acquiring on remote
		/// </summary>
		Error,

		/// <summary>
		/// Remote payload exists but carries no host rules
		/// </summary>
		NoContent,

		/// <summary>
		/// Remote server returned the unchanged record (HTTP 304)
		/// </summary>
		NothingChanged,

		/// <summary>
		/// Acquired successfully
		/// </summary>
		Updated
	}
}
