/*
 * Checks the stored bitmap colour document and a colour request against the decode and validate
 * rules of BitmapPreferences.
 */
using System.Collections.Generic;
using LanneVo.Windows;
using Xunit;

namespace LanneVo.Tests {
    /// <summary>The bitmap colour rules behind the page's bitmapAppearance bridge (job 14).</summary>
    public sealed class BitmapPreferencesTests {
        /// <summary>
        /// Version 1 with exactly the seven named colours; background is uppercase so the decode
        /// can be seen lowering it to #0a0b0c.
        /// </summary>
        const string Stored = "{\"version\":1,\"colors\":{\"background\":\"#0A0B0C\",\"defaultPad\":\"#112233\",\"selectedPad\":\"#445566\",\"groundPad\":\"#778899\",\"ncPad\":\"#aabbcc\",\"connectedPad\":\"#ddeeff\",\"connectionLine\":\"#abcdef\"}}";

        [Fact]
        public void SevenColoursAreAcceptedLoweredAndAnythingElseRefused() {
            Dictionary<string, string> colors;
            Assert.True(BitmapPreferences.TryDecodeStored(Stored, out colors));
            Assert.Equal(7, colors.Count);
            Assert.Equal("#0a0b0c", colors["background"]);
            // A duplicate key, an extra key, a missing key, a short colour, a wrong version.
            Assert.False(BitmapPreferences.TryDecodeStored(Stored.Replace("\"defaultPad\":\"#112233\"", "\"background\":\"#112233\""), out colors));
            Assert.False(BitmapPreferences.TryDecodeStored(Stored.Replace("}}", ",\"extra\":\"#000000\"}}"), out colors));
            Assert.False(BitmapPreferences.TryDecodeStored(Stored.Replace(",\"connectionLine\":\"#abcdef\"", ""), out colors));
            Assert.False(BitmapPreferences.TryDecodeStored(Stored.Replace("#abcdef", "#abcde"), out colors));
            Assert.False(BitmapPreferences.TryDecodeStored(Stored.Replace("\"version\":1", "\"version\":2"), out colors));
            // One key whose value is not hex digits; the request also lacks the other six colours.
            var request = new Dictionary<string, object> { { "background", "#GGGGGG" } };
            Assert.False(BitmapPreferences.TryValidateColors(request, out colors));
        }
    }
}
