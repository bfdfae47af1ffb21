using System;
using System.Collections.Generic;

namespace BrileVik {
    /// <summary>
    /// Adresa tiketa: Ticket URL iz help.json sa podešavanjima i
    /// dijagnostikom računara u query stringu.
    /// </summary>
    internal static class TicketUrl {
        public static bool IsValidBase(string url) {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        // Nepoznate (null/prazne) vrijednosti se izostavljaju.
        public static string Build(HelpConfig config, DiagnosticsData data) {
            var query = new List<string>();
            Add(query, "department", config.Department);
            Add(query, "id", config.Id);
            Add(query, "code", config.Code);
            Add(query, "firma", config.Firma);
            Add(query, "loc", config.Loc);
            Add(query, "opis", config.Opis);
            Add(query, "pc", data.PcName);
            Add(query, "user", data.UserName);
            Add(query, "version", data.Version);
            if (data.LocalIps != null) Add(query, "ip", string.Join(",", data.LocalIps));
            if (data.Internet.HasValue) Add(query, "internet", data.Internet.Value ? "1" : "0");
            Add(query, "netbird", data.Netbird?.ToString());
            Add(query, "radmin", data.Radmin?.ToString());
            Add(query, "hamachi", data.Hamachi?.ToString());
            Add(query, "radminServer", data.RadminServer?.ToString());
            Add(query, "anydesk", data.AnyDeskId);
            Add(query, "anydeskExe", data.AnyDeskExe);

            var url = config.TicketUrl;
            if (query.Count == 0) return url;
            return url + (url.Contains("?") ? "&" : "?") + string.Join("&", query);
        }

        private static void Add(List<string> query, string key, string value) {
            if (!string.IsNullOrEmpty(value))
                query.Add(key + "=" + Uri.EscapeDataString(value));
        }
    }
}
