using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The 90-day trial: counted from the app's first run on this machine, which is kept in the app's
/// settings (PlayerPrefs) the first time the trial is checked.
/// </summary>
[Serializable]
public class ExpiryController
{
	private const string FIRST_RUN_KEY = "TRIAL_FIRST_RUN_UTC";
	private const int TRIAL_DAYS = 90;

	public bool isEnabled = true;

	public bool isEndOfTrial()
	{
		DateTime now = DateTime.UtcNow;
		DateTime firstRun;
		if (PlayerPrefs.HasKey(FIRST_RUN_KEY))
		{
			string stored = PlayerPrefs.GetString(FIRST_RUN_KEY, "");
			if (!DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out firstRun))
				return true;	// a damaged record does not start a new trial
		}
		else
		{
			firstRun = now;
			PlayerPrefs.SetString(FIRST_RUN_KEY, now.ToString("o", CultureInfo.InvariantCulture));
			PlayerPrefs.Save();
		}

		double days = (now - firstRun).TotalDays;
		// a first run later than now means the clock was set back: the trial is not extended by that
		return days >= TRIAL_DAYS || days < -1;
	}
}
