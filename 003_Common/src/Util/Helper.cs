using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Common.Systems;

namespace Common.Util
{
    public static class Helper
    {
        /// <summary>
        /// A new, not yet created folder under the temp folder, ending with a separator so part
        /// names can be appended to it.
        /// </summary>
        public static string GetTempPath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The address of the proxy used to reach the contact server, or null when that server is
        /// reached directly.
        /// </summary>
        public static Uri Address(IWebProxy proxy)
        {
            if (proxy == null)
                return null;
            if (proxy is WebProxy webProxy)
                return webProxy.Address;
            var server = new Uri(Constants.HTTPS + Configuration.System.ContactServer);
            return proxy.IsBypassed(server) ? null : proxy.GetProxy(server);
        }

        /// <summary>
        /// The items of list that are not in other, in their order.
        /// </summary>
        public static IEnumerable<string> NotInList(List<string> list, List<string> other)
        {
            return list.Where(item => !other.Contains(item)).ToList();
        }
    }
}
