/*
 * Error record for Steam requests holding reason, code, exception and message, with three shared
 * preset instances for timeout, unavailable feature and cancellation.
 */
namespace Systems.Online.Steam
{
	using Carbon.Online;
	class SteamError : IRequestError
	{
		public ErrorReason Reason { get; set; }
		public int ErrorCode { get; set; }
		public System.Exception Exception { get; set; }
		public string Message { get; set; }

        public SteamError()
        {
        }

        /// <summary>
        /// The presets are shared static objects with settable properties, each with error code 0.
        /// </summary>
        public static SteamError TimeOutErr = new SteamError()
		{
			Reason = ErrorReason.TimeOut,
			ErrorCode = 0,
			Message = "Request timed out."
		};

		public static SteamError FeatureUnvailableErr = new SteamError()
		{
			Reason = ErrorReason.FeatureUnavailable,
			ErrorCode = 0,
			Message = "Feature Unavailable."
		};

		public static SteamError CancelledErr = new SteamError()
		{
			Reason = ErrorReason.Cancelled,
			ErrorCode = 0,
			Message = "Request cancelled."
		};
	}
}
