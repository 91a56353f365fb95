/*
 * Builds the SMS gateway from the preferences and sends through it, turning any send error into a
 * false result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SiteMonitorE.Common
{
    public static class SMSGateway
    {
        /// <summary>
        /// When each site last had an SMS sent.
        /// </summary>
        public static Dictionary<string, DateTime> lastSMS = new Dictionary<string, DateTime>();

        public static ISMSGateway ConstructGateway(Preferences preferences)
        {
            // The HTTP gateway is the only kind built here, whatever the other settings.
            return new HttpSMSGateway(preferences.smsGatewayUrl);
        }

        public static bool SendSMS(ISMSGateway gateway, Preferences preferences, string text, string to)
        {
            try
            {
                // The number is trimmed because entries split from smsTo may carry spaces. Any
                // exception is written to Trace and reported as false.
                gateway.Send(to.Trim(), text);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("error:SendSMS: " + e.Message);
                return false;
            }
        }
    }
}
