/*
 * Turns tag strings into TmAddr, TmStatus and TmAnalog values for the query handlers. Every parse
 * path ends in ParseTmAddr, which checks the part count and each range. The list methods split on
 * commas and project lazily, so parsing, and any ParseException, happens only when the caller
 * enumerates the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Web.Infrastructure.Services
{
    /// <summary>
    /// Parses "ch:rtu:point" tags (channel 0-254, RTU 1-255, point 1-65535) and comma-separated
    /// lists of them. An empty or absent list gives no tags; a malformed tag throws ParseException,
    /// answered with 400.
    /// </summary>
    public static class TmTagsParser
    {
        public class ParseException : Exception
        {
            public ParseException(string message) : base(message) { }
        }

        public static TmAddr ParseTmAddr(TmType type, string tag)
        {
            // A null tag becomes an empty string, which splits into one part and fails the count
            // check. The caller then gets a ParseException instead of a NullReferenceException.
            var parts = (tag ?? "").Split(':');
            if (parts.Length != 3
                || !int.TryParse(parts[0], out var ch) || ch < 0 || ch > 254
                || !int.TryParse(parts[1], out var rtu) || rtu < 1 || rtu > 255
                || !int.TryParse(parts[2], out var point) || point < 1 || point > 65535)
                throw new ParseException($"Неверный адрес: {tag}");
            return new TmAddr(type, ch, rtu, point);
        }

        private static IEnumerable<string> SplitList(string tags) =>
            string.IsNullOrEmpty(tags) ? Enumerable.Empty<string>() : tags.Split(',', StringSplitOptions.TrimEntries);

        public static TmStatus ParseTmStatus(string tag) => new(ParseTmAddr(TmType.Status, tag));

        public static TmAnalog ParseTmAnalog(string tag) => new(ParseTmAddr(TmType.Analog, tag));

        public static IEnumerable<TmStatus> ParseTmStatusList(IEnumerable<string> tags) => tags.Select(ParseTmStatus);

        public static IEnumerable<TmStatus> ParseTmStatusList(string tags) => ParseTmStatusList(SplitList(tags));

        public static IEnumerable<TmAnalog> ParseTmAnalogList(string tags) => SplitList(tags).Select(ParseTmAnalog);

        public static IEnumerable<TmAddr> ParseStatusTmAddrAddressList(string tags) =>
            SplitList(tags).Select(tag => ParseTmAddr(TmType.Status, tag));

        public static IEnumerable<TmAddr> ParseAnalogTmAddrAddressList(string tags) =>
            SplitList(tags).Select(tag => ParseTmAddr(TmType.Analog, tag));
    }
}
