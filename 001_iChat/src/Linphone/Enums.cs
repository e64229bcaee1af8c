/*
 * Declares status, state and mode enumerations for account creation, calls, presence, logging and
 * transport. Most members take implicit values counting from 0 in declaration order, so inserting
 * or reordering a member changes the number every stored or passed integer maps to. The enums with
 * explicit numbers are described where they are declared.
 */
namespace Linphone
{
	public enum AccountCreatorActivationCodeStatus
	{
		Ok,
		TooShort,
		TooLong,
		InvalidCharacters
	}

	public enum AccountCreatorDomainStatus
	{
		Ok,
		Invalid
	}

	public enum AccountCreatorEmailStatus
	{
		Ok,
		Malformed,
		InvalidCharacters
	}

	public enum AccountCreatorLanguageStatus
	{
		Ok
	}

	public enum AccountCreatorPasswordStatus
	{
		Ok,
		TooShort,
		TooLong,
		InvalidCharacters,
		MissingCharacters
	}

	/// <summary>
	/// Each value is a distinct power of two, so several statuses can be combined with bitwise OR;
	/// for example, TooShort | InvalidCountryCode is 2 | 8 = 10. Ok is 1 rather than 0, so a zero
	/// value matches no member.
	/// </summary>
	public enum AccountCreatorPhoneNumberStatus
	{
		Ok = 1,
		TooShort = 2,
		TooLong = 4,
		InvalidCountryCode = 8,
		Invalid = 16
	}

	public enum AccountCreatorTransportStatus
	{
		Ok,
		Unsupported
	}

	public enum AccountCreatorUsernameStatus
	{
		Ok,
		TooShort,
		TooLong,
		InvalidCharacters,
		Invalid
	}

	public enum AddressFamily
	{
		Inet,
		Inet6,
		Unspec
	}

	public enum AudioRoute
	{
		Earpiece,
		Speaker
	}

	public enum AuthMethod
	{
		HttpDigest,
		Tls
	}

	/// <summary>
	/// Default is -1, which keeps it a separate value from Disabled at 0.
	/// </summary>
	public enum AVPFMode
	{
		Default = -1,
		Disabled = 0,
		Enabled = 1
	}

	public enum CallDir
	{
		Outgoing,
		Incoming
	}

	public enum ConfiguringState
	{
		Successful,
		Failed,
		Skipped
	}

	public enum ConsolidatedPresence
	{
		Online,
		Busy,
		DoNotDisturb,
		Offline
	}

	public enum CoreLogCollectionUploadState
	{
		InProgress,
		Delivered,
		NotDelivered
	}

	public enum EcCalibratorStatus
	{
		InProgress,
		Done,
		Failed,
		DoneNoEcho
	}

	public enum FriendListStatus
	{
		OK,
		NonExistentFriend,
		InvalidFriend
	}

	public enum FriendListSyncStatus
	{
		Started,
		Successful,
		Failure
	}

	public enum GlobalState
	{
		Off,
		Startup,
		On,
		Shutdown,
		Configuring
	}

	public enum IceState
	{
		NotActivated,
		Failed,
		InProgress,
		HostConnection,
		ReflexiveConnection,
		RelayConnection
	}

	public enum LimeState
	{
		Disabled,
		Mandatory,
		Preferred
	}

	public enum LogCollectionState
	{
		Disabled,
		Enabled,
		EnabledWithoutPreviousLogHandler
	}

	/// <summary>
	/// Numbering starts at 1, so default(LogLevel), which is 0, names no member. Values rise in
	/// declaration order from Debug to Fatal.
	/// </summary>
	public enum LogLevel
	{
		Debug = 1,
		Trace = 2,
		Message = 3,
		Warning = 4,
		Error = 5,
		Fatal = 6
	}

	/// <summary>
	/// Invalid is -1 and the rest run from 0 to 3. SendRecv (3) equals SendOnly (1) | RecvOnly (2).
	/// </summary>
	public enum MediaDirection
	{
		Invalid = -1,
		Inactive = 0,
		SendOnly = 1,
		RecvOnly = 2,
		SendRecv = 3
	}

	public enum MediaEncryption
	{
		None,
		SRTP,
		ZRTP,
		DTLS
	}

	public enum PlayerState
	{
		Closed,
		Paused,
		Playing
	}

	public enum PresenceBasicStatus
	{
		Open,
		Closed
	}

	public enum PublishState
	{
		None,
		Progress,
		Ok,
		Error,
		Expiring,
		Cleared
	}

	public enum RegistrationState
	{
		None,
		Progress,
		Ok,
		Cleared,
		Failed
	}

	public enum StreamType
	{
		Audio,
		Video,
		Text,
		Unknown
	}

	public enum SubscribePolicy
	{
		SPWait,
		SPDeny,
		SPAccept
	}

	public enum SubscriptionDir
	{
		Incoming,
		Outgoing,
		InvalidDir
	}

	public enum ToneID
	{
		Undefined,
		Busy,
		CallWaiting,
		CallOnHold,
		CallLost
	}

	public enum TransportType
	{
		Udp,
		Tcp,
		Tls,
		Dtls
	}

	public enum TunnelMode
	{
		Disable,
		Enable,
		Auto
	}

	public enum VersionUpdateCheckResult
	{
		UpToDate,
		NewVersionAvailable,
		Error
	}

	public enum XmlRpcArgType
	{
		None,
		Int,
		String
	}

	public enum XmlRpcStatus
	{
		Pending,
		Ok,
		Failed
	}
}
