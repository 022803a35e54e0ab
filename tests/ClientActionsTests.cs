/*
 * Tests ClientActions' server-list helpers and its argument quoting. The list is tried as UTF-16
 * bytes, as ANSI bytes and as a string array; the byte forms are entries joined by NULs and closed
 * by a double NUL. DecodeGateways reports through its out flag which byte layout it found, and
 * EncodeGateways, given the original value as a template and that flag, must give the input back
 * unchanged. MergeGateways and ValidateGateways are checked against the fixed list Standard, and
 * bad input must raise InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace EltaBex.Tests {
    public class ClientActionsTests {
        /// <summary>
        /// Five entries that MergeGateways returns for null input. When nothing in a list matches,
        /// MergeGateways appends the last three of these entries.
        /// </summary>
        static readonly string[] Standard = { "1002", "01", "realm.example", "-5", "Eltabex" };

        [Fact]
        public void ServerListDecodesAndEncodesEachLayout() {
            bool unicode;
            // Joining with single NULs and adding two more ends the buffer in a double NUL.
            // Encoding.Unicode makes every character two bytes, which the decoder must detect and
            // report as unicode = true.
            var utf16 = Encoding.Unicode.GetBytes(string.Join("\0", Standard) + "\0\0");
            Assert.Equal(Standard, ClientActions.DecodeGateways(utf16, out unicode)); Assert.True(unicode);
            // The second argument is the original value, so encoding the decoded list against it
            // must give back identical bytes.
            Assert.Equal(utf16, ClientActions.EncodeGateways(Standard, utf16, true));
            var ansi = Encoding.Default.GetBytes(string.Join("\0", Standard) + "\0\0");
            Assert.Equal(Standard, ClientActions.DecodeGateways(ansi, out unicode)); Assert.False(unicode);
            Assert.Equal(ansi, ClientActions.EncodeGateways(Standard, ansi, false));
            // An already decoded string array passes through both directions unchanged, and with
            // an array as the template the encoder returns an array.
            Assert.Equal(Standard, ClientActions.DecodeGateways(Standard, out unicode));
            Assert.Equal(Standard, ClientActions.EncodeGateways(Standard, Standard, false));
            // A string template makes the encoder return the NUL-joined text with the double-NUL
            // ending, not bytes.
            Assert.Equal(string.Join("\0", Standard) + "\0\0", ClientActions.EncodeGateways(Standard, "text", false));
            // Null yields null rather than an exception, so an absent value is told apart from a
            // malformed one.
            Assert.Null(ClientActions.DecodeGateways(null, out unicode));
        }

        [Fact]
        public void ServerListRefusesWhatItCannotRead() {
            bool unicode;
            // C# has no octal escapes, so \0 is one NUL and this is "1002", NUL, "01" with no
            // closing double NUL.
            Assert.Contains("sin terminador", Assert.Throws<InvalidDataException>(() => ClientActions.DecodeGateways(Encoding.Default.GetBytes("1002\001"), out unicode)).Message);
            // This reads as UTF-16 "1" and "0" followed by one stray zero byte. The odd length
            // must be refused as incomplete UTF-16.
            Assert.Contains("UTF-16 incompleta", Assert.Throws<InvalidDataException>(() => ClientActions.DecodeGateways(new byte[] { 0x31, 0, 0x30, 0, 0 }, out unicode)).Message);
            // Only byte arrays and string arrays are read, so a bare string and an int both get
            // the unknown-format error.
            Assert.Contains("Formato de servidores desconocido", Assert.Throws<InvalidDataException>(() => ClientActions.DecodeGateways("1002", out unicode)).Message);
            Assert.Contains("Formato de servidores desconocido", Assert.Throws<InvalidDataException>(() => ClientActions.DecodeGateways(7, out unicode)).Message);
            Assert.Throws<InvalidDataException>(() => ClientActions.ValidateGateways(new[] { "1001", "01" }));
            Assert.Throws<InvalidDataException>(() => ClientActions.ValidateGateways(new[] { "1002", "-1" }));
            Assert.Throws<InvalidDataException>(() => ClientActions.ValidateGateways(new[] { "1002", "01", "host", "-5" }));
            Assert.Contains("incompleta", Assert.Throws<InvalidDataException>(() => ClientActions.ValidateGateways(new[] { "1002", "01", "host", "x", "Name" })).Message);
        }

        /// <summary>
        /// A match has only its host rewritten to realm.example. Its number and name are kept, the
        /// match on REALM.example is case-insensitive, and the name match on "eltabex" ignores case
        /// too. Only the first match changes, and with no match Standard's last three entries are
        /// appended.
        /// </summary>
        [Fact]
        public void MergeRewritesTheFirstMatchOrAppends() {
            Assert.Equal(Standard, ClientActions.MergeGateways(null));
            Assert.Equal(new[] { "1002", "01", "other.example", "-8", "Otro", "realm.example", "-9", "Eltabex" },
                ClientActions.MergeGateways(new[] { "1002", "01", "other.example", "-8", "Otro", "REALM.example", "-9", "Eltabex" }));
            Assert.Equal(new[] { "1002", "01", "realm.example", "-1", "Viejo", "other.example", "-8", "Otro" },
                ClientActions.MergeGateways(new[] { "1002", "01", "203.0.113.10", "-1", "Viejo", "other.example", "-8", "Otro" }));
            Assert.Equal(new[] { "1002", "01", "realm.example", "-1", "eltabex", "x.example", "-2", "Eltabex" },
                ClientActions.MergeGateways(new[] { "1002", "01", "old.example", "-1", "eltabex", "x.example", "-2", "Eltabex" }));
            Assert.Equal(new[] { "1002", "01", "other.example", "-8", "Otro", "realm.example", "-5", "Eltabex" },
                ClientActions.MergeGateways(new[] { "1002", "01", "other.example", "-8", "Otro" }));
            Assert.Throws<InvalidDataException>(() => ClientActions.MergeGateways(new[] { "1002" }));
        }

        /// <summary>
        /// Every result is wrapped in quotes. Backslashes are doubled only where they come before a
        /// quote or the closing quote, and each embedded quote gets its own backslash.
        /// </summary>
        [Fact]
        public void QuoteEscapesBackslashesBeforeAQuoteAndAtTheEnd() {
            // The trailing backslash becomes two, so it does not escape the closing quote.
            Assert.Equal("\"C:\\Games\\\\\"", ClientActions.Quote("C:\\Games\\"));
            // The input a\"b gives three backslashes before the quote: two for the doubled
            // backslash and one escaping the quote.
            Assert.Equal("\"a\\\\\\\"b\"", ClientActions.Quote("a\\\"b"));
            Assert.Equal("\"a\\b c\"", ClientActions.Quote("a\\b c"));
        }
    }
}
