using System;

namespace Dratavo.CloudServices.Client
{
	/// <summary>
	/// Result status for service calls.
	/// </summary>
	public enum ServiceResultStatus
	{
		/// <summary>
		/// Values start at 1, so a default(ServiceResultStatus) of 0 matches no member and cannot
		/// be mistaken for Successful.
		/// </summary>
		Successful	= 1,
		Fault		= 2,
		Communication = 3,
		Exception	= 4,
		Security	= 5
	}

	/// <summary>
	/// Result class for wrapping service call results.
	/// </summary>
	/// <typeparam name="V">The type of value contained in the result.</typeparam>
	public class ServiceResult<V>
	{
		/// <summary>
		/// Constructs an instance of the ServiceResult class with the Successful status.
		/// </summary>
		public ServiceResult(V value)
		{
			Value = value;
			Status = ServiceResultStatus.Successful;
		}

		/// <summary>
		/// Constructs an instance of the ServiceResult class with a non-successful status.
		/// </summary>
		public ServiceResult(ServiceResultStatus status, Exception ex = null)
		{
			Status = status;
			Exception = ex;
		}

		/// <summary>
		/// Result status.
		/// </summary>
		public ServiceResultStatus Status { get; private set; }

		/// <summary>
		/// Execption attached to a thrown exception.
		/// </summary>
		public Exception Exception { get; private set; }

		/// <summary>
		/// Result value, if the result was not successful this value may be null.
		/// </summary>
		public V Value { get; private set; }
	}
}
