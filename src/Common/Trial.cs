/*
 * Measures the trial period from a first-start time kept as a tick count under HKLM. Every public
 * method goes through FirstStart, which records the current time when no value exists yet, so
 * SetTrial only makes sure that value is present.
 */
using System;
using Microsoft.Win32;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// The 30 days trial, counted from the first start recorded in HKLM\SOFTWARE\SiteMonitorEnterprise.
    /// </summary>
    public static class Trial
    {
        public const string KeyName = @"SOFTWARE\SiteMonitorEnterprise";
        public const string ValueName = "FirstStart";
        private const int trialDays = 30;

        public static void SetTrial()
        {
            FirstStart();
        }

        public static bool TrialExpired()
        {
            return DateTime.Now > FirstStart().AddDays(trialDays);
        }

        public static int DaysLeft()
        {
            // For example, 2.3 days left rounds up to 3, and after the end the negative result is
            // clamped to 0.
            return Math.Max(0, (int)Math.Ceiling((FirstStart().AddDays(trialDays) - DateTime.Now).TotalDays));
        }

        private static DateTime FirstStart()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                object v = key.GetValue(ValueName);
                if (v == null)
                {
                    // The first call stores the current time in ticks, as text, which later calls
                    // parse back.
                    v = DateTime.Now.Ticks.ToString();
                    key.SetValue(ValueName, v);
                }
                return new DateTime(Convert.ToInt64(v));
            }
        }
    }
}
