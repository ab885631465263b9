/*
 * Per-user throttling thresholds with a user id, defaulting to 30 per second and 125 per interval.
 * The interval value is Int16, so it cannot exceed 32767.
 */
using System;

namespace RENBEMEX.Components.Common
{
	public class UserThrottlingLimits
	{
		public UserThrottlingLimits()
		{ }

		string m_userId = string.Empty;
		public string UserID
		{
			get { return m_userId; }
			set { m_userId = value; }
		}

		int m_ThresholdPerSecond = 30;
		public int ThresholdPerSecond
		{
			get { return m_ThresholdPerSecond; }
			set { m_ThresholdPerSecond = value; }
		}

		Int16 m_ThresholdPerInterval = 125;
		public Int16 ThresholdPerInterval
		{
			get { return m_ThresholdPerInterval; }
			set { m_ThresholdPerInterval = value; }
		}
	}

}
