/*
 * Holds a collection-period constant, a report-address constant and the date of the last
 * collection.
 */
using System;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Common.Logger;

namespace Common.UserInfoCollector
{
    [Serializable]
    public class SystemInfoSettings
    {
        public const int CollectPeriod = 0;

        public const string ContactServer = "http://demo.collector.example/report/endpoint";

        [XmlIgnore] private static object _locker = new object();


        /// <summary>
        /// MinValue means no collection has been recorded.
        /// </summary>
        public DateTime LastCollectDate = DateTime.MinValue;

        public SystemInfoSettings()
        {
        }
    }
}
