namespace Dratavo.CloudServices.Models
{
	/// <summary>
	/// Authentication codes that a service sends as the message of a fault.
	/// </summary>
	public enum AuthenticationStatus
	{
		IPNotMatched	= 1,
		TokenExpired	= 2
	}
}
