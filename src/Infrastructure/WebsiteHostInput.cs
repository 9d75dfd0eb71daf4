/*
 * Turns free-form operator text into a list of lower-case ASCII host names, or into the first
 * error found. TryParse splits the text and reduces each entry to a bare host. It then normalises
 * the host and runs it through a series of rejections before the host pattern decides. SplitSaved
 * only reads back a stored list. Both keep each host once, in the order first seen.
 */
using System;
using System.Text.RegularExpressions;

namespace PortableManager.App.Infrastructure
{
    // Parses host names typed by the operator. It only accepts exact host names (or an
    // http/https address reduced to its host), and it accepts no IP address, wildcard,
    // credential, non-default port, or internal network name.
    internal static class WebsiteHostInput
    {
        /// <summary>
        /// The pattern is lower-case only, so it must run after ToLowerInvariant. The whole name is
        /// 1 to 253 characters, and each label is 1 to 63 characters that start and end with a
        /// letter or digit. At least two labels are needed, and the last one starts with a letter
        /// and has at least two characters. So "downloads.example.com" passes, while "example.c"
        /// and "a.1com" fail.
        /// </summary>
        private static readonly Regex HostForm = new Regex(
            @"^(?=.{1,253}$)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z][a-z0-9-]{0,61}[a-z0-9]$");
        /// <summary>
        /// Matches the bare name localhost, or any name whose last label after a dot is one of
        /// these suffixes, such as "nas.lan" or "build.corp".
        /// </summary>
        private static readonly Regex Internal = new Regex(
            @"^localhost$|\.(?:localhost|local|internal|intranet|lan|home|corp)$");

        // Entries may be separated by ';', ',', whitespace or line breaks.
        public static bool TryParse(string text, out System.Collections.Generic.List<string> hosts, out string error)
        {
            // On failure, hosts keeps the entries accepted before the bad one, so after a false
            // return the list may be partial.
            hosts = new System.Collections.Generic.List<string>();
            error = "";
            string[] parts = (text ?? "").Split(new char[] { ';', ',', '\r', '\n', '\t', ' ' },
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                error = "서버 이름이 비어 있습니다.";
                return false;
            }
            foreach (string raw in parts)
            {
                string part = raw.Trim();
                string host;
                if (part.IndexOf("://", StringComparison.Ordinal) >= 0)
                {
                    Uri uri;
                    if (!Uri.TryCreate(part, UriKind.Absolute, out uri)
                        || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                    {
                        error = "주소를 해석하지 못했습니다: " + Short(part);
                        return false;
                    }
                    if (uri.UserInfo.Length > 0)
                    {
                        error = "사용자 정보가 든 주소는 쓰지 않습니다: " + uri.Host;
                        return false;
                    }
                    if (!uri.IsDefaultPort)
                    {
                        error = "기본 포트가 아닌 주소의 서버는 허용하지 않습니다: " + uri.Host + ":" + uri.Port;
                        return false;
                    }
                    // IdnHost yields only the host, in its ASCII-compatible form, with no path,
                    // query or port.
                    host = uri.IdnHost;
                }
                else
                {
                    // Without URL parsing, these characters would let a path, query, fragment,
                    // credential or port ride along with the name, so a bare entry must be the
                    // host alone.
                    if (part.IndexOfAny(new char[] { '/', '?', '#', '@', ':' }) >= 0)
                    {
                        error = "서버 이름만, 또는 https://로 시작하는 주소 전체를 넣으세요: " + Short(part);
                        return false;
                    }
                    host = part;
                }
                // A trailing dot is dropped and case is folded, so "Example.COM." becomes
                // "example.com".
                host = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
                if (host.IndexOf('*') >= 0)
                {
                    error = "와일드카드(*)는 허용하지 않습니다 - 정확한 서버 이름을 넣으세요: " + host;
                    return false;
                }
                System.Net.IPAddress address;
                // Brackets are trimmed so that a bracketed IPv6 literal is still recognised as an
                // address.
                if (System.Net.IPAddress.TryParse(host.Trim(new char[] { '[', ']' }), out address))
                {
                    error = "IP 주소는 허용하지 않습니다: " + host;
                    return false;
                }
                if (host.IndexOf('.') < 0)
                {
                    error = "도메인 형식이 아닌 이름은 허용하지 않습니다: " + host;
                    return false;
                }
                // Non-ASCII labels are converted to their ASCII (punycode) form.
                if (HasNonAscii(host))
                {
                    // GetAscii throws ArgumentException for labels it cannot map. That error is
                    // reported against the entry as it was typed.
                    try { host = new System.Globalization.IdnMapping().GetAscii(host); }
                    catch (ArgumentException)
                    {
                        error = "서버 이름을 해석하지 못했습니다: " + Short(part);
                        return false;
                    }
                }
                // Checked on the mapped form, so full-width letters cannot hide an internal suffix.
                if (Internal.IsMatch(host))
                {
                    error = "내부 네트워크 이름은 허용하지 않습니다: " + host;
                    return false;
                }
                // This check runs after the specific ones, so wildcards, addresses and internal
                // names get their own message instead of this generic one.
                if (!HostForm.IsMatch(host))
                {
                    error = "서버 이름 형식이 아닙니다: " + Short(part);
                    return false;
                }
                if (!hosts.Contains(host))
                {
                    hosts.Add(host);
                }
            }
            return true;
        }

        // Splits a saved ';'-separated host list, lower-cased and without duplicates.
        public static System.Collections.Generic.List<string> SplitSaved(string text)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            // None of the TryParse format, address or internal-name checks apply here. Empty
            // segments, such as those from ";;" or a trailing ';', are skipped.
            foreach (string part in (text ?? "").Split(new char[] { ';' }))
            {
                string host = part.Trim().ToLowerInvariant();
                if (host.Length > 0 && !list.Contains(host))
                {
                    list.Add(host);
                }
            }
            return list;
        }

        private static bool HasNonAscii(string text)
        {
            foreach (char letter in text)
            {
                if (letter > 127) return true;
            }
            return false;
        }

        private static string Short(string text)
        {
            string value = text ?? "";
            // Keeps messages bounded: a 120-character entry becomes its first 79 characters plus
            // an ellipsis, 80 characters in all.
            return value.Length <= 80 ? value : value.Substring(0, 79) + "…";
        }
    }
}
