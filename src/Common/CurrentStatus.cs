/*
 * Holds the latest check data of each site and stores the whole list as one DataContract XML file.
 * Load and Save both use a DataContractSerializer for List<CurrentStatus>, so a file written by
 * Save reads back with Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// The last check of one site, kept in Data/currentstatus.xml and served by the Status service.
    /// </summary>
    [DataContract]
    public class CurrentStatus
    {
        [DataMember] public string URL;
        [DataMember] public string FriendlyName;
        [DataMember] public string Match;
        [DataMember] public string StatusCodeMatch;
        [DataMember] public string Group;
        [DataMember] public bool Check;
        [DataMember] public bool Enabled;
        [DataMember] public WebCheckResult wcr;
        [DataMember] public int StatusCode;
        [DataMember] public TimeSpan Response;
        [DataMember] public DateTime LastCheck;

        public static List<CurrentStatus> Load(string file)
        {
            // A missing file counts as no site checked yet, not as an error.
            if (!File.Exists(file))
            {
                return new List<CurrentStatus>();
            }

            using (FileStream fs = File.OpenRead(file))
            {
                return (List<CurrentStatus>)new DataContractSerializer(typeof(List<CurrentStatus>)).ReadObject(fs);
            }
        }

        public static void Save(string file, List<CurrentStatus> list)
        {
            // File.Create truncates any existing file, so each save replaces the previous list in
            // full.
            using (FileStream fs = File.Create(file))
            {
                new DataContractSerializer(typeof(List<CurrentStatus>)).WriteObject(fs, list);
            }
        }
    }
}
